/*
 * Builds the advanced colony tutorial page and the city page into a VBoxContainer, and turns
 * combat notices into log lines and a raid banner. Values that change after a page is built are
 * passed to Live as functions that read this._client.View. Button labels and disabled states are
 * added to _liveButtons as function pairs. The city helpers turn CityView and core data into
 * residents, cap, food and reserve lines. CanSettle and CanDraft gate the settle and draft
 * buttons, and MoveCitySettlers sends the command through Act and maps failures to messages.
 * Explosions reported in one frame are collected in _exploded and told in a single deferred line.
 * Sightings and raids also show an eight-second banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using Godot;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    private int TutorialLanderParkingId()
    {
        var advanced = this.AdvancedTutorial;
        // A parking id only exists during the LanderDelivery stage on the ground. 0 means there is
        // none, and callers test for id > 0.
        if (advanced is null || advanced.Stage != AdvancedColonyStage.LanderDelivery || this.InSpace) return 0;
        // Ordering by Id keeps the choice stable when several structures hold a lander;
        // FirstOrDefault on ints yields 0 when none match, the same "none" value as above.
        return this._client.Structures.Values
            .Where(s => s.Owner == this.PlayerId && s.Finished && s.Docked?.Any(UnitCatalog.IsLander) == true)
            .OrderBy(s => s.Id)
            .Select(s => s.Id)
            .FirstOrDefault();
    }

    private void OpenTutorialLander(int id)
    {
        // Selection and the logistics panel open only for a lander the player owns.
        if (!OwnTutorialLander(id)) return;
        SelectOwnedUnitRequested?.Invoke(id);
        this.OpenLogistics(id);
    }

    private void OpenTutorialLanderParking()
    {
        var id = TutorialLanderParkingId();
        // Without a parking structure the guide falls back to the Colony tab.
        if (id > 0) this.OpenTutorialBuilding(id);
        else this.SelectTab("Colony");
    }

    private void BuildAdvancedTutorial(VBoxContainer box, AdvancedColonyTutorialView tutorial)
    {
        Heading(box, HomeName + " · advanced colony");
        Text(box, "Optional chapter · continue at your own pace, hide this guide whenever you like, or return to your completed first-colony checklist. The server saves actual production, growth and delivery; guide buttons only open your existing controls.", 0.75f);
        Btn(box, "First colony checklist", this.ShowFirstColonyChecklist, true).Name = "TutorialFirstColonyChecklist";
        Heading(box, AdvancedTutorialHeading(tutorial.Stage));
        Text(box, AdvancedTutorialBlocker(tutorial), 0.85f).Name = "AdvancedTutorialBlocker";
        var action = this.NextAdvancedTutorialAction();
        Btn(box, action.Label, this.InvokeNextTutorialAction, action.Enabled).Name = "AdvancedTutorialPageAction";
        // The status line reads this.AdvancedTutorial again rather than the captured tutorial, so
        // it follows stage changes after the page was built; any other stage yields an empty line.
        if (tutorial.Stage is AdvancedColonyStage.Concrete or AdvancedColonyStage.Polymer or AdvancedColonyStage.ProduceLander)
            Live(box, () =>
            {
                var t = this.AdvancedTutorial;
                return t?.Stage switch
                {
                    AdvancedColonyStage.Concrete => $"Concrete {(t.Achievements.HasFlag(StarterTutorialAchievement.ConcreteProduced) ? "produced" : "waiting")}",
                    AdvancedColonyStage.Polymer => $"Polymer {(t.Achievements.HasFlag(StarterTutorialAchievement.PolymerProduced) ? "produced" : "waiting")}",
                    AdvancedColonyStage.ProduceLander => $"Lander {(t.Achievements.HasFlag(StarterTutorialAchievement.LanderProduced) ? "manufactured" : "waiting")}",
                    _ => "",
                };
            });
        // One line per recipe: inputs joined by " + ", interchangeable resources by " or ", then
        // the output per completed batch.
        if (tutorial.Stage is AdvancedColonyStage.Concrete or AdvancedColonyStage.Polymer)
            Text(box, string.Join("\n", Recipes.All.Select(r => $"{r.Name}: {string.Join(" + ", r.Inputs.Select(i => Tons(i.Grams) + " " + string.Join(" or ", i.AnyOf.Select(Res))))} → {Tons(r.OutputGrams)} {Res(r.Output)} per completed batch.")), 0.7f);
        Heading(box, "Saved colony milestones");
        Achievement("Produce Concrete in a Processing Plant", StarterTutorialAchievement.ConcreteProduced);
        Achievement("Produce Polymer in a Processing Plant", StarterTutorialAchievement.PolymerProduced);
        Achievement("Grow a settler in a Habitat", StarterTutorialAchievement.SettlerGrown);
        Achievement("Manufacture a Lander in an Assembly Plant", StarterTutorialAchievement.LanderProduced);
        Achievement("Complete a real Lander cargo delivery", StarterTutorialAchievement.LanderDelivered);
        Achievement($"Finish every TL1 technology ({tutorial.CompletedTl1Techs}/{tutorial.RequiredTl1Techs} currently known)", StarterTutorialAchievement.Tl1Completed);
        // Readiness is shown from the current stage only, not from the saved Achievements flags.
        Text(box, (tutorial.Stage == AdvancedColonyStage.Ready ? "✓  " : "○  ") + "Departure readiness · checked live, not a saved achievement", 0.8f);
        Heading(box, "Gate fuel and settlement cover");
        // An exit system id the catalog does not know falls back to generic wording.
        var exit = StarSystems.ById(tutorial.ExitSystemId)?.Name ?? "an eligible regional exit";
        Text(box, $"Route: {HomeName} → {exit}. Ship carries {Tons(tutorial.FuelGrams)} {Res(tutorial.Fuel)}; departure requires {Tons(tutorial.FuelRequiredGrams)}, including any return reserve. Colony and station storage do not count as carried fuel.", 0.75f);
        var haven = this._client.View.Haven;
        // Three cases: no haven data points to the Permit office, a live haven shows its cover and
        // gate clocks, and otherwise the test-world notice.
        if (haven is null)
            Text(box, $"Check the Permit office at {HomeStationName} for the server's settlement rules.", 0.7f);
        else if (haven.Live)
        {
            HavenLive(box, h => HavenPresentation.Cover(h, h.NowUnixMs));
            HavenLive(box, h => HavenPresentation.GateNotice(h, h.NowUnixMs));
            Text(box, "Graduation and settlement-cover clocks apply independently of this optional chapter. Finishing the guide does not buy a permit or reset your timer.", 0.65f);
        }
        else
            Text(box, "TEST WORLD · settlement permits and live graduation cover are disabled. The tutorial still checks real colony output, technologies and the current gate policy; it does not invent a live removal countdown.", 0.7f);
        Heading(box, "Colony tools");
        var tools = new HFlowContainer();
        box.AddChild(tools);
        // Ground tools only make sense on the surface; in space the guide offers navigation, plus
        // station sections where the system has a station.
        if (!this.InSpace)
        {
            Btn(tools, "Ground Builder · Build", () => SelectTab("Build"), true);
            // Each building shortcut appears only when OwnTutorialBuilding confirms the player
            // holds that building.
            if (OwnTutorialBuilding(tutorial.PlantId)) Btn(tools, "Plant recipes", () => this.OpenTutorialBuilding(tutorial.PlantId), true);
            if (OwnTutorialBuilding(tutorial.HabitatId)) Btn(tools, "Habitat", () => this.OpenTutorialBuilding(tutorial.HabitatId), true);
            if (OwnTutorialBuilding(tutorial.AssemblyId)) Btn(tools, "Assembly production", () => this.OpenTutorialBuilding(tutorial.AssemblyId), true);
            if (OwnTutorialLander(tutorial.LanderId)) Btn(tools, "Lander route", () => OpenTutorialLander(tutorial.LanderId), true);
            Btn(tools, "Research", () => SelectTab("Colony"), true);
            Btn(tools, "Colony stock & routes", () => SelectTab("Colony"), true);
            Btn(tools, "Ship cargo", () => this.SelectTab("Ship"), true);
        }
        else
        {
            Btn(tools, "Navigation", () => this.SelectTab("Travel"), true);
            if (this.System.HasStation)
            {
                Btn(tools, "Station Trade · buy supplies", () => this.SelectStationSection("Trade"), true);
                Btn(tools, "Station Cargo · load ship", () => this.SelectStationSection("Cargo"), true);
            }
        }
        Btn(box, "Hide tutorial guide", this.ClosePanel, true).Name = "TutorialPageHide";
        // Requires every bit of a to be set in Achievements before showing a tick; it closes over
        // box and tutorial.
        void Achievement(string text, StarterTutorialAchievement a) => Text(box, ((tutorial.Achievements & a) == a ? "✓  " : "○  ") + text, 0.8f);
    }

    private void BuildCity(VBoxContainer box, int id)
    {
        Heading(box, "City");
        Live(box, () => this.CityLine(id)).Name = "CityResidents";
        Live(box, () => this.CityCapLine(id)).Name = "CityCap";
        Live(box, () => this.CityFoodLine(id)).Name = "CityFood";
        Live(box, () => this.CityReserveWarning(id)).Name = "CityReserveWarning";
        var row = Row(box);
        row.AddChild(new Label { Text = "Settlers", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        // The count is kept in _citySettlers, so it survives the page being rebuilt; it ranges
        // over 1 to 480 whole settlers.
        var spin = new SpinBox
        {
            Name = "CitySettlersQuantity", MinValue = 1, MaxValue = 480, Step = 1, Rounded = true,
            Value = this._citySettlers, CustomMinimumSize = new Vector2(145f, 0f),
        };
        spin.ValueChanged += value => this._citySettlers = (int)value;
        row.AddChild(spin);
        var actions = new HFlowContainer();
        box.AddChild(actions);
        // The label given here is only the initial text; the _liveButtons entry supplies the
        // current label and disables the button while CanSettle fails.
        var settle = Btn(actions, $"Settle {this._citySettlers}", () => this.MoveCitySettlers(id, this._citySettlers), true);
        settle.Name = "CitySettle";
        settle.TooltipText = "Move idle settlers here, then people aboard the ship within 150 m of this core, into its city.";
        this._liveButtons.Add((settle, () => $"Settle {this._citySettlers}", () => !this.CanSettle(id, this._citySettlers)));
        // Drafting reuses MoveCitySettlers with a negated count; the sign chooses the direction.
        var draft = Btn(actions, $"Draft {this._citySettlers}", () => this.MoveCitySettlers(id, -this._citySettlers), true);
        draft.Name = "CityDraft";
        draft.TooltipText = "Move residents back into the idle pool: they need free housing.";
        this._liveButtons.Add((draft, () => $"Draft {this._citySettlers}", () => !this.CanDraft(id, this._citySettlers)));
        // HousingSpace is the only figure in this text taken from the catalog.
        Text(box, "Residents eat 15 kg of Food each from this core's own pool at every shift boundary. Fed, " +
              "morale climbs toward 70 % and the city " +
              $"grows to its cap, the lesser of its resident space ({HousingSpace} a Housing) " +
              "and its size limit (160, and " +
              "160 more for each running City Services, " +
              "2 counted), sending its newborns " +
              "past it into free housing. Unfed, " +
              "morale falls; below 25 % the unfed leave for the idle pool, and a total famine " +
              "empties the city. A city with people never stops, and nobody dies.", 0.7f);
    }

    /// <summary>People living in one Housing.</summary>
    private static int HousingSpace =>
        StructureCatalog.ResidentSpace(StructureKind.CityHousing);

    /// <summary>
    /// Before a welcome arrives there is no planet, so a null system is passed to CityRules.
    /// </summary>
    private bool Withheld(TechId tech) =>
        CityRules.Withholds(this._client.Welcome is { } welcome ? StarSystems.ByPlanet(welcome.PlanetId) : null, tech);

    /// <summary>
    /// The view holds a single city; for any other id this returns null and the lines show their
    /// waiting state.
    /// </summary>
    private CityView? CityOf(int id) =>
        this._client.View.City is { } city && city.Id == id ? city : null;

    private string CityLine(int id)
    {
        var city = this.CityOf(id);
        if (city is null) return "Waiting for the city's state.";
        // Morale, Target and Supply are in tenths of a percent: 705 shows as 70 % through integer
        // division.
        var morale = $"morale {city.Morale / 10} %";
        if (city.Residents == 0)
            return (city.EmptiedByFamine ? "Emptied by famine: feed it before settling people in"
                                         : "Empty: settle people in")
                   + " · " + morale;
        return $"Residents {city.Residents:N0} / {city.Cap:N0} · {morale} → {city.Target / 10} % · fed {city.Supply / 10} %";
    }

    private string CityCapLine(int id)
    {
        var city = this.CityOf(id);
        if (city is null) return "";
        // Max(1, …) keeps the division defined if a Housing gives no resident space.
        var span = Math.Max(1, HousingSpace);
        var beds = city.ResidentSpace / span;
        // The size limit starts at 160 and rises 160 per running City Services, e.g. 480 gives
        // (480 − 160) / 160 = 2.
        var raised = (city.SizeLimit - 160) / 160;
        var space = $"resident space {city.ResidentSpace:N0}, {beds} Housing";
        var limit = $"size limit {city.SizeLimit:N0}, {raised} City Services running";
        // Whichever bound is lower names the cap: fewer resident spaces points to Housing, a lower
        // size limit hints at City Services while fewer than two run, and equal bounds show both.
        return city.ResidentSpace < city.SizeLimit
            ? $"Cap {city.Cap:N0}, resident space: build Housing to grow · {limit}"
            : city.SizeLimit < city.ResidentSpace
                ? $"Cap {city.Cap:N0}, the size limit"
                  + (raised < 2 ? ": City Services raise it" : "")
                  + $" · {space}"
                : $"Cap {city.Cap:N0} · {space} · {limit}";
    }

    private string CityFoodLine(int id)
    {
        var city = this.CityOf(id);
        if (city is null) return "";
        var seconds = this._client.View.ShiftSecondsLeft;
        // Seconds become minutes and two-digit seconds, e.g. 125 shows "2:05".
        var countdown = $"Next meal in {seconds / 60}:{seconds % 60:00}";
        if (city.Residents == 0)
            return countdown + " · nobody to feed · "
                + Tons(city.FoodInReachGrams) + " of Food in the pool";
        var meal = countdown + " needs " + MealTons(city.MealGrams);
        if (city.FoodInReachGrams < city.MealGrams)
            meal += $" · only {MealTons(city.FoodInReachGrams)} in the pool: {city.FoodInReachGrams / 15_000L:N0} of {city.Residents:N0} fed";
        else
        {
            // Divides the pool by six meals per hour, e.g. 45 000 000 g with a 1 500 000 g meal
            // gives 5 h; 100 h or more drops the decimal.
            var feedingHours = (double)city.FoodInReachGrams / (city.MealGrams * 6L);
            var feeding = feedingHours >= 100.0
                ? feedingHours.ToString("N0")
                : feedingHours.ToString("0.#");
            meal += " · " + feeding + " h of food in the pool";
        }
        // The number of residents left out at the last meal, from Supply in tenths, e.g. 200
        // residents at 990 gives 200 − 198 = 2, shown as "at its food limit".
        var eatsLess = city.Residents - (int)((long)city.Residents * city.Supply / 1000L);
        if (city.Supply < 1000)
            meal += eatsLess <= 2
                ? " · at its food limit"
                : " · not all fed at the last meal";
        var fillsIn = this.PoolFullHours(id);
        // No estimate is appended when PoolFullHours returns null.
        if (fillsIn is { } hours)
            meal += $" · pool full in {hours:0.#} h";
        return meal;
    }

    /// <summary>Tonnes, to at most three decimals.</summary>
    private static string MealTons(long grams) =>
        $"{grams / 1_000_000.0:0.###} t";

    private double? PoolFullHours(int id)
    {
        var core = this._client.View.Cores.FirstOrDefault(c => c.Id == id);
        // Returns null when the core is not in the current view.
        return core is null ? null : PoolFullHours(core, this.ReservePercentOf(core.Id));
    }

    private string CityReserveWarning(int id)
    {
        var core = this._client.View.Cores.FirstOrDefault(c => c.Id == id);
        if (this.CityOf(id) is not { Residents: > 0 } city || core is null) return "";
        // The warning needs residents, another resource flowing into the pool, and a reserve
        // smaller than one meal, since other arrivals can fill the pool and crowd Food out.
        var fedArrivals = Enum.GetValues<ResourceType>()
            .Any(r => r != ResourceType.Food && core.RateGramsPerSecond[(int)r] > 0);
        var holds = PlanetSimulation.ReserveGrams(core.CapacityGrams, this.ReservePercentOf(id));
        return fedArrivals && holds < city.MealGrams
            ? "This pool takes more than Food: set a food reserve (Suggest, below), or the city starves once it fills."
            : "";
    }

    /// <summary>Whether `count` settlers can be moved into this city: there is a
    /// finished core to settle into, the city is not at its ceiling, and `count`
    /// idle settlers are on hand, in this system's pool or aboard the landed ship.</summary>
    private bool CanSettle(int id, int count)
    {
        if (this.CityOf(id) is not { } city || !this._client.Structures.TryGetValue(id, out var structure)
            || structure.Owner != this.PlayerId || !structure.Finished)
            return false;
        // Settlers aboard the ship count only while it is landed and not moving.
        var carried = this._client.View.ShipLanded.HasValue && !this._client.View.ShipMoving
            ? this._client.View.Cargo.Settlers : 0;
        // Both the cap and the supply must hold, e.g. 300 residents, cap 320 and a request for 30
        // fails on the cap.
        return city.Residents + count <= city.Cap && this._client.View.Settlers + carried >= count;
    }

    /// <summary>Whether `count` settlers can be drafted back out: there are that
    /// many residents and the empire's housing has room again.</summary>
    private bool CanDraft(int id, int count)
    {
        if (this.CityOf(id) is not { } city || !this._client.Structures.TryGetValue(id, out var structure)
            || structure.Owner != this.PlayerId || !structure.Finished)
            return false;
        // Free housing is Housing minus idle Settlers, floored at 0, and must fit the whole draft.
        return city.Residents >= count
            && Math.Max(0, this._client.View.Housing - this._client.View.Settlers) >= count;
    }

    private void MoveCitySettlers(int id, int count)
    {
        // Ownership and completion are checked again here, whether or not the button is disabled.
        if (!this._client.Structures.TryGetValue(id, out var structure) || structure.Owner != this.PlayerId
            || !structure.Finished)
            return;
        this.Act(count > 0 ? $"{count:N0} settled in the city" : $"{-count:N0} drafted out of the city",
            () => this._client.CitySettlers(id, count),
            completed: null, explain: result => result switch
            {
                CommandResult.NotEnoughSettlers => "not enough idle settlers here, or aboard the hovering ship within 150 m",
                CommandResult.InvalidArgument when count < 0 => "the city has fewer residents than that",
                CommandResult.HousingFull when count > 0 => this.CityOf(id) is { } city
                    ? $"the city is at its cap, {city.Cap:N0}: Housing gives room ({HousingSpace} each), City Services raise its size limit"
                    : "the city is at its cap",
                CommandResult.HousingFull => "not enough free housing for them: drafted people need beds (build a Habitat, or spend crews first)",
                _ => null,
            });
    }

    /// <summary>
    /// The banner text is reported only while the banner is visible, otherwise null.
    /// </summary>
    public string? RaidBanner =>
        this._raidBanner is not null && this._raidBanner.Visible
            ? this._raidText!.Text
            : null;

    /// <summary>
    /// Tell the player what a combat report means, and pop a sighting or a raid
    /// where it cannot be missed.
    /// </summary>
    public void ShowCombatNotice(CombatNotice n, PlanetClient? client, bool justArrived = false)
    {
        // Structures blown up in one tick are one story, not a log line each.
        if (n.Code == CombatNoticeCode.StructureExploded)
        {
            // Only the first explosion of a batch schedules TellExplosions, so later ones in the
            // same frame join the single deferred line; any arrival notice in the batch marks it
            // as "while you were away".
            this._exploded.Add(n);
            this._explodedAway |= justArrived;
            if (this._exploded.Count == 1)
                Callable.From(TellExplosions).CallDeferred();
            return;
        }
        var text = this.Describe(n, client);
        this.Log(text);
        // Only sightings and inbound raids raise the banner; other notices are only logged.
        if (n.Code is CombatNoticeCode.ColonySpotted or CombatNoticeCode.RaidInbound)
            ShowRaidBanner(text);
    }

    /// <summary>
    /// Every building that went up in the tick just applied, said once in a
    /// single line.
    /// </summary>
    private void TellExplosions()
    {
        if (this._exploded.Count == 0) return;
        // The first notice's Bearing is read here as a count of further explosions not named in
        // this line.
        var bearing = this._exploded[0].Bearing;
        var names = this._exploded.Select(n => Article(KindName(n.B, structure: true))).ToList();
        // Names are joined with commas and a final "and", e.g. three give "a Silo, a Silo and an
        // Economy Booster".
        var what = names.Count == 1
            ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        var north = bearing > 0
            ? $", and {bearing} more before them"
            : "";
        // The singular wording is used only when exactly one building is counted in total.
        var noun = names.Count + bearing > 1 ? "husks nobody bought back in time" : "a husk nobody bought back in time";
        Log(this._explodedAway
            ? $"While you were away: {what} exploded{north}, {noun}."
            : $"{char.ToUpperInvariant(what[0])}{what[1..]} exploded{north}: {noun}.");
        this._exploded.Clear();
        this._explodedAway = false;
    }

    /// <summary>"an Economy Booster" / "a Silo": the article follows the sound.</summary>
    private static string Article(string name) =>
        ("aeiouAEIOU".Contains(name[0]) ? "an " : "a ") + name;

    private string Describe(CombatNotice n, PlanetClient? client)
    {
        // The compass points where the enemy actually is: a raid can arrive from
        // anywhere on the sphere, and "Raid" without a direction leaves the player
        // nothing to look for.
        var where = client is null ? "" : Compass(client, n.Where, n.Bearing);
        // The meaning of B depends on the code: a Stray count, a RaidEnd value, or a structure or
        // unit kind; unknown codes show their number.
        var text = n.Code switch
        {
            CombatNoticeCode.ColonySpotted => $"Spotted: a Stray scout fixed your colony{where} and got away. A raid will follow.",
            CombatNoticeCode.RaidInbound => $"Raid: {n.B} Strays{where}.",
            CombatNoticeCode.RaidDefeated => "The raid was defeated.",
            CombatNoticeCode.RaidWithdrew => (RaidEnd)n.B switch
            {
                RaidEnd.Spent => "The raid withdrew, its strength spent.",
                RaidEnd.NothingLeft => "The raid withdrew: nothing left for it to hit.",
                _ => "The raid withdrew.",
            },
            CombatNoticeCode.StructureHusked => $"{KindName(n.B, structure: true)} is a husk at 0 HP: buy it back before it explodes (80 % of its price and materials).",
            CombatNoticeCode.VehicleDestroyed => $"{KindName(n.B, structure: false)} destroyed: its crew and cargo are lost.",
            _ => $"Combat notice {(int)n.Code}.",
        };
        return text;
    }


    /// <summary>A unit or structure of the code's name, by number.</summary>
    private static string KindName(int kind, bool structure) => structure
        ? (StructureCatalog.IsValid((StructureKind)(byte)kind) ? StructureCatalog.Get((StructureKind)(byte)kind).Name : "A building")
        : (kind >= 0 && kind < UnitCatalog.All.Length ? UnitCatalog.Get((UnitKind)(byte)kind).Name : "A vehicle");

    /// <summary>
    /// The direction a notice's bearing points at the cell it names, rounded to
    /// the eight the report line names; "" where the client has no grid yet to
    /// reason from.
    /// </summary>
    private static string Compass(PlanetClient client, CellId where, byte bearing)
    {
        var size = client.PlanetGridN;
        if (size < 2) return "";
        // The cell centre on a unit-radius grid of the client's size is the hit point; Facing
        // turns the bearing into a direction there.
        var grid = new PlanetGrid(1.0, size);
        var hit = grid.CellCenter(where);
        var raw = CombatCodec.Facing(bearing, hit);
        // Removing the radial part of UnitY leaves a tangent vector at the hit; its cross product
        // with the hit gives the second tangent axis.
        var east = Vec3d.UnitY - hit * Vec3d.UnitY.Dot(hit);
        if (east.Length < 0.05) return ""; // a hit at a pole names no azimuth
        east = east.Normalized();
        var north = east.Cross(hit);
        var degrees = Math.Atan2(raw.Dot(north), raw.Dot(east)) * 180.0 / Math.PI;
        string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        // The angle is rounded to the nearest 45° and wrapped into 0 to 7, so negative angles
        // index correctly, e.g. −90° gives −2 and then 6.
        return " from the " + names[((int)Math.Round(degrees / 45.0) % 8 + 8) % 8];
    }

    /// <summary>A large banner for a direct threat, for eight seconds.</summary>
    private void ShowRaidBanner(string text)
    {
        // The banner and its label are built once, on the first threat, and reused afterwards.
        if (this._raidBanner is null)
        {
            this._raidBanner = new PanelContainer {
                Name = "RaidBanner",
                AnchorLeft = 0.5f, AnchorRight = 0.5f,
                OffsetLeft = -300f, OffsetRight = 300f,
                OffsetTop = 112f, OffsetBottom = 150f,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            this._raidBanner.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color(0.16f, 0.05f, 0.03f, 0.92f), BorderColor = new Color(1f, 0.45f, 0.2f, 0.9f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 3,
                ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 6f, ContentMarginBottom = 6f,
            });
            this._raidText = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = Control.MouseFilterEnum.Ignore };
            this._raidText.AddThemeColorOverride("font_color", new Color(1f, 0.8f, 0.6f));
            this._raidBanner.AddChild(this._raidText);
            this._root!.AddChild(this._raidBanner);
        }
        this._raidText!.Text = text;
        this._raidBanner.Visible = true;
        // Each showing bumps _raidShown, and the timer hides the banner only if no newer showing
        // has happened, e.g. shown at 0 s and again at 5 s, the 8 s timer leaves it up.
        var shown = ++this._raidShown;
        InterfaceAudio.Play(this, UiSound.Notification);
        this.GetTree().CreateTimer(8.0).Timeout += () =>
        {
            if (shown == this._raidShown && this._raidBanner is not null) this._raidBanner.Visible = false;
        };
    }

    public IReadOnlyCollection<int> SelectedUnitIds => this._selectedUnits;

    public int? SelectedStructureId { get; private set; }

    /// <summary>True while the orbital frame's flagship is the selection.</summary>
    public bool ShipSelected { get; private set; }

    public bool SpaceMoveArmed { get; private set; }

    public bool ShipOrbitTransition { get; set; }

    /// <summary>Whether command controls are currently visible.</summary>
    public bool PanelOpen => this._commandPanel is { Visible: true };

    /// <summary>True when the selection holds an own Ground Builder.</summary>
    public bool HasGroundBuilder => this._client is not null && this._selectedUnits.Any(id =>
        this._client.Units.TryGetValue(id, out var u) && u.Owner == this.PlayerId
        && u.Kind == UnitKind.GroundBuilder);
}
