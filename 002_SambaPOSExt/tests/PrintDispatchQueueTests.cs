/*
 * Exercises PrintDispatchQueue with batches of destinations whose SendOne delegates return
 * scripted WindowsPrintResult values and append the destination's name to a shared log. Run
 * enqueues one batch on a queue built with TimeSpan.Zero and blocks until the completion callback
 * hands back the result list. It then stops the queue. The log shows how many send calls each
 * destination got and in what order. The returned list shows the outcome the queue derived for
 * each destination from those calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SambaPOSExt;
using Xunit;

public class PrintDispatchQueueTests
{
    private static WindowsPrintResult Result(WindowsPrintOutcome outcome, int completed)
    {
        return new WindowsPrintResult { Outcome = outcome, CompletedCopies = completed };
    }

    /// <summary>
    /// A destination whose SendOne returns the given results in turn (the last one repeats)
    /// and records every call in the shared log.
    /// </summary>
    private static PrintDispatchDestination Destination(string name, int copies, List<string> log, params Func<WindowsPrintResult>[] sends)
    {
        // Each destination's closure captures its own counter, and Math.Min pins the index at the
        // last scripted result: with two sends, the third call and every later call reuse
        // sends[1].
        int call = 0;
        // The name is added under a lock so the shared log stays consistent if the queue calls
        // SendOne from another thread.
        return new PrintDispatchDestination
        {
            Copies = copies,
            SendOne = () => { lock (log) log.Add(name); return sends[Math.Min(call++, sends.Length - 1)](); }
        };
    }

    private static List<WindowsPrintResult> Run(params PrintDispatchDestination[] destinations)
    {
        var queue = new PrintDispatchQueue(TimeSpan.Zero);
        List<WindowsPrintResult> results = null;
        using (var done = new ManualResetEventSlim())
        {
            Assert.True(queue.EnqueueBatch(destinations, list => { results = list; done.Set(); }));
            // The 20-second bound makes a hung queue fail the test instead of blocking it. results
            // is read only after the callback has set done.
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
        }
        queue.Stop();
        return results;
    }

    [Fact]
    public void EnqueueBatch_SendsEveryCopyOfEachDestinationInOrder()
    {
        var log = new List<string>();
        var results = Run(Destination("A", 2, log, () => Result(WindowsPrintOutcome.Printed, 1)),
                          Destination("B", 3, log, () => Result(WindowsPrintOutcome.Printed, 1)));
        // Each Printed result counts one copy, so A is called twice and B three times, and B
        // starts only after A's copies are done.
        Assert.Equal(new[] { "A", "A", "B", "B", "B" }, log);
        Assert.Equal(2, results.Count);
        // Per-copy Printed results roll up into Success for the destination, with CompletedCopies
        // equal to its Copies.
        Assert.Equal(WindowsPrintOutcome.Success, results[0].Outcome);
        Assert.Equal(2, results[0].CompletedCopies);
        Assert.Equal(3, results[1].CompletedCopies);
    }

    [Fact]
    public void FailedCopy_StopsItsDestinationButLaterDestinationsAreTried()
    {
        var log = new List<string>();
        var results = Run(
            Destination("A", 3, log, () => Result(WindowsPrintOutcome.Printed, 1), () => Result(WindowsPrintOutcome.NotDelivered, 0)),
            Destination("B", 2, log, () => Result(WindowsPrintOutcome.NotDelivered, 0)),
            Destination("C", 2, log, () => { throw new InvalidOperationException("spooler"); }),
            Destination("D", 1, log, () => Result(WindowsPrintOutcome.Printed, 1)));
        // A prints one copy, gets NotDelivered on the second and never tries its third. B stops at
        // its first NotDelivered, and C's throw ends C after one call. D is still tried, giving A,
        // A, B, C, D.
        Assert.Equal(new[] { "A", "A", "B", "C", "D" }, log);
        // Paper may exist after one good copy, so a later failure is uncertain, not failed.
        Assert.Equal(WindowsPrintOutcome.Uncertain, results[0].Outcome);
        Assert.Equal(1, results[0].CompletedCopies);
        // With no copy out, NotDelivered is reported as it is.
        Assert.Equal(WindowsPrintOutcome.NotDelivered, results[1].Outcome);
        // A thrown send may have reached the printer.
        Assert.Equal(WindowsPrintOutcome.Uncertain, results[2].Outcome);
        // The thrown exception's message is kept in Error.
        Assert.Contains("spooler", results[2].Error);
        Assert.Equal(WindowsPrintOutcome.Success, results[3].Outcome);
    }

    [Fact]
    public void EnqueueBatch_RejectsAnInvalidDestinationAndWorkAfterStop()
    {
        var queue = new PrintDispatchQueue(TimeSpan.Zero);
        var good = new PrintDispatchDestination { Copies = 1, SendOne = () => Result(WindowsPrintOutcome.Printed, 1) };
        var tooMany = new PrintDispatchDestination { Copies = 21, SendOne = good.SendOne };
        // Copies of 21 is refused with ArgumentException even though the other destination in the
        // batch is valid.
        Assert.Throws<ArgumentException>(() => queue.EnqueueBatch(new[] { good, tooMany }, list => { }));
        // None of the refused batch is left outstanding, so the whole batch is rejected, not only
        // the bad entry.
        Assert.Equal(0, queue.OutstandingCount);
        queue.Stop();
        // After Stop, EnqueueBatch reports refusal by returning false instead of throwing.
        Assert.False(queue.EnqueueBatch(new[] { good }, list => { }));
    }
}
