using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

/// <summary>Facts about the resource list: its length, per-resource arrays and which resources are scarce.</summary>
public static class ResourceTypes
{
    /// <summary>How many resources there are; per-resource arrays have this length.</summary>
    public static readonly int Count = Enum.GetValues<ResourceType>().Length;

    /// <summary>Share of a deposit's rate an extractor takes, by resource, in percent; made goods are not mined.</summary>
    public static readonly int[] ExtractionPercent = Enum.GetValues<ResourceType>()
        .Select(r => r is ResourceType.Concrete or ResourceType.Polymer ? 0 : 100).ToArray();

    /// <summary>The rare metals, whose deposits each colony may only take a share of.</summary>
    public static bool IsScarce(ResourceType r) =>
        r is ResourceType.Iridium or ResourceType.Uranium or ResourceType.Silver or ResourceType.Gold;

    /// <summary>A per-resource array of length <see cref="Count"/>: arrays at least that long are kept
    /// as given; null or shorter input becomes a zero-filled array holding the given prefix.</summary>
    public static long[] Fit(long[] grams)
    {
        if (grams is not null && grams.Length >= Count) return grams;
        var fitted = new long[Count];
        grams?.CopyTo(fitted, 0);
        return fitted;
    }
}
