namespace ManKind.Sim.Simulation;

/// <summary>
/// A colony city's population, morale, food reserve and income state.
/// </summary>
public sealed class CityState
{
    /// <summary>Live citizens.</summary>
    public int Residents { get; set; }

    /// <summary>0..1000; falls while unfed, recovers when fed.</summary>
    public int Morale { get; set; }

    /// <summary>Meals in reserve.</summary>
    public int Supply { get; set; }

    /// <summary>Growth accrued in ppm but not yet a whole resident (see <see cref="CityRules.PpmPerResident"/>).</summary>
    public long GrowthCarry { get; set; }

    /// <summary>Income accrued but not yet paid out whole.</summary>
    public long IncomeCarry { get; set; }

    /// <summary>Credits earned today against <see cref="CityRules.DayCap"/>.</summary>
    public long DayCredits { get; set; }

    /// <summary>A newly placed city: starting morale and an initial meal supply.</summary>
    public static CityState Placed() => new() { Morale = CityRules.StartMorale, Supply = 1000 };
}

/// <summary>City population, morale and income rules.</summary>
public static class CityRules
{
    public const int PerMille = 1000;

    public const int StartMorale = 500;
    public const int FedMorale = 700;
    public const int MoraleRise = 12;
    public const int MoraleFall = 30;

    public const int LeavingBelow = 250;
    public const int LeavingShare = 8;

    public const int GrowthPpmPerMorale = 4;

    /// <summary>One whole resident per this many ppm of accrued growth.</summary>
    public const long PpmPerResident = 1_000_000;

    public const long MealGrams = 15_000;

    public const int OutputCap = 2;
    /// <summary>
    /// SizeLimit gives 160 with no services, 320 with one, and 480 with two or more, which matches
    /// FullCityResidents.
    /// </summary>
    public const int SizeLimitBase = 160;
    public const int SizeLimitPerServices = 160;
    public const int ServicesCounted = 2;
    public const int FullCityResidents = 480;
    public const int MealsPerDay = 6;

    /// <summary>The settlement wallet's daily income cap.</summary>
    public static long DayCap() => 1250;

    /// <summary>Population cap: a base plus a step per running service, counting at most <see cref="ServicesCounted"/>.</summary>
    public static int SizeLimit(int runningServices) =>
        SizeLimitBase + SizeLimitPerServices * Math.Clamp(runningServices, 0, ServicesCounted);

    /// <summary>
    /// This is the reserve needed to feed a full city for a day, as a percent of capacityGrams. It
    /// is rounded up and capped at 100. No capacity gives 0, which also avoids dividing by zero.
    /// </summary>
    public static int FullCityReservePercent(long capacityGrams)
    {
        if (capacityGrams <= 0)
        {
            return 0;
        }

        // 43,200,000 g is FullCityResidents × MealsPerDay × MealGrams (480 × 6 × 15,000). It is
        // written out, so changing those constants does not change it. Example: a 100 t store
        // gives ceil(43.2) = 44.
        long required = 43_200_000L * 100;
        return (int)Math.Min(100, (required + capacityGrams - 1) / capacityGrams);
    }

    /// <summary>Civics is withheld in a faction's start system.</summary>
    public static bool Withholds(Systems.StarSystemDef? system, TechId tech) =>
        tech == TechId.Civics && system?.Zone == Systems.GalaxyZone.FactionStart;
}

/// <summary>A colony building's position, rotation and completion state.</summary>
public readonly record struct ColonyLandmark(
    int Id,
    StructureKind Kind,
    Grid.CellId Anchor,
    byte Rotation,
    bool Finished);
