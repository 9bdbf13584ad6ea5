using System.Diagnostics;
using System.Globalization;
using System.Net;
using LiteNetLib.Layers;

namespace ManKind.Net;

/// TEST-ONLY (--net-blackout=T1:D1[,T2:D2…]): an ON/OFF switch for the client's network path, armed after the
/// first Welcome. While a window is active [BlackoutLayer] drops EVERY datagram in and out.
/// It wraps the client's SecureLayer: a whole-datagram on/off switch of the real UDP path.
/// Windows are ordered ascending and must not overlap; every transition can be reported with the count dropped.
public sealed class NetBlackout
{
    /// One dark span. `Start` and `Duration` are SECONDS after the reference instant the switch was armed at — the first Welcome.
    public readonly record struct Window(double Start, double Duration)
    {
        public double End => Start + Duration;
    }

    public IReadOnlyList<Window> Windows { get; }

    public NetBlackout(IEnumerable<Window> windows)
    {
        // Sorting first lets the overlap check compare only neighbours, e.g. 20:5 then 24:3 fails
        // because 24 < 25.
        Window[] list = windows.OrderBy(w => w.Start).ToArray();
        for (int i = 0; i < list.Length; i++)
        {
            Window w = list[i];
            if (!double.IsFinite(w.Start) || !double.IsFinite(w.Duration) || w.Start < 0 || w.Duration <= 0)
                throw new ArgumentException("a blackout window starts at 0 s or later and lasts longer than 0 s, not "
                    + Invariant($"{w.Start}:{w.Duration}"));
            // A window may start exactly at the previous End, since End is exclusive in WindowAt.
            if (i > 0 && w.Start < list[i - 1].End)
                throw new ArgumentException("blackout windows must not overlap: "
                    + Invariant($"{list[i - 1].Start}:{list[i - 1].Duration} and {w.Start}:{w.Duration}"));
        }
        // Checked after the loop; an empty spec reaches here only through the constructor, since
        // Parse turns "" into one part that fails to parse.
        if (list.Length == 0) throw new ArgumentException("a blackout needs at least one window");
        Windows = list;
    }

