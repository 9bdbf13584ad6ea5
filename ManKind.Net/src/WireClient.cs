using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiteNetLib;
using LiteNetLib.Utils;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Net;

/// <summary>
/// The initial hello data handed to a freshly welcomed client.
/// PlayerId is authoritative from the server.
/// </summary>
/// <param name="GatePolicy">The gate's access policy as established for this
/// player. Null when the server sent none.</param>
/// <param name="CameraPlace">The starting camera place. Null when the server
/// sent none.</param>
/// <param name="RosterEpoch">The connection's roster epoch. Empty when the
/// server sent none.</param>
/// <param name="RosterVersion">The structure roster's version at welcome time.
/// 0 when the server sent none or the roster is empty.</param>
public sealed record WelcomeInfo(
    string PlanetId,
    int PlayerId,
    uint ServerTick,
    float TickSeconds,
    CellId SpawnHint,
    GatePolicyView? GatePolicy = null,
    CameraPlace? CameraPlace = null,
    string RosterEpoch = "",
    uint RosterVersion = 0);

/// <summary>
/// One connection-level estimate of server time, shared by everything that
/// draws against it. Each sample carries the server tick and the client's
/// local seconds at arrival; the estimate follows the freshest sample, predicted
/// forward at the measured <see cref="Rate"/>, for at most
/// <see cref="SampleLifeSeconds"/>. The drawn clock (<see cref="Now"/>) chases
/// that target under a bounded slew and snaps to it past <see cref="SnapTicks"/>.
/// </summary>
public sealed class SpaceTickClock
{
    /// <summary>Most recent samples kept; only fresh ones count
    /// (<see cref="SampleLifeSeconds"/>).</summary>
    public const int Window = 8;

    /// <summary>A sample's prediction may run the clock only within this many
    /// local seconds of its arrival.</summary>
    public const double SampleLifeSeconds = 8.0;

    /// <summary>The most the drawn clock may move toward the target, as a
    /// fraction of the nominal ticks elapsed, on a healthy server.</summary>
    public const double MaxSlew = 0.05;

    /// <summary>A target this many ticks away from the drawn clock is a
    /// discontinuity: the clock jumps onto it instead of slewing.</summary>
    public const double SnapTicks = 20.0;

    /// <summary>Allowed jitter of a sample, in seconds.</summary>
    public const double JitterSeconds = 2.0;

    /// <summary>Tick stamps kept for the rate estimator.</summary>
    public const int RateHistory = 64;

    /// <summary>The shortest span, in local seconds, the rate estimator
    /// measures over.</summary>
    public const double RateSpanSeconds = 15.0;

    /// <summary>The floor of the rate estimate, half the nominal rate.</summary>
    public const double MinRate = 5.0;

    /// <summary>The slew toward a lower target under a genuinely slow server:
    /// four times <see cref="MaxSlew"/>.</summary>
    public const double SlowServerSlew = 0.20;

    // Nominal server rate, in ticks per second.
    private const double Nominal = 10.0;

    /// <summary>
    /// Latest (server tick, local arrival seconds) samples, newest at <c>_newest</c>.
    /// </summary>
    private readonly double[] _tick = new double[Window];

    private readonly double[] _at = new double[Window];
    /// <summary>
    /// _newest starts at -1 so the first sample lands in slot 0.
    /// </summary>
    private int _count, _newest = -1;

    // The rate estimator's tick-stamp history: server ticks with their local
    // arrival times.
    private readonly double[] _hTick = new double[RateHistory];
    private readonly double[] _hAt = new double[RateHistory];
    /// <summary>
    /// Same start as _newest: the first stamp lands in slot 0.
    /// </summary>
    private int _hCount, _hNewest = -1;

    // The measured tick rate. Starts at nominal; drops below it only when the
    // server runs slow.
    private double _rate = Nominal;

    // The monotone floor: a held (tick, at) prediction that a later, lower
    // prediction cannot write down while it is fresh.
    private double _floorTick;
    private double _floorAt;
    private bool _hasFloor;

