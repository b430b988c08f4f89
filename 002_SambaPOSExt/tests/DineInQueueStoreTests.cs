/*
 * Tests DineInQueueStore against a JSON queue file in a temporary folder. Most tests build a store
 * on QueuePath, drive it through enqueue, hold, cancel, table resolution, grouping or ticket
 * batches, and then build a second store on the same path to check what was persisted. Items are
 * created at fixed second offsets from one UTC start, so grouping gaps and ordering are exact.
 */
using System;
using System.IO;
using System.Linq;
using SambaPOSExt;
using Xunit;

// The store's constructor reads the creation-uncertain sidecar through SyncSafety.ReadLines,
// so these tests pass once SyncSafety lands.
public class DineInQueueStoreTests : IDisposable
{
    /// <summary>
    /// Disposed in Dispose, so the queue file, its backup and its sidecar go away after each test.
    /// </summary>
    private readonly TempFolder folder = new TempFolder();
    /// <summary>
    /// A fixed base time makes every CreatedUtc deterministic; Groups also receives it as the
    /// current time.
    /// </summary>
    private readonly DateTime start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    public void Dispose() { folder.Dispose(); }

    private string QueuePath { get { return folder.File("dinein-queue.json"); } }

    /// <summary>
    /// Every item starts Pending and requests "Table 5" unless told otherwise; seconds offsets
    /// CreatedUtc from start.
    /// </summary>
    private DineInQueueItem Item(string id, string table = "Table 5", int seconds = 0)
    {
        return new DineInQueueItem { OrderId = id, RequestedTable = table, CreatedUtc = start.AddSeconds(seconds), Status = DineInQueueStatus.Pending };
    }

    /// <summary>
    /// Single throws when the id is absent or repeated, so each lookup also asserts that the order
    /// is still among the pending items exactly once.
    /// </summary>
    private static DineInQueueItem Find(DineInQueueStore store, string id) { return store.SnapshotPending().Single(item => item.OrderId == id); }

    [Fact]
    public void Enqueue_StoresItemAndSurvivesReload()
    {
        // The id is padded with spaces, yet the reloaded store finds it as "a1", which shows ids
        // are trimmed before they are stored.
        Assert.True(new DineInQueueStore(QueuePath).Enqueue(Item(" a1 ")));
        var reloaded = new DineInQueueStore(QueuePath);
        Assert.Equal("a1", Find(reloaded, "a1").OrderId);
        Assert.False(reloaded.RecoveredFromCorruption);
    }

    [Fact]
    public void Enqueue_RefusesBlankDuplicateProcessedAndFullQueue()
    {
        var store = new DineInQueueStore(QueuePath);
        Assert.False(store.Enqueue(Item(" ")));
        Assert.True(store.Enqueue(Item("a1")));
        Assert.False(store.Enqueue(Item("a1")));
        // " a1" trims to an id already queued, so it counts as a duplicate.
        Assert.False(store.Enqueue(Item(" a1")));
        Assert.True(store.Cancel("a1", null));
        // A cancelled id stays known to the store and cannot be queued again.
        Assert.False(store.Enqueue(Item("a1")));
        Assert.Empty(store.SnapshotPending());

        var full = new DineInQueueState();
        // Writing 1000 items straight to the file fills the queue, so one more enqueue is refused.
        for (int i = 0; i < 1000; i++) full.Items.Add(Item("o" + i, "T", i));
        DurableJson.Write(QueuePath, full);
        Assert.False(new DineInQueueStore(QueuePath).Enqueue(Item("extra")));
    }

