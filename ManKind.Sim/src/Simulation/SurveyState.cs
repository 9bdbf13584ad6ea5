/*
 * Records which grid cells a player has surveyed, as a bitset split into 256-cell chunks of four
 * 64-bit words each. PlanetSurveyState and SurveyChunkState are the saved form. PlanetSurvey wraps
 * one saved state, indexes its chunks by number and keeps a list of known cell indices, with
 * loaded cells first and then each new discovery. Discover writes new bits straight into the
 * shared saved chunks, so the saved state stays current without a separate copy step.
 */
using ManKind.Sim.Grid;
using System.Numerics;

namespace ManKind.Sim.Simulation;

public sealed class PlanetSurveyState
{
    public int Owner { get; set; }
    public string LayoutId { get; set; } = "";
    public List<SurveyChunkState> Chunks { get; set; } = new();
}

public sealed class SurveyChunkState
{
    public int Index { get; set; }
    public ulong[] Bits { get; set; } = new ulong[4];
}

/// <summary>Live surface survey coverage of one player on a planet.</summary>
public sealed class PlanetSurvey
{
    private readonly PlanetGrid _grid;
    private readonly PlanetSurveyState _state;
    private readonly Dictionary<int, SurveyChunkState> _chunks = new();
    private readonly List<int> _known = new();
    public string LayoutId => _state.LayoutId;
    /// <summary>
    /// Revision is the count of known cells; cells are only ever added, so it grows by one with
    /// each successful Discover.
    /// </summary>
    public long Revision => _known.Count;
    public int Count => _known.Count;

    internal PlanetSurvey(PlanetGrid grid, PlanetSurveyState state, string layoutId)
    {
        _grid = grid;
        _state = state;
        state.Chunks ??= new();
        // A saved state for a different layout id is reset: its id is replaced and its chunks
        // cleared, so no old coverage carries over.
        if (state.LayoutId != layoutId) { state.LayoutId = layoutId; state.Chunks.Clear(); }
        foreach (var chunk in state.Chunks)
        {
            // Rejects negative or out-of-range chunk numbers, missing or wrongly sized bit arrays,
            // and repeated chunk numbers; TryAdd both detects a repeat and registers the chunk.
            // Example: with 1000 cells, chunk 3 starts at 768 and is accepted, while chunk 4
            // starts at 1024 and throws.
            if (chunk.Index < 0 || chunk.Index * 256L >= grid.CellCount || chunk.Bits == null || chunk.Bits.Length != 4
                || !_chunks.TryAdd(chunk.Index, chunk)) throw new ArgumentException("Invalid saved survey coverage.", nameof(state));
            for (var word = 0; word < 4; word++)
            {
                var bits = chunk.Bits[word];
                while (bits != 0UL)
                {
                    // Each set bit maps to chunk*256 + word*64 + bit; for example, chunk 2, word
                    // 1, bit 5 gives 512 + 64 + 5 = 581.
                    var index = chunk.Index * 256 + word * 64 + BitOperations.TrailingZeroCount(bits);
                    // Bits in the last chunk that lie past the cell count are rejected, not
                    // ignored.
                    if (index >= grid.CellCount) throw new ArgumentException("Survey cell is outside the grid.", nameof(state));
                    _known.Add(index);
                    // Clearing the lowest set bit makes the loop visit each set bit exactly once.
                    bits &= bits - 1;
                }
            }
        }
    }

    public bool Contains(CellId cell)
    {
        // Cells outside the grid answer false instead of throwing.
        if ((byte)cell.Face >= 6 || cell.I < 0 || cell.J < 0 || cell.I >= _grid.N || cell.J >= _grid.N) return false;
        var index = cell.ToIndex(_grid.N);
        // Uses the same split as loading: index 581 is chunk 2, word (581 % 256) / 64 = 1, bit 581
        // % 64 = 5.
        return _chunks.TryGetValue(index / 256, out var chunk) && (chunk.Bits[(index % 256) / 64] & (1UL << (index % 64))) != 0;
    }
    /// <summary>Copies one paging window. Cost is proportional to the requested window, not the known area.</summary>
    public IReadOnlyList<CellId> KnownCellsFrom(int offset, int limit)
    {
        if (offset < 0 || limit < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        // An offset past the end yields an empty array; for example, 10 known cells with offset 8
        // and limit 5 return 2 cells.
        var count = Math.Min(limit, Math.Max(0, _known.Count - offset));
        var cells = new CellId[count];
        for (var i = 0; i < count; i++) cells[i] = CellId.FromIndex(_known[offset + i], _grid.N);
        return cells;
    }

    internal bool Discover(CellId cell)
    {
        // An already-known cell returns false, so _known never holds the same index twice.
        if (Contains(cell)) return false;
        var index = cell.ToIndex(_grid.N);
        var chunkIndex = index / 256;
        if (!_chunks.TryGetValue(chunkIndex, out var chunk))
        {
            // A new chunk goes into both the lookup and the saved list, so the saved state
            // includes it from now on.
            chunk = new SurveyChunkState { Index = chunkIndex };
            _chunks.Add(chunkIndex, chunk);
            _state.Chunks.Add(chunk);
        }
        chunk.Bits[(index % 256) / 64] |= 1UL << (index % 64);
        _known.Add(index);
        return true;
    }
}