    /// <summary>The drawn clock. Begins at the first target.</summary>
    private double _drawn;

    private double _drawnAt;
    private bool _hasDrawn;

    /// <summary>
    /// Times the drawn clock jumped onto a target more than
    /// <see cref="SnapTicks"/> away.
    /// </summary>
    public long Snaps { get; private set; }

    /// <summary>Times a sample arrived more than <see cref="SnapTicks"/> below
    /// the target and the estimate was started over.</summary>
    public long Stalls { get; private set; }

    /// <summary>The tick rate the clock measures, in ticks per second.</summary>
    public double Rate => _rate;

    /// <summary>Has any sample landed.</summary>
    public bool HasSample => _count > 0;

    /// <summary>
    /// Begin a new estimate lineage: forget the old clock entirely, including
    /// the drawn clock.
    /// </summary>
    public void Reset()
    {
        Forget();
        // Forget alone keeps the drawn clock. Clearing it too makes the next Now seed directly on
        // the new target instead of snapping to it.
        _hasDrawn = false;
    }

    // Drops the samples, the rate history and the floor; the drawn clock stays.
    private void Forget()
    {
        _count = 0;
        _newest = -1;
        _hCount = 0;
        _hNewest = -1;
        // With the history gone, the rate falls back to nominal until stamps again span
        // RateSpanSeconds.
        _rate = Nominal;
        _hasFloor = false;
    }

    /// <summary>A sample landed: fold it into the offset estimate and the rate
    /// estimator, at arrival.</summary>
    public void Sample(uint tick, double now)
    {
        // A sample far below the current target starts the estimate over and
        // counts as a stall.
        if (_count > 0)
        {
            // The target is taken from the old samples before the new one is stored. Example:
            // target 1000, sample 975 gives a gap of 25 > 20, which counts as a stall.
            var target = Target(now);
            if (target - tick > SnapTicks)
            {
                // Old samples are dropped first so their higher predictions cannot outvote the low
                // sample. The drawn clock is kept, so Now snaps onto the new target.
                Forget();
                Stalls++;
            }
        }

        // Ring buffer: once full, the oldest slot is overwritten.
        _newest = (_newest + 1) % Window;
        _tick[_newest] = tick;
        _at[_newest] = now;
        if (_count < Window) _count++;

        // The rate estimator's tick stamps.
        _hNewest = (_hNewest + 1) % RateHistory;
        _hTick[_hNewest] = tick;
        _hAt[_hNewest] = now;
        if (_hCount < RateHistory) _hCount++;
        // Every pair is rescanned on each sample, at most 64·63/2 = 2016 pairs.
        _rate = MeasureRate();
    }

    /// <summary>
    /// The lowest tick rate over every pair of stamps at least
    /// <see cref="RateSpanSeconds"/> apart, capped at nominal and floored at
    /// <see cref="MinRate"/>.
    /// </summary>
    private double MeasureRate()
    {
        var best = Nominal;
        for (var i = 0; i < _hCount; i++)
        {
            // _hNewest - _hCount + 1 can be negative; adding RateHistory keeps the modulo
            // non-negative. Index i = 0 is the oldest stamp.
            var a = (_hNewest - _hCount + 1 + i + RateHistory) % RateHistory;
            for (var k = i + 1; k < _hCount; k++)
            {
                var b = (_hNewest - _hCount + 1 + k + RateHistory) % RateHistory;
                var elapsed = _hAt[b] - _hAt[a];
                // Pairs closer than 15 s are skipped. Until the stamps span that long, the rate
                // stays nominal.
                if (elapsed < RateSpanSeconds) continue;
                // Two seconds are taken off the span before dividing.
                var serverElapsed = elapsed - 2.0;
                // The minimum starts at Nominal, which caps the rate there. Example: ticks
                // 1000→1120 over 17 s gives 120 / 15 = 8.
                best = Math.Min(best, (_hTick[b] - _hTick[a]) / serverElapsed);
            }
        }
        return Math.Max(MinRate, best);
    }

