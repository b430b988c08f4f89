/*
 * Tests PrintReviewStore, a file-backed list of PrintFailureRecord entries plus a set of
 * incomplete batch ids, stored in a per-test TempFolder. Most tests write through one store and
 * check the result through a new store on the same path, so they cover what survives a reload as
 * well as in-memory state. Record builds a failed network record with a fixed batch, scope and two
 * requested copies. Each test varies only its id and status.
 */
using System;
using System.IO;
using System.Linq;
using SambaPOSExt;
using Xunit;

public class PrintReviewStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose afterwards, so every test
    /// starts with an empty folder.
    /// </summary>
    private readonly TempFolder folder = new TempFolder();

    public void Dispose() { folder.Dispose(); }

    private string ReviewPath { get { return folder.File("pickup-print-review.json"); } }

    private static PrintFailureRecord Record(string id, string status = "Failed — needs review")
    {
        return new PrintFailureRecord { Id = id, BatchId = "b1", Scope = "Pickup", Requested = 2, Status = status, Mode = "Network", Address = "10.0.0.9", Port = 9100 };
    }

    [Fact]
    public void Put_KeepsOneRecordPerIdAcrossReload()
    {
        var store = new PrintReviewStore(ReviewPath);
        store.Put(Record("r1"));
        var replaced = Record("r1");
        replaced.Reason = "second";
        store.Put(replaced);
        // Put with an existing Id replaces that record, so the reloaded store holds a single entry
        // carrying the second Reason.
        Assert.Equal("second", new PrintReviewStore(ReviewPath).Failures.Single().Reason);
    }

    [Fact]
    public void ActiveRecord_CannotBeDeletedOrRerouted()
    {
        var store = new PrintReviewStore(ReviewPath);
        store.Put(Record("r1"));
        // TryBegin claims a record. A second claim on the same id fails until End releases it.
        Assert.True(store.TryBegin("r1"));
        Assert.False(store.TryBegin("r1"));
        // While the record is claimed, both Delete and ChangePrinter throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => store.Delete("r1"));
        Assert.Throws<InvalidOperationException>(() => store.ChangePrinter(store.Failures[0], "Windows", "Kitchen", null, 0));
        store.End("r1");

        store.ChangePrinter(store.Failures[0], "Windows", "Kitchen", null, 0);
        // Once released, the record can be rerouted more than once.
        store.ChangePrinter(store.Failures[0], "Network", null, "10.0.0.7", 9100);
        // The first route is kept through later changes.
        Assert.Equal("IP 10.0.0.9:9100", store.Failures[0].OriginalPrintRoute);
        store.Delete("r1");
        // Delete is written through: a fresh store on the same path finds no failures.
        Assert.Empty(new PrintReviewStore(ReviewPath).Failures);
    }

    [Fact]
    public void RecordSubmission_IsSubmittedOnlyWhenEveryCopyWentOut()
    {
        var record = Record("r1");
        // Two copies were requested, so reporting 1 leaves the record failed.
        record.RecordSubmission(1, true, false, null);
        Assert.Equal("Failed — needs review", record.Status);
        // Reporting 5 counts as every copy sent, and Submitted stops at the requested 2, not 5.
        record.RecordSubmission(5, true, false, null);
        Assert.Equal("Submitted", record.Status);
        Assert.Equal(2, record.Submitted);
        // A later call with zero copies and the third argument true returns the record to failed
        // and sets Uncertain.
        record.RecordSubmission(0, false, true, "paper?");
        Assert.Equal("Failed — needs review", record.Status);
        Assert.True(record.Uncertain);
    }

    [Fact]
    public void IncompleteBatch_BlocksCompletionAfterReload()
    {
        var store = new PrintReviewStore(ReviewPath);
        // An unknown batch can complete. Marking b1 incomplete is persisted and blocks only b1.
        Assert.True(store.CanCompleteBatch("b1"));
        store.MarkBatchIncomplete("b1");
        Assert.False(new PrintReviewStore(ReviewPath).CanCompleteBatch("b1"));
        Assert.True(new PrintReviewStore(ReviewPath).CanCompleteBatch("b2"));
    }

    [Fact]
    public void Reload_MarksQueuedAndSendingRecordsInterrupted()
    {
        var store = new PrintReviewStore(ReviewPath);
        store.Put(Record("queued", "Queued"));
        store.Put(Record("sending", "Sending"));
        store.Put(Record("failed"));
        // Loading the store again turns Queued and Sending into the interrupted status, and
        // Sending is also flagged Uncertain. The failed record keeps its status and is not marked
        // uncertain.
        var reloaded = new PrintReviewStore(ReviewPath).Failures.ToDictionary(record => record.Id);
        Assert.Equal("Interrupted — verify output", reloaded["queued"].Status);
        Assert.True(reloaded["sending"].Uncertain);
        Assert.Equal("Interrupted — verify output", reloaded["sending"].Status);
        Assert.Equal("Failed — needs review", reloaded["failed"].Status);
        Assert.False(reloaded["failed"].Uncertain);
    }

    [Fact]
    public void UnreadableFiles_RefuseEveryWriteAndKeepTheFiles()
    {
        var store = new PrintReviewStore(ReviewPath);
        store.Put(Record("r1"));
        store.Put(Record("r2"));
        // With the main file corrupted, loading falls back to the backup. The backup holds the
        // state from before the last Put, so only r1 appears.
        File.WriteAllText(ReviewPath, "{");
        Assert.Equal(new[] { "r1" }, new PrintReviewStore(ReviewPath).Failures.Select(record => record.Id));

        File.WriteAllText(DineInQueueStore.BackupPath(ReviewPath), "{");
        var broken = new PrintReviewStore(ReviewPath);
        // With both the main file and the backup unreadable, the store reports itself not
        // operational and every write throws IOException.
        Assert.False(broken.IsOperational);
        Assert.Throws<IOException>(() => broken.Put(Record("r3")));
        Assert.Throws<IOException>(() => broken.MarkBatchIncomplete("b1"));
        // The unreadable main file is left as it was rather than overwritten.
        Assert.Equal("{", File.ReadAllText(ReviewPath));
    }
}