    [Fact]
    public void HoldCancelProcessNow_WorkUntilATicketExists()
    {
        var store = new DineInQueueStore(QueuePath);
        store.Enqueue(Item("a1"));
        store.Enqueue(Item("a2"));
        Assert.True(store.Hold("a1", "wait"));
        Assert.Equal(DineInQueueStatus.Held, Find(store, "a1").Status);
        // ProcessNow moves a held item back to Pending and resets FailureReason to an empty
        // string.
        Assert.True(store.ProcessNow("a1"));
        Assert.Equal(DineInQueueStatus.Pending, Find(store, "a1").Status);
        Assert.Equal(string.Empty, Find(store, "a1").FailureReason);

        // Process Now and a new table, alone or with its request, leave an uncertain creation for
        // the operator to confirm.
        store.MarkCreationUncertain("a2", "unknown");
        Assert.True(store.ProcessNow("a2"));
        Assert.False(store.AssignTable("a2", "Table 9"));
        // a1 and a2 both request "Table 5", but only one item is updated: a2 is skipped while its
        // creation is uncertain.
        Assert.Equal(1, store.AssignMatchingRequestedTables("a1", "Table 9"));
        Assert.Equal(DineInQueueStatus.CreationUncertain, Find(store, "a2").Status);

        // Once ticket "17" is recorded for a1, Hold, Cancel and ProcessNow are refused and its
        // status is unchanged.
        Assert.True(store.SetCreatedTicketBatch(new[] { "a1" }, "17"));
        Assert.False(store.Hold("a1", null));
        Assert.False(store.Cancel("a1", null));
        Assert.False(store.ProcessNow("a1"));
        Assert.Equal(DineInQueueStatus.Pending, Find(store, "a1").Status);
        // Recording a different ticket for an order that already has one throws rather than
        // overwriting it.
        Assert.Throws<InvalidOperationException>(() => store.SetCreatedTicketBatch(new[] { "a1" }, "18"));
    }

    [Fact]
    public void ResolveTable_AssignsOnlyAUniqueLiveTable()
    {
        var store = new DineInQueueStore(QueuePath);
        store.Enqueue(Item("a1", "table-5"));
        store.Enqueue(Item("a2", "Table 6"));
        store.Enqueue(Item("a3", "Patio"));
        // "Table 6" matches both "TABLE6" and "Table-6", which makes it ambiguous.
        var live = new[] { "Table 5", "TABLE6", "Table-6" };

        // "table-5" is reported as an Exact match for "Table 5". The group key "table5" shows that
        // case, spaces and hyphens are ignored, and the raw input is saved as an alias.
        Assert.Equal(TableMatchKind.Exact, store.ResolveTable("a1", live).Kind);
        DineInQueueItem resolved = Find(store, "a1");
        Assert.Equal("Table 5", resolved.AssignedTable);
        Assert.Equal("table5", resolved.GroupKey);
        Assert.Equal("table-5", store.SnapshotState().Aliases.Single().Input);

        Assert.Equal(TableMatchKind.Ambiguous, store.ResolveTable("a2", live).Kind);
        Assert.Equal(DineInQueueStatus.Ambiguous, Find(store, "a2").Status);
        Assert.Equal(TableMatchKind.NotFound, store.ResolveTable("a3", live).Kind);
        Assert.Equal(DineInQueueStatus.Unmatched, Find(store, "a3").Status);
        // An unknown order id gives NotFound rather than an exception.
        Assert.Equal(TableMatchKind.NotFound, store.ResolveTable("missing", live).Kind);
    }

    [Fact]
    public void Groups_SplitByTableAndByGapFromTheLastOrder()
    {
        var store = new DineInQueueStore(QueuePath);
        store.Enqueue(Item("a", "T1", 0));
        store.Enqueue(Item("b", "T1", 200));
        store.Enqueue(Item("c", "T1", 600));
        store.Enqueue(Item("d", "T2", 10));
        store.Enqueue(Item("e", null, 20));
        store.Enqueue(Item("f", null, 21));
        store.Enqueue(Item("g", "T2", 35));
        foreach (string id in new[] { "a", "b", "c", "d", "g" }) store.ResolveTable(id, new[] { "T1", "T2" });

        // Window 300 s: a(0) and b(200) are within 300 s, while c(600) is 400 s after b and starts
        // its own group. d(10) and g(35) share T2. The unassigned e and f each get a group of
        // their own, keyed "unassigned:" plus the id. The expected order follows each group's
        // first CreatedUtc: 0, 10, 20, 21, 600.
        var groups = store.Groups(300, start);
        Assert.Equal(new[] { "a,b", "d,g", "e", "f", "c" }, groups.Select(group => string.Join(",", group.Items.Select(item => item.OrderId))));
        Assert.Equal("t1", groups[0].TableKey);
        Assert.Equal("unassigned:e", groups[2].TableKey);
        // A window below 30 s counts as 30 s.
        Assert.Single(store.Groups(1, start, new[] { "d", "g" }));
    }

