/*
 * Keeps a thread-safe record of surveyed grid cells and each cell's per-resource incidence bytes,
 * filled only by validated survey batches. KnownResourceMap guards all state with one lock, and
 * its reads return copies or snapshots stamped with a KnownResourceState, so callers can tell
 * whether two results share a planet, layout and reset. Reset starts a new planet and grid size.
 * After it, Apply accepts only a reset batch, which fixes the layout, and later batches must carry
 * that layout. Per-resource cell counts and best cells are updated incrementally as new cells
 * arrive.
 */
namespace ManKind.Net;

using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

/// <summary>
/// Count is the number of known cells. ServerRevision is -1 until a batch is accepted after a
/// Reset.
/// </summary>
public readonly record struct KnownResourceState(
    string PlanetId,
    string LayoutId,
    int GridN,
    long ResetEpoch,
    long Revision,
    int Count,
    long ServerRevision);

/// <summary>
/// Cells counts the known cells with nonzero incidence for this resource, and BestCell is where
/// BestIncidence was first reached in face, I, J order.
/// </summary>
public readonly record struct KnownResourceObservation(
    ManKind.Sim.Terrain.ResourceType Resource,
    int Cells,
    int BestIncidence,
    CellId BestCell);

public sealed class KnownResourceSummary
{
    public KnownResourceState State { get; }
    public IReadOnlyList<KnownResourceObservation> Resources { get; }

    internal KnownResourceSummary(
        KnownResourceState state,
        List<KnownResourceObservation> resources)
        => (State, Resources) = (state, resources.AsReadOnly());
}

public sealed class KnownResourceSnapshot
{
    public KnownResourceState State { get; }
    /// <summary>
    /// Values are the map's stored read-only lists, shared rather than copied per snapshot.
    /// </summary>
    public IReadOnlyDictionary<CellId, IReadOnlyList<byte>> Cells { get; }

    internal KnownResourceSnapshot(
        KnownResourceState state,
        Dictionary<CellId, IReadOnlyList<byte>> cells)
        => (State, Cells) = (
            state,
            new ReadOnlyDictionary<CellId, IReadOnlyList<byte>>(cells));

    public bool TryGet(
        CellId cell,
        out IReadOnlyList<byte> incidences)
    {
        if (Cells.TryGetValue(cell, out var found))
        {
            incidences = found;
            return true;
        }

        // A miss yields an empty list, never null, so callers can index-check without a null test.
        incidences = Array.Empty<byte>();
        return false;
    }
}

public sealed class KnownResourceMap
{
    private readonly object _gate = new();
    private readonly Dictionary<CellId, IReadOnlyList<byte>> _cells = new();
    /// <summary>
    /// These three arrays are indexed by resource number and describe every cell in _cells, so they
    /// must be cleared together with it.
    /// </summary>
    private readonly int[] _resourceCounts =
        new int[Sim.Simulation.ResourceTypes.Count];
    private readonly int[] _bestIncidences =
        new int[Sim.Simulation.ResourceTypes.Count];
    private readonly CellId[] _bestCells =
        new CellId[Sim.Simulation.ResourceTypes.Count];
    private string _planetId = "";
    private string _layoutId = "";
    private long _revision;
    /// <summary>
    /// Bumped by Reset and by every accepted reset batch, so a state with an unchanged epoch has
    /// seen no clearing in between.
    /// </summary>
    private long _resetEpoch;
    /// <summary>
    /// -1 lets a batch with any revision of zero or more be accepted after a Reset.
    /// </summary>
    private long _serverRevision = -1;
    private int _gridN;
    public string PlanetId
    { get { lock (_gate) return _planetId; } }
    public string LayoutId
    { get { lock (_gate) return _layoutId; } }
    public long Revision
    { get { lock (_gate) return _revision; } }
    public long ServerRevision
    { get { lock (_gate) return _serverRevision; } }
    public int Count
    { get { lock (_gate) return _cells.Count; } }
    public IEnumerable<KeyValuePair<CellId, IReadOnlyList<byte>>> Cells
    {
        get
        {
            // ToArray copies the pairs under the lock, so enumeration is not affected by later
            // writes.
            lock (_gate)
                return _cells.ToArray();
        }
    }

