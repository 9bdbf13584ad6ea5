using ManKind.Net;
using ManKind.Sim.Simulation;
using System;

namespace ManKind.Client
{
    /// <summary>
    /// How the chain stands on its current step.
    /// </summary>
    public enum ChainState : byte
    {
        Idle,
        Due,
        InFlight,
        Backoff,
        Done,
        Failed,
    }

    /// <summary>
    /// Dispatch of a <see cref="SurfaceOrder"/>: one step in flight at a time, advanced only
    /// by that step's reported outcome. The client never advances on its own behalf - a step
    /// whose fate it cannot learn stops the chain rather than letting it run on.
    /// </summary>
    /// <remarks>
    /// Time is passed in, not read from a clock, so the chain can be driven by tests and by
    /// the live frame loop alike.
    /// </remarks>
    public sealed class OrderChain
    {
        /// <summary>
        /// How long a step may wait for its answer before it is marked unresolved and the
        /// chain stops.
        /// </summary>
        public const double AnswerSeconds = 15.0;

        /// <summary>
        /// Delays between resends after repeated backpressure; once all four are used, the next
        /// backpressure fails the chain.
        /// </summary>
        public static readonly double[] BusyBackoffSeconds = { 0.25, 0.5, 1.0, 2.0 };

        private SurfaceOrder _order;
        private int _next;
        private int _busy;
        private double _resendAt;

        /// <summary>
        /// Holds the request id of the one outstanding send. A later answer is matched against it,
        /// and other ids are ignored.
        /// </summary>
        private int? _inFlight;
        private int _inFlightStep;
        private double _sentAt;
        /// <summary>
        /// This is false once the tracked step has been abandoned or a new Start has run, so a late
        /// answer clears the in-flight flag without moving the chain.
        /// </summary>
        private bool _inFlightIsCurrent;

        public ChainState State { get; private set; } = ChainState.Idle;

        /// <summary>
        /// The step in flight has outlived its answer window. It still counts as in flight,
        /// because its effect on the sim is not known; the answer may still come.
        /// </summary>
        public bool Unresolved { get; private set; }

        /// <summary>
        /// Whether a structure is already established on a body. Checked before presuming a
        /// rejection means "already built".
        /// </summary>
        public Func<int, bool> StructureSeen { get; set; }

        /// <summary>Nothing in flight, and nothing further to dispatch now.</summary>
        public bool Settled
            => !_inFlight.HasValue && State is ChainState.Idle or ChainState.Done or ChainState.Failed;

        /// <param name="now">Client clock, in seconds.</param>
        public void Start(SurfaceOrder order, double now)
        {
            ArgumentNullException.ThrowIfNull(order);
            _order = order;
            _next = 0;
            _busy = 0;
            _resendAt = now;
            _inFlightIsCurrent = false;
            // An empty plan is done immediately, and Due returns null.
            State = order.Steps.Count == 0 ? ChainState.Done : ChainState.Due;
        }

        /// <summary>The step to send now, or null while there is nothing due.</summary>
        public OrderStep? Due(double now)
        {
            if (_inFlight.HasValue)
            {
                // The timeout fires only once; after that the step waits, still in flight, until
                // an answer or a Reset.
                if (!Unresolved && now - _sentAt >= AnswerSeconds)
                {
                    // No answer in time: the step's effect is unknown, so the chain stops
                    // rather than dispatching the next step on top of it.
                    Unresolved = true;
                    if (_inFlightIsCurrent)
                    {
                        Abandon();
                    }
                }
                return null;
            }

            if (_order == null || State is not (ChainState.Due or ChainState.Backoff))
            {
                return null;
            }
            if (State == ChainState.Backoff && now < _resendAt)
            {
                return null;
            }
            // Backoff resends the same step, because _next does not move until an outcome is
            // accepted.
            return _next < _order.Steps.Count ? _order.Steps[_next] : null;
        }

        public void Sent(int request, double now)
        {
            // A send reported with nothing due is ignored, so in-flight state is set only for a
            // real step.
            if (_order == null || _next >= _order.Steps.Count)
            {
                return;
            }
            _inFlight = request;
            _inFlightStep = _next;
            _inFlightIsCurrent = true;
            _sentAt = now;
            State = ChainState.InFlight;
        }

        public void NotSent()
        {
            // Nothing was sent, so nothing is in flight, but there is no sim change to build on.
            Fail();
        }

        /// <summary>
        /// A reliable answer reached the caller. Returns whether the causing packet should be
        /// resent: only for backpressure, while backoff steps remain. Every other outcome is final.
        /// </summary>
        public bool Answered(int request, CommandResult result, double now)
        {
            if (_inFlight != request)
            {
                return false;
            }
            _inFlight = null;
            Unresolved = false;
            if (!_inFlightIsCurrent)
            {
                // Answered after the step it tracked had already been abandoned.
                return false;
            }

            // The answered step is read from the index saved at send time, not from _next.
            OrderStep done = _order.Steps[_inFlightStep];
            switch (result)
            {
                case CommandResult.Ok:
                    // A success resets the backpressure count, so each step gets its full set of
                    // backoff delays.
                    _busy = 0;
                    Advance();
                    return false;

                case CommandResult.RateLimited:
                    if (_busy >= BusyBackoffSeconds.Length)
                    {
                        Fail();
                        return false;
                    }
                    _resendAt = now + BusyBackoffSeconds[_busy++];
                    State = ChainState.Backoff;
                    return true;

                // Busy on the far side is treated as final and is not retried.
                case CommandResult.Busy:
                    Fail();
                    return false;

                default:
                    _busy = 0;
                    // Some rejections still leave the plan's intent in place, so the chain moves
                    // on instead of failing.
                    bool satisfied = done.Kind switch
                    {
                        StepKind.SetPolicy => true,
                        StepKind.BuildStructure => StructureSeen?.Invoke(done.Target) == true,
                        // The dock is already in place; the plan's intent holds.
                        StepKind.DockUnit =>
                            result is CommandResult.AlreadyInitializedForBodyId
                            || (result == CommandResult.UnsupportedForCurrentPhase
                                && StructureSeen?.Invoke(done.Target) == true),
                        _ => false,
                    };
                    if (satisfied)
                    {
                        Advance();
                    }
                    else
                    {
                        Fail();
                    }
                    return false;
            }
        }

        /// <summary>The step's send was refused outright: it is dropped and the chain moves past it.</summary>
        public void Dropped()
        {
            if (_order == null || _next >= _order.Steps.Count) return;
            _inFlight = null;
            _inFlightIsCurrent = false;
            Unresolved = false;
            _busy = 0;
            Advance();
        }

        /// <summary>Drops the current order and returns to idle.</summary>
        public void Reset()
        {
            // The in-flight id is dropped, so an answer that arrives after a reset is ignored.
            _order = null;
            _inFlight = null;
            _inFlightIsCurrent = false;
            Unresolved = false;
            State = ChainState.Idle;
        }

        private void Advance()
        {
            _next++;
            State = _next < _order.Steps.Count ? ChainState.Due : ChainState.Done;
        }

        private void Fail()
        {
            State = ChainState.Failed;
        }

        private void Abandon()
        {
            _inFlightIsCurrent = false;
            // Clearing the order stops Due from sending anything until Start is called again.
            _order = null;
            Fail();
        }
    }
}