    /// <summary>
    /// Raise the floor to a tick known at <paramref name="now"/>. A fresh floor
    /// whose prediction is already at or above it is kept.
    /// </summary>
    public void Floor(uint tick, double now)
    {
        // A floor past SampleLifeSeconds is always replaced. A fresh one is kept while its forward
        // prediction at the current rate is at or above the new tick.
        var held = _hasFloor && now - _floorAt <= SampleLifeSeconds;
        if (held && Predict(_floorTick, _floorAt, now) >= Predict(tick, now, now)) return;
        _floorTick = tick;
        _floorAt = now;
        _hasFloor = true;
    }

    /// <summary>
    /// The highest prediction among the fresh samples and the floor, at
    /// <paramref name="now"/>.
    ///
    /// Only <b>fresh</b> samples count: a sample past
    /// <see cref="SampleLifeSeconds"/> of arrival stops running the clock,
    /// except the newest one.
    /// </summary>
    public double Target(double now)
    {
        var target = double.NegativeInfinity;
        for (var i = 0; i < _count; i++)
        {
            var idx = (_newest - i + Window) % Window;
            // i = 0 is the newest sample and always counts, so the target keeps running after
            // samples stop.
            if (i > 0 && now - _at[idx] > SampleLifeSeconds) continue; // stale: history, not signal
            target = Math.Max(target, Predict(_tick[idx], _at[idx], now));
        }

        // A fresh floor is a candidate too; a lapsed one only while no sample exists.
        if (_hasFloor && (now - _floorAt <= SampleLifeSeconds || _count == 0))
            target = Math.Max(target, Predict(_floorTick, _floorAt, now));

        // 0 only when there is no sample and no floor at all. With no samples, even a lapsed floor
        // counts.
        return double.IsNegativeInfinity(target) ? 0.0 : target;
    }

    /// <summary>The drawn clock: advances at the nominal rate, chases the target
    /// under a bounded slew, and jumps onto it past <see cref="SnapTicks"/>.</summary>
    public double Now(double now)
    {
        // With nothing known, the drawn clock is not seeded, so the first real target seeds it.
        if (_count == 0 && !_hasFloor) return 0.0;
        var target = Target(now);

        if (!_hasDrawn)
        {
            _drawn = target;
            _drawnAt = now;
            _hasDrawn = true;
            return _drawn;
        }

        // If local time runs backwards, elapsed is held at 0 and the clock does not rewind.
        var elapsed = Math.Max(0.0, now - _drawnAt);
        var scale = elapsed * Nominal; // nominal ticks over the elapsed wall seconds
        var predicted = _drawn + scale;

        var jump = target - predicted;
        // The gap is measured against the nominal advance, not against the last drawn value.
        if (Math.Abs(jump) > SnapTicks)
        {
            _drawn = target;
            Snaps++;
        }
        else
        {
            // Upward the clock gains at most MaxSlew of the nominal ticks. Downward
            // it still advances by at least (1 - slew) of the measured rate, where
            // the slew ramps from MaxSlew to SlowServerSlew as the rate falls half a
            // tick per second below nominal.
            var slow = Math.Clamp((Nominal - _rate) / 0.5, 0.0, 1.0);
            var slew = MaxSlew + (SlowServerSlew - MaxSlew) * slow;
            // At rate 10 the slew is 0.05, so the clock moves 9.5 to 10.5 ticks per second. At
            // rate 9.5 the slew is 0.20, so the floor is 0.8 × 9.5 = 7.6 ticks per second.
            _drawn = predicted + Math.Clamp(jump, -(Nominal - (1.0 - slew) * _rate) * elapsed, MaxSlew * scale);
        }

        // _drawnAt only moves forward, which keeps elapsed non-negative on later calls.
        if (now > _drawnAt) _drawnAt = now;
        return _drawn;
    }

    /// <summary>
    /// Linear extrapolation at the measured rate; the samples and the floor all share it.
    /// </summary>
    private double Predict(double tick, double at, double now) => tick + (now - at) * _rate;
}
