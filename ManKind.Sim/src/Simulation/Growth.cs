namespace ManKind.Sim.Simulation;

/// <summary>Food and water needed for population growth, in grams.</summary>
public static class Growth
{
    /// <summary>
    /// 2,000,000 grams is 2,000 kilograms, and growth needs this much food as well as the water
    /// below.
    /// </summary>
    public const long FoodGrams = 2000000L;
    public const long WaterGrams = 2000000L;
}
