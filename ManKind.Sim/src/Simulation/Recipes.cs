/*
 * Holds a fixed table of crafting recipes that turn input resources into one output resource, and
 * looks each one up by using its Recipe value as a byte index into that table.
 */
namespace ManKind.Sim.Simulation;

public sealed record RecipeInput(ManKind.Sim.Terrain.ResourceType[] AnyOf, long Grams);

public sealed record RecipeSpec(Recipe Id, string Name, RecipeInput[] Inputs,
                                ManKind.Sim.Terrain.ResourceType Output, long OutputGrams)
{
    /// <summary>
    /// Sums Grams over all inputs; for Polymer, 4,000,000 + 2,000,000 gives 6,000,000.
    /// </summary>
    public long InputGrams { get { long t = 0; foreach (RecipeInput i in Inputs) t += i.Grams; return t; } }
}

public static class Recipes
{
    /// <summary>Integer seconds per crafting shift.</summary>
    public const int ShiftSeconds = 600;

    /// <summary>
    /// Entry order must match each Id's byte value, because lookups index this array directly.
    /// </summary>
    public static readonly RecipeSpec[] All =
    {
        new(Recipe.Concrete, "Concrete", new[] { new RecipeInput(new[] { ManKind.Sim.Terrain.ResourceType.Soil, ManKind.Sim.Terrain.ResourceType.Rock }, 6_000_000L) }, ManKind.Sim.Terrain.ResourceType.Concrete, 5_000_000L),
        new(Recipe.Polymer, "Polymer", new[]
          {
              new RecipeInput(new[] { ManKind.Sim.Terrain.ResourceType.Oil }, 4_000_000L),
              new RecipeInput(new[] { ManKind.Sim.Terrain.ResourceType.Gas }, 2_000_000L),
          }, ManKind.Sim.Terrain.ResourceType.Polymer, 3_000_000L),
    };

    public static bool IsValid(Recipe r) => (byte)r < All.Length;
    /// <summary>
    /// Throws IndexOutOfRangeException for a recipe that fails IsValid.
    /// </summary>
    public static RecipeSpec Get(Recipe r) => All[(byte)r];
}
