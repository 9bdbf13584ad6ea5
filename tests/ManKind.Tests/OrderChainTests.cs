/*
 * Drives OrderChain through a two-step SurfaceOrder. Start loads the order, Due returns the step
 * ready to go out at a given time, Sent records the request id it went under, and Answered feeds
 * back the result for an id. The tests check four behaviours: only the matching answer advances
 * the chain, RateLimited answers are retried after each BusyBackoffSeconds wait and then fail, a
 * send with no answer within AnswerSeconds stops the chain, and a late answer to that send does
 * not skip a step of a new order.
 */
using ManKind.Client;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using Xunit;

namespace ManKind.Tests;

public class OrderChainTests
{
    /// <summary>
    /// A move of unit 1 followed by a repair of structure 7.
    /// </summary>
    static SurfaceOrder TwoSteps() => new(SurfaceVerb.Move,
        [new OrderStep(StepKind.MoveUnits, [1], default, 0), new OrderStep(StepKind.RepairStructure, [], default, 7)],
        0, "move then repair", []);

    [Fact]
    public void StepAdvancesOnlyOnItsOwnReportedOutcome()
    {
        var chain = new OrderChain();
        chain.Start(TwoSteps(), 0);
        Assert.Equal(StepKind.MoveUnits, chain.Due(0)?.Kind);
        chain.Sent(10, 0);
        // While a step is in flight, Due returns nothing.
        Assert.Null(chain.Due(1));                                   // in flight: nothing else goes out
        // Request 99 was never sent, so its answer is ignored.
        Assert.False(chain.Answered(99, CommandResult.Ok, 1));       // someone else's answer moves nothing
        Assert.Equal(ChainState.InFlight, chain.State);
        chain.Answered(10, CommandResult.Ok, 2);
        Assert.Equal(StepKind.RepairStructure, chain.Due(2)?.Kind);
        chain.Sent(11, 2);
        chain.Answered(11, CommandResult.Ok, 3);
        Assert.Equal(ChainState.Done, chain.State);
        Assert.True(chain.Settled);
    }

    [Fact]
    public void BackpressureRetriesAfterBackoffThenFails()
    {
        var chain = new OrderChain();
        chain.Start(TwoSteps(), 0);
        double now = 0;
        int request = 0;
        foreach (double wait in OrderChain.BusyBackoffSeconds)
        {
            chain.Sent(++request, now);
            // True here means the step will be sent again.
            Assert.True(chain.Answered(request, CommandResult.RateLimited, now));   // resend asked for
            // Halfway through the wait the step is not yet due.
            Assert.Null(chain.Due(now + wait / 2));                                // not before the backoff
            now += wait;
            Assert.Equal(StepKind.MoveUnits, chain.Due(now)?.Kind);                // the same step again
        }
        chain.Sent(++request, now);
        // One RateLimited answer past the backoff list fails the chain.
        Assert.False(chain.Answered(request, CommandResult.RateLimited, now));
        Assert.Equal(ChainState.Failed, chain.State);
        Assert.Null(chain.Due(now + 10));
    }

    [Fact]
    public void SilentStepStopsTheChainAndItsLateAnswerMovesNoNewOrder()
    {
        var chain = new OrderChain();
        chain.Start(TwoSteps(), 0);
        chain.Sent(10, 0);
        // At exactly AnswerSeconds after the send, the chain gives up.
        Assert.Null(chain.Due(OrderChain.AnswerSeconds));            // no answer in time: the chain stops
        Assert.True(chain.Unresolved);
        Assert.Equal(ChainState.Failed, chain.State);
        chain.Start(TwoSteps(), 20);
        // The new order's first step waits until the old request 10 is settled.
        Assert.Null(chain.Due(20));                                  // the old send is still out
        chain.Answered(10, CommandResult.Ok, 21);
        // Request 10 answers late, after the restart, and the new chain's first step is then still
        // due.
        Assert.Equal(StepKind.MoveUnits, chain.Due(21)?.Kind);       // its late answer skipped no new step
    }
}