    /// Parses `T1:D1[,T2:D2…]` — 'T' seconds after the first Welcome, 'D' seconds of darkness; windows must not overlap.
    public static NetBlackout Parse(string spec)
    {
        List<Window> windows = new();
        foreach (string part in (spec ?? "").Split(',', StringSplitOptions.TrimEntries))
        {
            string[] p = part.Split(':', StringSplitOptions.TrimEntries);
            if (p.Length != 2 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double duration))
                throw new FormatException("--net-blackout=" + spec + ": expected start:duration[,start:duration…] in seconds "
                    + "after the first Welcome, e.g. 20:5,45:15");
            windows.Add(new Window(start, duration));
        }
        // Range and overlap errors surface as FormatException, like syntax errors, naming the
        // whole spec.
        try { return new NetBlackout(windows); }
        catch (ArgumentException e) { throw new FormatException("--net-blackout=" + spec + ": " + e.Message, e); }
    }

    /// Replaces the monotonic clock, in seconds; tests install one to walk the switch without sleeping.
    internal Func<double>? TestClock { get; set; }

    /// <summary>
    /// With a test clock, seconds are scaled to Stopwatch ticks so GetElapsedTime still works; a
    /// clock reading of exactly 0 arms to 0, which reads as unarmed.
    /// </summary>
    private long Now => TestClock is { } clock ? (long)(clock() * Stopwatch.Frequency) : Stopwatch.GetTimestamp();

    /// Starts the clock the windows are timed from; only the first call does.
    public void Arm() => Interlocked.CompareExchange(ref _armedAt, Now, 0);

    public bool Armed => Interlocked.Read(ref _armedAt) != 0;

    /// Seconds since [Arm] was first called. Null until then.
    public double? Seconds
    {
        get
        {
            long armedAt = Interlocked.Read(ref _armedAt);
            return armedAt == 0 ? null : Stopwatch.GetElapsedTime(armedAt, Now).TotalSeconds;
        }
    }

    /// Index of the dark span covering `seconds`, or `-1` while the network is up there.
    public int WindowAt(double seconds)
    {
        for (int i = 0; i < Windows.Count; i++)
            if (seconds >= Windows[i].Start && seconds < Windows[i].End) return i;
        return -1;
    }

    /// `true` while the network is dropped.
    public bool Dark => Seconds is { } s && WindowAt(s) >= 0;

    private long _droppedIn, _droppedOut;

    /// Datagrams discarded so far, per direction — concurrent tally, reported on the next edge.
    public long DroppedIn => Interlocked.Read(ref _droppedIn);
    public long DroppedOut => Interlocked.Read(ref _droppedOut);

    /// Records one datagram the dark network killed; `false` while the network is up and the packet belongs to it.
    internal bool Drops(bool inbound)
    {
        // The dark check runs per datagram and is not atomic with the increment, so a datagram at
        // an edge may be counted on either side.
        if (!Dark) return false;
        if (inbound) Interlocked.Increment(ref _droppedIn);
        else Interlocked.Increment(ref _droppedOut);
        return true;
    }

    public string Describe() => "[NET-BLACKOUT] TEST SWITCH ON: the client will drop every datagram in and out for "
        + string.Join(", ", Windows.Select(w => Invariant($"{w.Duration:0.###} s from {w.Start:0.###} s"))) + " after its first Welcome";

    /// The transition for the current clock reading, once: entering a span at its start, returning to the wire at its end
    /// — each naming the span and the count dropped so far.
    /// `null` while nothing changed.
    public string? TakeChange()
    {
        // Before Arm there are no seconds, so the switch counts as up and nothing is reported.
        int now = Seconds is { } s ? WindowAt(s) : -1;
        if (now == _reported) return null;
        List<string> lines = new();
        // A jump straight from one window into the next without a poll in between yields both
        // lines at once: back after the old, down for the new.
        if (_reported >= 0)
            lines.Add(Invariant($"[NET-BLACKOUT] NETWORK BACK after window {_reported + 1} of {Windows.Count} ({Windows[_reported].Duration:0.###} s);")
                + Invariant($" dropped so far: {DroppedIn} datagrams in, {DroppedOut} out"));
        if (now >= 0)
            lines.Add(Invariant($"[NET-BLACKOUT] NETWORK DOWN for {Windows[now].Duration:0.###} s (window {now + 1} of {Windows.Count}, {Windows[now].Start:0.###} s after the first Welcome):")
                + " every datagram in and out is dropped");
        _reported = now;
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Zero means not armed: Arm uses it as the CompareExchange comparand, so a later Arm never
    /// moves the reference instant.
    /// </summary>
    private long _armedAt;
    /// <summary>
    /// Index of the last reported window, -1 for the network being up; compared against WindowAt so
    /// each edge is reported once.
    /// </summary>
    private int _reported = -1;

    private static string Invariant(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}

/// The test switch as a packet layer: [NetBlackout] decides, per datagram, whether the network is dark right then.
/// The switch's window arithmetic lives in [NetBlackout] alone.
internal sealed class BlackoutLayer : PacketLayerBase
{
    private readonly SecureLayer inner;
    /// <summary>
    /// Read per datagram; null means no switch installed and every packet passes through the inner
    /// layer.
    /// </summary>
    private readonly Func<NetBlackout?> blackout;

    /// <summary>
    /// Reserves 36 bytes of extra packet room, passed to the base layer.
    /// </summary>
    public BlackoutLayer(SecureLayer inner, Func<NetBlackout?> blackout) : base(36)
    {
        this.inner = inner;
        this.blackout = blackout;
    }

    public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
    {
        // Zero length makes LiteNetLib discard the datagram; the inner SecureLayer never sees it,
        // so its state does not advance while dark.
        if (blackout()?.Drops(inbound: true) == true) length = 0;
        else inner.ProcessInboundPacket(ref endPoint, ref data, ref length);
    }

    public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
    {
        // The same applies outbound: nothing reaches the socket and the inner layer is skipped.
        if (blackout()?.Drops(inbound: false) == true) length = 0;
        else inner.ProcessOutBoundPacket(ref endPoint, ref data, ref offset, ref length);
    }
}