    [Fact]
    public void CompleteMergedBatch_NeedsTheWholeTicketThenBlocksReenqueue()
    {
        var store = new DineInQueueStore(QueuePath);
        store.Enqueue(Item("a1"));
        store.Enqueue(Item("a2"));
        // Completion is refused before any ticket is recorded for the batch.
        Assert.False(store.CompleteMergedBatch(new[] { "a1", "a2" }, "42"));
        // The ticket " 42 " is later matched as "42", so ticket numbers are trimmed too.
        Assert.True(store.SetCreatedTicketBatch(new[] { "a1", "a2" }, " 42 "));
        // Completing only part of the batch that shares ticket 42 is refused.
        Assert.False(store.CompleteMergedBatch(new[] { "a1" }, "42"));
        Assert.False(store.ResolveExistingMergedBatch(new[] { "a1", "a2" }, "42"));
        Assert.True(store.CompleteMergedBatch(new[] { "a1", "a2" }, "42"));

        var reloaded = new DineInQueueStore(QueuePath);
        Assert.Empty(reloaded.SnapshotPending());
        // Completed orders leave the pending list and are kept in History, where they still block
        // a re-enqueue.
        Assert.Equal(new[] { DineInQueueStatus.Completed, DineInQueueStatus.Completed }, reloaded.SnapshotState().History.Select(item => item.Status).ToArray());
        Assert.False(reloaded.Enqueue(Item("a2")));
    }

    [Fact]
    public void Reload_UsesTheBackupWhenThePrimaryIsCorrupt()
    {
        var store = new DineInQueueStore(QueuePath);
        store.Enqueue(Item("a1"));
        store.Enqueue(Item("a2"));
        // Truncated JSON makes the primary file unreadable.
        File.WriteAllText(QueuePath, "{\"Items\": [");

        var recovered = new DineInQueueStore(QueuePath);
        Assert.True(recovered.RecoveredFromCorruption);
        Assert.True(recovered.IsOperational);
        // The backup lags one write behind the primary, so recovery yields only a1.
        Assert.Equal(new[] { "a1" }, recovered.SnapshotPending().Select(item => item.OrderId));

        File.WriteAllText(DineInQueueStore.BackupPath(QueuePath), "not json");
        // With both the primary and the backup unreadable, the store reports that it is not
        // operational.
        Assert.False(new DineInQueueStore(QueuePath).IsOperational);
    }

    [Fact]
    public void Reload_HoldsOrdersWhoseTicketCallWasUncertain()
    {
        var store = new DineInQueueStore(QueuePath);
        store.Enqueue(Item("a1"));
        store.Enqueue(Item("a2"));
        store.MarkProcessing("a2");
        // Ticket "9" for a1 goes to the creation-uncertain sidecar, while a2 is left in
        // Processing.
        store.RecordCreationUncertainDurably(new[] { "a1" }, "9");

        var reloaded = new DineInQueueStore(QueuePath);
        Assert.Equal(DineInQueueStatus.CreationUncertain, Find(reloaded, "a1").Status);
        // Processing without a ticket at restart may already have reached the POS.
        Assert.Equal(DineInQueueStatus.CreationUncertain, Find(reloaded, "a2").Status);

        // The operator's confirmation outlives a restart.
        Assert.True(reloaded.ConfirmNoTicketAndRetry("a1"));
        // A fresh store still sees a1 as Pending, so the confirmation was written durably.
        Assert.Equal(DineInQueueStatus.Pending, Find(new DineInQueueStore(QueuePath), "a1").Status);

        // Lines of orders that have left the queue make no room problem for a new one.
        File.WriteAllLines(QueuePath + ".creation-uncertain", Enumerable.Range(0, 1000).Select(i => "gone" + i + "|1"));
        // The sidecar now holds 1000 lines for ids that are not in the queue.
        var restarted = new DineInQueueStore(QueuePath);
        restarted.RecordCreationUncertainDurably(new[] { "a1" }, "9");
        Assert.Equal(DineInQueueStatus.CreationUncertain, Find(new DineInQueueStore(QueuePath), "a1").Status);
    }
}
