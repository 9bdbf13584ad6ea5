/*
 * Builds scripted camera scenes from command-line style arguments in `_args`, for screenshots.
 * ApplyScriptedView reads `type` and `view` and dispatches to a camera framing, a placement ghost
 * aim, or a scene of remote structures. The structure scenes are ShowLineup, the inline
 * "structures" case and ShowConstruction. Each hands out consecutive ids from a fixed base and
 * places at the first free cell found by searching outwards from the first deposit.
 * ShowScriptedState then applies state, parking, rollout and dock overrides to exactly that id
 * range, and each view leaves a summary in `_status`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Client
{
    public partial class Main : Node3D
    {
        /// <summary>
        /// Two regions of every modelled structure kind (or of those given by <c>kind</c>) around
        /// the first deposit or the <c>at</c> cell: the player's own in the first rows, a rival's
        /// in the last.
        /// </summary>
        private void ShowLineup(PlanetGrid grid)
        {
            // Default lineup order is every StructureKind that has a model, in enum declaration
            // order.
            var order = Enum.GetValues<StructureKind>().Where(StructureModels.Has).ToList();
            // Names are comma-separated, trimmed and parsed case-insensitively; unknown or
            // unmodelled names drop out silently and duplicates collapse, so "depot, Depot,foo"
            // yields just Depot.
            var kinds = _args.TryGetValue("kind", out string? ks)
                ? ks.Split(',').Select(n => Enum.TryParse(n.Trim(), true, out StructureKind k) && StructureModels.Has(k) ? (StructureKind?)k : null)
                    .OfType<StructureKind>().Distinct().ToList()
                : new List<StructureKind>();
            // With no usable name, or no `kind` argument, the full modelled set is shown.
            if (kinds.Count > 0) order = kinds;
            // The double modulo normalises any integer to 0..3, so -1 becomes 3 and 6 becomes 2;
            // unparsable input gives 0.
            int rotation = _args.TryGetValue("rotation", out string? rs) && int.TryParse(rs, out int r) ? ((r % 4) + 4) % 4 : 0;
            // Throws if the terrain has no deposits, since `at` needs a default anchor.
            CellId at = grid.CellOf(_surface!.Terrain.Deposits.First().Center);
            if (_args.TryGetValue("at", out string? spec))
            {
                // The `at` override must be exactly face:i:j with both indices inside the grid;
                // anything else keeps the deposit anchor and logs why.
                string[] p = spec.Split(':');
                if (p.Length == 3 && Enum.TryParse(p[0], true, out CubeFace face)
                    && int.TryParse(p[1], out int i) && int.TryParse(p[2], out int j)
                    && i >= 0 && i < grid.N && j >= 0 && j < grid.N)
                    at = new CellId(face, i, j);
                else GD.PrintErr($"--at={spec}: expected <face>:<i>:<j> with 0 <= i, j < {grid.N}; lining up at the first deposit");
            }
            // Ids start at 2,000,000 and advance only on a successful placement, so the placed
            // structures occupy exactly [2,000,000, first).
            int first = 2_000_000, placed = 0;
            var sum = Vector3.Zero;
            // Ceiling division by the five columns: 7 kinds give 2 rows per side.
            int rows = (order.Count + 5 - 1) / 5;
            // The same order is laid out twice: own structures in rows 0..rows-1, then the rival's
            // in rows rows..2*rows-1.
            foreach ((bool own, int rowOffset) in new[] { (true, 0), (false, rows) })
                for (int n = 0; n < order.Count; n++)
                {
                    // Column in 0..4 and the side's own row offset turn the index into grid
                    // coordinates.
                    int col = n % 5, row = rowOffset + n / 5;
                    // Columns sit 11 cells apart and are centred on `at` (offsets -22..22). Own
                    // rows land before `at` in J and rival rows from `at` onwards, shifted 3 more.
                    // With 7 kinds, own n=6 goes to (I-11, J-11) and rival n=6 to (I-11, J+14).
                    var cell = at with { I = at.I + (col - 2) * 11, J = at.J + (row - rows) * 11 + (own ? 0 : 3) };
                    bool ok = false;
                    // Searches square rings of Chebyshev radius 0..11 around the target. A kind
                    // that fits nowhere within them is skipped, and only `placed` shows the
                    // shortfall.
                    for (int ring = 0; ring < 12 && !ok; ring++)
                        for (int di = -ring; di <= ring && !ok; di++)
                            for (int dj = -ring; dj <= ring && !ok; dj++)
                            {
                                // Visits only the ring's perimeter, so inner cells already tried
                                // at smaller rings are not rechecked.
                                if (Math.Max(Math.Abs(di), Math.Abs(dj)) != ring) continue;
                                // Clamping keeps the index on the anchor's face; near an edge
                                // several offsets clamp to the same cell.
                                CellId c = cell with { I = Math.Clamp(cell.I + di, 0, grid.N - 1), J = Math.Clamp(cell.J + dj, 0, grid.N - 1) };
                                if (!_placement!.CanPlace(c, (byte)order[n], rotation)) continue;
                                // `finished: true` places them as complete buildings; `own` picks
                                // the player's or the rival's colour.
                                _placement.AddRemoteStructure((byte)order[n], c, rotation, first++, finished: true, own: own);
                                sum += Conv.ToGd(grid.CellCenter(c));
                                placed++;
                                ok = true;
                            }
                }
            // Applies the scripted state arguments to exactly the ids placed above.
            ShowScriptedState(2_000_000, first);
            // With an explicit kind list, the camera centres on the normalised sum of the placed
            // cell centres; otherwise it centres on the anchor cell.
            Vector3 mean = kinds.Count > 0 && placed > 0 ? sum.Normalized() : Conv.ToGd(grid.CellCenter(at));
            _camera.LookAtDirection(mean, float.Parse(_args.GetValueOrDefault("zoom", "140"), System.Globalization.CultureInfo.InvariantCulture), Vector3.Up);
            // Distance between the anchor's centre and its PlusJ neighbour's centre, scaled by the
            // surface radius, reported as the cell size in metres.
            double pitch = (Conv.ToGd(grid.CellCenter(grid.Neighbor(at, GridDir.PlusJ))) - Conv.ToGd(grid.CellCenter(at))).Length() * _surface!.Radius;
            _status = $"lineup: {placed} of {2 * order.Count} placed (own colour in the first {rows} rows, a rival's in the last {rows}); {pitch:0.00} m cells at {at}";
            GD.Print(_status);
        }

        /// <summary>
        /// Applies the scripted-capture state arguments to the freshly placed structures in
        /// [<paramref name="first"/>, <paramref name="end"/>): the state and its recipe
        /// (<c>state=idle|running|busy</c>, <c>recipe=&lt;recipe id&gt;</c>) set the shown state;
        /// <c>parked</c> fills the parking slots of the kinds that take units, cycling a tank,
        /// a forwarder and an engineer; <c>rollout=&lt;seconds&gt;</c> and <c>dock=&lt;seconds&gt;</c>
        /// set the rollouts and docks to their first state and switch them after that many seconds.
        /// </summary>
        private void ShowScriptedState(int first, int end)
        {
            // Without a placement tool there is nothing to annotate.
            if (_placement is null) return;
            if (_args.TryGetValue("state", out string? ss))
            {
                // An absent or unknown recipe falls back to Concrete. Any state other than busy or
                // running shows as idle.
                Recipe recipe = _args.TryGetValue("recipe", out string? rs) && Enum.TryParse(rs, true, out Recipe rc) ? rc : Recipe.Concrete;
                var qs = ss switch
                {
                    "busy" => new PublicState(Running: true, Busy: true, recipe),
                    "running" => new PublicState(Running: true, Busy: false, recipe),
                    _ => new PublicState(Running: false, Busy: false, recipe),
                };
                // Every id in the range gets the same state object.
                for (int i = first; i < end; i++)
                    _placement.ShowState(i, qs);
            }
            // Seconds are parsed with invariant culture, so "2.5" works under any locale.
            if (_args.TryGetValue("rollout", out string? rSeconds) && double.TryParse(rSeconds,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out double seconds))
            {
                // Rollouts are set to state 0 at once and switched to 1 when the timer fires;
                // `processAlways` lets the timer run even while the tree is paused.
                for (int i = first; i < end; i++) _placement.ShowRollouts(i, 0);
                // Negative delays are clamped to zero. The callback re-reads `_placement` with a
                // null check because it fires later.
                GetTree().CreateTimer(Math.Max(0.0, seconds), processAlways: true).Timeout
                    += () => { for (int i = first; i < end; i++) _placement?.ShowRollouts(i, 1); };
            }
            if (_args.TryGetValue("parked", out string? pn) && int.TryParse(pn, out int queued))
            {
                // Parked units cycle through these three kinds in order.
                var fleet = new[] { UnitKind.GunRover, UnitKind.GroundHauler, UnitKind.GroundBuilder };
                for (int i = first; i < end; i++)
                    if (_placement.KindOf(i) is { } kind && StructureCatalog.Parks(kind))
                    {
                        // The request is clamped to the kind's slot count; with parked=5 and 4
                        // slots, the units are rover, hauler, builder, rover.
                        int n = Math.Clamp(queued, 0, StructureCatalog.Get(kind).ParkingSlots);
                        _placement.ShowParked(i, kind, Enumerable.Range(0, n).Select(k => fleet[k % fleet.Length]).ToArray());
                    }
            }
            if (_args.TryGetValue("dock", out string? ds) && double.TryParse(ds,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out double dockT))
            {
                // Same two-step switch as rollouts, for docks.
                for (int i = first; i < end; i++) _placement.ShowDocks(i, 0);
                GetTree().CreateTimer(Math.Max(0.0, dockT), processAlways: true).Timeout
                    += () => { for (int i = first; i < end; i++) _placement?.ShowDocks(i, 1); };
            }
        }

        /// <summary>
        /// Dispatches the scripted `view` argument to a camera setup or a structure scene after
        /// applying an optional selected placement type.
        /// </summary>
        private void ApplyScriptedView()
        {
            if (_surface is null || _placement is null) return;
            // `type` indexes PlacementTool.Types; it is set before the view check, so it applies
            // even without a `view`.
            if (_args.TryGetValue("type", out string? ts) && int.TryParse(ts, out int st))
                _placement.SelectedType = st;

            if (!_args.TryGetValue("view", out string? view)) return;
            var grid = _surface.Grid;
            // With no type selected, a fixed fallback footprint is used for validation.
            var spec = _placement.SelectedType >= 0 ? PlacementTool.Types[_placement.SelectedType].Footprint : new FootprintSpec(8, 8, 150);
            // Validation here uses a new occupancy map built from the grid, not the placement
            // tool's own state.
            var validator = new PlacementValidator(_surface.Terrain, new OccupancyMap(grid));
            switch (view)
            {
                case "orbit":
                    // Frames the whole planet from 2.3 radii out.
                    _camera.LookAtDirection(OrbitDirection(), _surface.Radius * 2.3f);
                    break;
                case "tactical":
                    var d = _surface.Terrain.Deposits.First();
                    Vec3d spot = d.Center;
                    // A fixed seed makes the chosen spot the same on every run.
                    var rng = new DetRandom(1);
                    for (int attempt = 0; attempt < 400; attempt++)
                    {
                        // Candidate points lie within 80% of the deposit's angular radius and are
                        // projected back onto the sphere by normalising.
                        Vec3d p = d.Center + rng.NextUnitVector() * d.AngularRadius * 0.8;
                        Vec3d n = p.Normalized();
                        // Takes the first candidate whose rotation-0 footprint validates; if all
                        // 400 fail, the deposit centre is used.
                        if (validator.Validate(validator.FootprintCells(grid.CellOf(n), spec, 0), spec) == PlacementResult.Ok) { spot = n; break; }
                    }
                    _camera.LookAtDirection(Conv.ToGd(spot), 160, Vector3.Up);
                    _placement.ForcedAimDirection = Conv.ToGd(spot);
                    _status = $"{d.Resource} deposit (peak {d.Peak})";
                    break;
                case "structures":
                {
                    // one of each modelled kind, finished, around the first deposit, plus two
                    // more left under construction
                    CellId start = grid.CellOf(_surface.Terrain.Deposits.First().Center);
                    // The flag here means finished, not owner: every modelled kind finished, then
                    // a CommandCore and a Depot left unfinished, all in the player's colour.
                    var show = Enum.GetValues<StructureKind>().Where(StructureModels.Has).Select(k => (k, own: true))
                        .Concat(new[] { (StructureKind.CommandCore, own: false), (StructureKind.Depot, own: false) })
                        .ToList();
                    // This scene's ids start at 1,000,000 and advance only on placement.
                    int first = 1_000_000, placed = 0;
                    var stage = new Dictionary<int, float>();
                    // Replaces the construction-progress callback; ids outside `stage` report
                    // null.
                    _placement.ConstructionState = sid => stage.TryGetValue(sid, out float p) ? (p, 0) : null;
                    foreach ((StructureKind k, bool own) in show)
                    {
                        // first free spot going outwards on a ring
                        for (int ring = 0; ring < 60; ring++)
                        {
                            bool ok = false;
                            // Ring r tries 8r evenly spaced angles at a radius of 3r cells; ring 0
                            // is the start cell alone.
                            for (int a = 0; a < Math.Max(1, ring * 8) && !ok; a++)
                            {
                                double ang = a * Math.PI * 2 / Math.Max(1, ring * 8);
                                var c = start with
                                {
                                    I = Math.Clamp(start.I + (int)Math.Round(ring * 3 * Math.Cos(ang)), 0, grid.N - 1),
                                    J = Math.Clamp(start.J + (int)Math.Round(ring * 3 * Math.Sin(ang)), 0, grid.N - 1),
                                };
                                if (!_placement.CanPlace(c, (byte)k, 0)) continue;
                                // The first unfinished structure stands at 30% progress and the
                                // second at 60%.
                                if (!own) stage[first] = stage.Count == 0 ? 0.3f : 0.6f;
                                _placement.AddRemoteStructure((byte)k, c, 0, first++, finished: own, own: true);
                                placed++;
                                ok = true;
                            }
                            // Stops at the first ring with a fit; a kind with no fit within 60
                            // rings is left out.
                            if (ok) break;
                        }
                    }
                    ShowScriptedState(1_000_000, first);
                    _camera.LookAtDirection(Conv.ToGd(grid.CellCenter(start)), float.Parse(_args.GetValueOrDefault("zoom", "110"), System.Globalization.CultureInfo.InvariantCulture), Vector3.Up);
                    _status = $"{placed} structures";
                    break;
                }
                case "lineup":
                    ShowLineup(grid);
                    break;
                case "construction":
                    ShowConstruction(grid);
                    break;
                case "corner" or "seam":
                    // the first spot whose footprint spans two faces (seam) or three (corner)
                    // and passes validation, aimed at directly
                    int size = grid.N;
                    bool seam = view == "seam";
                    CellId? pick = null;
                    foreach (CubeFace face in Enum.GetValues<CubeFace>())
                    {
                        // Seam candidates run along the last-but-two row and column of each face.
                        // Corner candidates fill the 10x10 block at the high-I, low-J corner.
                        var spots = seam ? Enumerable.Range(0, size / 4).SelectMany(j => new[]
                                { new CellId(face, size - 3, j),
                                  new CellId(face, j, size - 3) })
                            : Enumerable.Range(0, 10).SelectMany(i => Enumerable.Range(0, 10)
                                .Select(j => new CellId(face, size - 1 - i, j)));
                        foreach (CellId start in spots)
                        {
                            var cells = validator.FootprintCells(start, spec, 0);
                            // A seam footprint must touch at least two faces and a corner
                            // footprint at least three, and it must also pass validation.
                            if (cells.Select(c => c.Face).Distinct().Count() >= (seam ? 2 : 3) && validator.Validate(cells, spec) == PlacementResult.Ok)
                            { pick = start; break; }
                        }
                        if (pick is not null) break;
                    }
                    // With no valid site, the camera aims near a seam of face PosY anyway, and the
                    // ghost shows as unbuildable.
                    CellId aimCell = pick ?? new CellId(CubeFace.PosY, size - 3, size / 2);
                    Vector3 aim = Conv.ToGd(grid.CellCenter(aimCell));
                    _camera.LookAtDirection(aim, 70, Vector3.Up);
                    _placement.ForcedAimDirection = aim;
                    _status = pick is not null ? $"{view} site: {aimCell}" : $"no buildable {view} site found, showing red ghost";
                    break;
            }
        }

        /// <summary>
        /// A row of five foundations of one kind at different stages of construction, with a
        /// ship landed beside the row and aimed at the third one.
        /// </summary>
        /// <remarks>
        /// <c>animate=&lt;seconds&gt;</c> runs one full rise per that many seconds, looping.
        /// </remarks>
        private void ShowConstruction(PlanetGrid grid)
        {
            if (_surface is null || _placement is null) return;
            // Five progress fractions, one per foundation, in row order.
            float[] stages = { 0.08f, 0.3f, 0.55f, 0.8f, 0.93f };
            // An unknown or unmodelled `kind` falls back to CommandCore.
            int kind = _args.TryGetValue("kind", out string? kn)
                && Enum.TryParse(kn, true, out StructureKind chosen)
                && StructureModels.Has(chosen)
                ? (byte)chosen : (byte)StructureKind.CommandCore;
            CellId start = grid.CellOf(_surface.Terrain.Deposits.First().Center);
            CellId? site = null;
            // ring out from the first deposit until the whole row and the landing pad fit
            for (int ring = 0; ring < 80 && site is null; ring += 2)
                for (int a = 0; a < Math.Max(1, ring * 4) && site is null; a++)
                {
                    double ang = a * Math.PI * 2 / Math.Max(1, ring * 4);
                    var c = start with
                    {
                        I = Math.Clamp(start.I + (int)Math.Round(ring * Math.Cos(ang)), 0, grid.N - 1 - (stages.Length + 1) * 11),
                        J = Math.Clamp(start.J + (int)Math.Round(ring * Math.Sin(ang)), 0, grid.N - 30),
                    };
                    bool ok = true;
                    // Checks placements at 11-cell steps along I, from the origin through
                    // stages.Length steps.
                    for (int i = 0; i <= stages.Length && ok; i++)
                        ok = _placement.CanPlace(c with { I = c.I + i * 11 }, kind, 0);
                    // The pad check uses the same cell as `ground` below, so a found site
                    // guarantees the ship's cell is placeable too.
                    if (ok && _placement.CanPlace(c with { I = c.I + 2 * 11 + 4, J = c.J + 2 * 11 + 4 }, kind, 0))
                        site = c;
                }
            // No site within the searched rings leaves the scene empty and says so in the status.
            if (site is not { } origin)
            {
                _status = "no room for the construction row";
                return;
            }
            int first = 2_000_000;
            var stageOf = new Dictionary<int, float>();
            for (int i = 0; i < stages.Length; i++)
            {
                stageOf[first + i] = stages[i];
                // Foundations are placed unfinished, so the ConstructionState callback below
                // controls how far each one has risen.
                _placement.AddRemoteStructure(kind, origin with { I = origin.I + i * 11 }, 0, first + i, finished: false, own: true);
            }
            // A missing, unparsable or non-positive `animate` value leaves the stages static.
            float loop = _args.TryGetValue("animate", out string? rate) && float.TryParse(rate, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float loopSeconds) ? loopSeconds : 0f;
            int hover = first + 2;
            // With a 10-second loop, the 0.8 stage at `_viewClock` 3 shows (0.8 + 0.3) % 1 = 0.1,
            // so each foundation wraps back to the start. The second value flags the hovered third
            // foundation.
            _placement.ConstructionState = sid => !stageOf.TryGetValue(sid, out float p) ? null : (loop > 0 ? (float)((p + _viewClock / loop) % 1.0) : p, sid == hover ? 1 : 0);
            // The ship's pad sits level with the middle foundation and 26 cells off the row in J.
            var ground = origin with { I = origin.I + 2 * 11 + 4, J = origin.J + 26 };
            // `hover=off` removes the ship's target while the middle foundation stays flagged as
            // hovered.
            int? target = _args.GetValueOrDefault("hover") == "off" ? null : hover;
            // the ship stays on its pad beside the row, aimed at the hovered foundation
            var landed = new Dictionary<int, CellId> { [1] = ground };
            // Ship 1 is reported as landed on the pad and aimed at the hovered foundation.
            _shipView = NewShipView(_surface, () => landed, (_, _) => target, 1);
            // The camera centres on the ship's pad or, by default, just beside the middle
            // foundation.
            var focus = _args.GetValueOrDefault("focus") == "ship"
                ? ground : origin with { I = origin.I + 2 * 11 + 4, J = origin.J + 4 };
            Vector3 aim = Conv.ToGd(grid.CellCenter(focus));
            _camera.LookAtDirection(aim, float.Parse(_args.GetValueOrDefault("zoom", "180"), System.Globalization.CultureInfo.InvariantCulture), Vector3.Up);
            _status = "construction: " + string.Join(" / ", stages.Select(p => $"{p * 100:0}%"));
        }
    }
}
