/*
 * Covers the file helpers behind the stored state. DurableJson writes and reads typed state and
 * keeps a backup copy. DailyOrderArchive holds one day's orders by id. DailyPrintReport writes
 * per-day print lines and removes old report and error files. Each test works in its own
 * TempFolder. DineInQueueStore.BackupPath gives the backup name that DurableJson uses beside the
 * main file, which the listings show as a .backup suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SambaPOSExt;
using Xunit;

public class StorageTests : IDisposable
{
    private readonly TempFolder folder = new TempFolder();

    public void Dispose() { folder.Dispose(); }

    [Fact]
    public void DurableJson_KeepsThePreviousGoodFileAsBackup()
    {
        string path = folder.File("state.json");
        DurableJson.Write(path, new PrintReviewState { TicketIds = { "1" } });
        DurableJson.Write(path, new PrintReviewState { TicketIds = { "2" } });
        PrintReviewState backup;
        // The second Write moves the first good file to the backup, so the backup holds ticket 1.
        Assert.True(DurableJson.TryRead(DineInQueueStore.BackupPath(path), out backup));
        Assert.Equal("1", backup.TicketIds.Single());

        // A corrupt main file is replaced without becoming the backup.
        File.WriteAllText(path, "{\"TicketIds\":");
        // Writing over an unparseable main file leaves the backup at ticket 1 rather than copying
        // the broken text into it.
        DurableJson.Write(path, new PrintReviewState { TicketIds = { "3" } });
        Assert.True(DurableJson.TryRead(DineInQueueStore.BackupPath(path), out backup));
        Assert.Equal("1", backup.TicketIds.Single());
        // Only the main file and its backup remain after the writes.
        Assert.Equal(new[] { "state.json", "state.json.backup" }, Directory.GetFiles(folder.Path).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void DurableJson_TryReadRefusesMissingEmptyAndNullFiles()
    {
        PrintReviewState state;
        // Missing, empty and literal-null files all make TryRead return false instead of giving a
        // default object.
        Assert.False(DurableJson.TryRead(folder.File("missing.json"), out state));
        File.WriteAllText(folder.File("empty.json"), "");
        Assert.False(DurableJson.TryRead(folder.File("empty.json"), out state));
        File.WriteAllText(folder.File("null.json"), "null");
        Assert.False(DurableJson.TryRead(folder.File("null.json"), out state));
    }

    [Fact]
    public void DurableJson_KeepsPayloadTextAndUtcTimes()
    {
        string path = folder.File("queue.json");
        var state = new DineInQueueState();
        DateTime created = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        state.Items.Add(new DineInQueueItem { OrderId = "a", CreatedUtc = created, OrderPayload = new JObject { ["note"] = "2024-05-01T12:00:00.000Z" } });
        DurableJson.Write(path, state);
        DineInQueueState read;
        Assert.True(DurableJson.TryRead(path, out read));
        // CreatedUtc comes back equal and still of DateTimeKind.Utc.
        Assert.Equal(created, read.Items[0].CreatedUtc);
        Assert.Equal(DateTimeKind.Utc, read.Items[0].CreatedUtc.Kind);
        // A payload string that looks like a timestamp must come back as the same text, not parsed
        // into a date and reformatted.
        Assert.Equal("2024-05-01T12:00:00.000Z", (string)read.Items[0].OrderPayload["note"]);
    }

    private static OrderClass Order(string id, string notes = null) { return new OrderClass { _id = id, notes = notes }; }

    [Fact]
    public void DailyOrderArchive_ListsTodaysOrdersOnceEach()
    {
        var archive = new DailyOrderArchive(folder.File("daily-orders.json"));
        // day1 is 23:00, so adding two hours puts day2 on the next calendar day.
        DateTime day1 = new DateTime(2024, 5, 1, 23, 0, 0), day2 = day1.AddHours(2);
        string failure;
        // A null list is accepted and archives nothing.
        Assert.True(archive.Archive(null, day1, out failure));
        // Blank ids and null entries are skipped, leaving only a.
        Assert.True(archive.Archive(new List<OrderClass> { Order("a"), Order(" "), null }, day1, out failure));
        Assert.Equal(new[] { "a" }, archive.Today(day1).Select(order => order._id));

        Assert.True(archive.Archive(new List<OrderClass> { Order("b"), Order("c") }, day2, out failure));
        // Archiving b again replaces its entry and moves it after c, so Today lists c then b, with
        // the changed notes.
        Assert.True(archive.Archive(new List<OrderClass> { Order("b", "changed") }, day2, out failure));
        Assert.Equal(new[] { "c", "b" }, archive.Today(day2).Select(order => order._id));
        Assert.Equal("changed", archive.Today(day2)[1].notes);
        // After archiving on day2, nothing is returned for day1.
        Assert.Empty(archive.Today(day1));
    }

    [Fact]
    public void DailyOrderArchive_ReportsAFailedWriteAndTodayNeverThrows()
    {
        // The parent folder does not exist, so Archive returns false with a message instead of
        // throwing.
        var archive = new DailyOrderArchive(Path.Combine(folder.Path, "missing", "daily-orders.json"));
        string failure;
        Assert.False(archive.Archive(new List<OrderClass> { Order("a") }, DateTime.Now, out failure));
        Assert.NotEmpty(failure);
        File.WriteAllText(folder.File("bad.json"), "[1,");
        // A truncated JSON file reads as an empty list rather than an exception.
        Assert.Empty(new DailyOrderArchive(folder.File("bad.json")).Today(DateTime.Now));
    }

    [Fact]
    public void DailyPrintReport_RecordsTodayAndMaintainDropsOtherDays()
    {
        DateTime now = new DateTime(2024, 5, 2, 9, 30, 0);
        // The clock is a delegate over the local variable now, so advancing now later changes what
        // the same report object reads.
        var report = new DailyPrintReport(folder.Path, () => now);
        report.Write("r1", "Pickup", "42", new[] { "o1", "o2" }, "Direct IP", "Kitchen", "copy 1\r\nsent");
        string text = report.Read();
        // Fields are joined with a spaced bar, and the ticket and orders get prefixes, with the
        // order ids joined by commas. The CR LF in the detail becomes two spaces, keeping the
        // entry on one line.
        Assert.Contains("09:30:00 | r1 | Pickup | ticket 42 | orders o1,o2 | Direct IP | Kitchen | copy 1  sent", text);
        Assert.Single(text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));

        File.WriteAllText(folder.File("print-report-2024-05-01.txt"), "old");
        File.WriteAllText(folder.File("other.txt"), "kept");
        // Maintain deletes the report for another date but keeps files that are not named like a
        // report.
        report.Maintain();
        Assert.Equal(new[] { "other.txt", "print-report-2024-05-02.txt" }, Directory.GetFiles(folder.Path).Select(Path.GetFileName).OrderBy(name => name));
        now = now.AddDays(1);
        // A day later, Read no longer shows the earlier day's entry.
        Assert.DoesNotContain("r1", report.Read());
    }

    [Fact]
    public void ErrorFiles_ExpireByDayAndBoundedLogKeepsItsNewestLines()
    {
        string old = folder.File("sync-errors.log"), log = folder.File("runtime-errors.log");
        File.WriteAllText(old, "x");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-1));
        // A file last written a day earlier is deleted, and a missing file is ignored without
        // error.
        DailyPrintReport.DeleteOldError(old, DateTime.Now);
        DailyPrintReport.DeleteOldError(folder.File("absent.log"), DateTime.Now);
        Assert.False(File.Exists(old));

        var text = new StringBuilder();
        // Each line is 53 bytes (5 + 6 + 1 + 40 + 1), so 30000 lines make 1,590,000 bytes, well
        // above the 512 KB bound checked below.
        for (int i = 0; i < 30000; i++) text.Append("line ").Append(i.ToString("D6")).Append(" ").Append('x', 40).Append('\n');
        File.WriteAllText(log, text.ToString());
        DailyPrintReport.MaintainBoundedLog(log, DateTime.Now);
        string kept = File.ReadAllText(log);
        // The trimmed log fits the bound and still begins at a line start and ends with the last
        // line, so whole lines are kept from the end.
        Assert.InRange(kept.Length, 1, 512 * 1024);
        Assert.StartsWith("line ", kept);
        Assert.EndsWith("line 029999 " + new string('x', 40) + "\n", kept);
        // Checked a day later, the whole log is deleted.
        DailyPrintReport.MaintainBoundedLog(log, DateTime.Now.AddDays(1));
        Assert.False(File.Exists(log));
    }
}