    private KnownResourceState StateLocked
        => new(
            _planetId,
            _layoutId,
            _gridN,
            _resetEpoch,
            _revision,
            _cells.Count,
            _serverRevision);

    public KnownResourceState CaptureState()
    {
        lock (_gate)
            return StateLocked;
    }

    public KnownResourceSnapshot CaptureCells(
        IReadOnlyList<CellId> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        lock (_gate)
        {
            // Requested cells that are not known are left out, and a duplicate request is kept
            // once through TryAdd.
            var snapshot = new Dictionary<CellId, IReadOnlyList<byte>>(
                Math.Min(cells.Count, _cells.Count));
            foreach (var cell in cells)
                if (_cells.TryGetValue(cell, out var values))
                    snapshot.TryAdd(cell, values);
            return new(StateLocked, snapshot);
        }
    }

    public KnownResourceSnapshot CaptureAll()
    {
        lock (_gate)
            return new(StateLocked, new(_cells));
    }

    public KnownResourceSummary CaptureSummary()
    {
        lock (_gate)
        {
            var resources =
                new List<KnownResourceObservation>(
                    Sim.Simulation.ResourceTypes.Count);
            // Only resources seen in at least one cell are listed, in resource index order.
            for (var i = 0; i < Sim.Simulation.ResourceTypes.Count; i++)
                if (_resourceCounts[i] > 0)
                    resources.Add(new(
                        (ManKind.Sim.Terrain.ResourceType)(byte)i,
                        _resourceCounts[i],
                        _bestIncidences[i],
                        _bestCells[i]));
            return new(StateLocked, resources);
        }
    }

    private void ClearObservations()
    {
        _cells.Clear();
        Array.Clear(_resourceCounts);
        Array.Clear(_bestIncidences);
        Array.Clear(_bestCells);
    }

    /// <summary>
    /// Called only for cells newly added to _cells, so each cell is counted once per resource.
    /// values must have ResourceTypes.Count entries.
    /// </summary>
    private void Observe(CellId cell, IReadOnlyList<byte> values)
    {
        for (var resource = 0;
             resource < Sim.Simulation.ResourceTypes.Count;
             resource++)
        {
            var incidence = values[resource];
            if (incidence == 0) continue;
            _resourceCounts[resource]++;
            // Since incidence is above zero here, the first observation always beats the cleared
            // zero entry. Ties go to the earlier cell, so the best cell does not depend on arrival
            // order.
            if (incidence > _bestIncidences[resource]
                || (incidence == _bestIncidences[resource]
                    && Earlier(cell, _bestCells[resource])))
            {
                _bestIncidences[resource] = incidence;
                _bestCells[resource] = cell;
            }
        }
    }

    /// <summary>
    /// Lexicographic order on face, then I, then J.
    /// </summary>
    private static bool Earlier(CellId a, CellId b)
        => a.Face < b.Face
            || (a.Face == b.Face
                && (a.I < b.I || (a.I == b.I && a.J < b.J)));

    public void Reset(string planetId, int gridN)
    {
        // A gridN of zero is allowed, but then Apply rejects every batch until a positive size is
        // set.
        if (gridN < 0) throw new ArgumentOutOfRangeException(nameof(gridN));
        lock (_gate)
        {
            _planetId = planetId;
            // An empty layout means the next accepted batch must be a reset batch.
            _layoutId = "";
            _serverRevision = -1;
            _gridN = gridN;
            ClearObservations();
            _resetEpoch++;
            _revision++;
        }
    }

    public bool Contains(CellId cell)
    {
        lock (_gate)
            return _cells.ContainsKey(cell);
    }

    public bool TryGet(
        CellId cell,
        out IReadOnlyList<byte> incidences)
    {
        lock (_gate)
        {
            if (_cells.TryGetValue(cell, out var found))
            {
                incidences = found;
                return true;
            }
            incidences = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// An out-of-range resource and an unknown cell both give 0.
    /// </summary>
    public int Incidence(
        CellId cell,
        ManKind.Sim.Terrain.ResourceType resource)
        => (int)resource < Sim.Simulation.ResourceTypes.Count
            && TryGet(cell, out var values)
                ? values[(int)resource]
                : 0;

    /// <summary>
    /// An empty list counts as not surveyed.
    /// </summary>
    public bool IsSurveyed(IReadOnlyList<CellId> cells)
    {
        lock (_gate)
            return cells.Count > 0
                && cells.All(_cells.ContainsKey);
    }

    public IReadOnlyList<MiningFootprint.Yield> Survey(
        IReadOnlyList<CellId> cells,
        StructureKind kind)
    {
        // Kinds that extract nothing get no yields.
        if (!StructureCatalog.IsValid(kind)
            || StructureCatalog.Get(kind)
                .ExtractionGramsPerSecondAtFullIncidence <= 0)
            return Array.Empty<MiningFootprint.Yield>();
        lock (_gate)
        {
            // A partial survey gives no yields rather than an average over the known cells only.
            if (cells.Count == 0
                || !cells.All(_cells.ContainsKey))
                return Array.Empty<MiningFootprint.Yield>();
            var totals = new long[Sim.Simulation.ResourceTypes.Count];
            foreach (var cell in cells)
            {
                var values = _cells[cell];
                // A cell listed twice in cells is summed twice.
                for (var i = 0; i < totals.Length; i++)
                    totals[i] += values[i];
            }
            var yields = new List<MiningFootprint.Yield>();
            for (var i = 0; i < totals.Length; i++)
            {
                // Ceiling of the mean. For example, totals of 5 over 2 cells give (5 + 1) / 2 = 3,
                // and a total of 0 is skipped.
                var incidence = (int)((totals[i] + cells.Count - 1)
                    / cells.Count);
                if (incidence <= 0) continue;
                var resource =
                    (ManKind.Sim.Terrain.ResourceType)i;
                yields.Add(new(resource, incidence,
                    MiningFootprint.Rate(kind, resource, incidence)));
            }
            return yields;
        }
    }

    /// <summary>
    /// All-or-nothing. Every check runs before any state changes, so a rejected batch leaves the
    /// map untouched and returns false.
    /// </summary>
    public bool Apply(SurveyBatch batch)
    {
        lock (_gate)
        {
            // && binds tighter than ||, so a reset batch is refused once a layout is set. An equal
            // revision is accepted, so a repeated batch is allowed.
            if (_gridN <= 0
                || batch.PlanetId != _planetId
                || string.IsNullOrEmpty(batch.LayoutId)
                || batch.Revision < 0
                || batch.Revision < _serverRevision
                || batch.Cells.Count > 256
                || batch.Reset
                && _layoutId != ""
                || (!batch.Reset
                    && batch.LayoutId != _layoutId))
                return false;
            var received = new HashSet<CellId>();
            foreach (var cell in batch.Cells)
            {
                var values = cell.Incidences;
                // Cells must lie on one of six faces inside the grid, appear once per batch, and
                // carry one value of at most 100 per resource.
                if ((int)cell.Cell.Face < 0
                    || (int)cell.Cell.Face >= 6
                    || cell.Cell.I < 0
                    || cell.Cell.J < 0
                    || cell.Cell.I >= _gridN
                    || cell.Cell.J >= _gridN
                    || !received.Add(cell.Cell)
                    || values == null
                    || values.Length
                        != Sim.Simulation.ResourceTypes.Count
                    || values.Any(v => v > 100))
                    return false;
                // A cell already known must be resent with identical values. Any difference
                // rejects the batch.
                if (_cells.TryGetValue(
                        cell.Cell, out var known)
                    && !known.SequenceEqual(values))
                    return false;
            }

            // A reset batch counts as a change even if it adds no cells, because it clears the old
            // ones.
            var changed = batch.Reset;
            if (batch.Reset)
            {
                ClearObservations();
                _layoutId = batch.LayoutId;
                _resetEpoch++;
            }
            // The incidences are cloned, so later changes to the batch's array do not reach stored
            // data. Cells already known are skipped and not observed again.
            foreach (var cell in batch.Cells)
                if (_cells.TryAdd(
                    cell.Cell,
                    Array.AsReadOnly((byte[])cell.Incidences
                        .Clone())))
                {
                    Observe(cell.Cell, _cells[cell.Cell]);
                    changed = true;
                }
            // The server revision advances on every accepted batch, but Revision only moves when
            // cells or the layout changed.
            _serverRevision = batch.Revision;
            if (changed)
                _revision++;
            return true;
        }
    }
}
