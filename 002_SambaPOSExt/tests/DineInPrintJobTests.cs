/*
 * Each test builds a JobHarness over a set of online orders and POS product names, opens the main
 * window through Open, and drives it by calling its private handlers by name. Sync hands a
 * finished download straight to the completion handler, and Age backdates the dine-in queue so the
 * next batch tick treats the window as passed. Operate clicks a button whose handler opens a modal
 * window and works that window from a timer. The boxes list gathers message box captions for the
 * test that owns this instance. Tests in the "jobs" collection are not run in parallel with one
 * another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SambaPOSExt;
using Xunit;

/// <summary>
/// Dine-in batching, printing, reprint, problem-food mapping and failed-order retry, run the way
/// the main window's buttons and timers run them against the stand-ins.
/// </summary>
[Collection("jobs")]
public class DineInPrintJobTests
{
    /// <summary>
    /// Reflection flags for the private instance fields and methods of the window and its dialogs.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Captions of the message boxes Operate closed, in the order they appeared, so a test can
    /// assert exactly which boxes were shown.
    /// </summary>
    readonly List<string> boxes = new List<string>();

    /// <summary>
    /// Reads a private field by name and throws if the field is missing or has another type.
    /// </summary>
    static T Get<T>(object owner, string field) { return (T)owner.GetType().GetField(field, Private).GetValue(owner); }

    /// <summary>Opens the window with the sync and batch timers stopped, so only the calls below do the work.</summary>
    static FormMain Open(JobHarness jobs)
    {
        var form = jobs.Open();
        // Reading Handle makes the form and then the order list create their window handles before
        // any handler runs.
        var handle = form.Handle;
        handle = jobs.Field<ListView>("listViewOrders").Handle;
        foreach (var timer in new[] { "timer1", "timerDineInBatch" }) jobs.Field<Timer>(timer).Enabled = false;
        return form;
    }

    /// <summary>A download finished by the sync worker, as timer1 starts it.</summary>
    static void Sync(JobHarness jobs)
    {
        // Calls the download directly and passes its result to the completion handler as the
        // Result of the event, so no background worker thread is involved.
        var orders = jobs.Call("DownloadCloudSnapshot", "20");
        jobs.Call("BWCloudDownload_RunWorkerCompleted", null, new RunWorkerCompletedEventArgs(orders, null, false));
    }

    /// <summary>Moves every queued dine-in order back in time, as if its batch window had passed.</summary>
    static void Age(JobHarness jobs)
    {
        // Reaches the store's private state; one hour back puts every item past a window such as
        // the 30 seconds set below.
        foreach (var item in Get<DineInQueueState>(jobs.Field<DineInQueueStore>("dineInQueue"), "state").Items) item.CreatedUtc = item.CreatedUtc.AddHours(-1);
    }

    /// <summary>
    /// One .bin file per job received by the printer; a folder not yet created counts as zero
    /// prints.
    /// </summary>
    static int Prints(JobHarness jobs) { return Directory.Exists(jobs.Printer.Folder) ? Directory.GetFiles(jobs.Printer.Folder, "*.bin").Length : 0; }

    /// <summary>
    /// Runs a button's handler; the window of type T it opens gets its operator part and is then
    /// closed. Message boxes are closed unanswered and their captions kept.
    /// </summary>
    void Operate<T>(JobHarness jobs, string handler, Action<T> operate = null) where T : Form
    {
        // Makes the operator part run only once, even if the window stays open across later ticks.
        bool done = false;
        using (var timer = new Timer { Interval = 100 })
        {
            // The handler's modal window runs its own message loop, so this 100 ms timer still
            // ticks while the Call below is blocked.
            timer.Tick += delegate
            {
                // The open forms are copied to a list first because closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    if (open.GetType().Name.Contains("MessageBox")) { boxes.Add(open.Text); open.Close(); }
                    else if (!done && open is T && open.Visible) { done = true; if (operate != null) operate((T)open); if (open.Visible && open.DialogResult == DialogResult.None) open.Close(); }
            };
            timer.Start();
            jobs.Call(handler, null, EventArgs.Empty);
        }
    }

    [Fact]
    public void DineIn_TableOrdersWaitForTheWindowThenBecomeOneTicket_AnUnknownTableIsAssignedInPendingTables()
    {
        // "Table 1" and "table-1" share the key table1 and go to one ticket, while "Patio 9"
        // matches no table.
        var orders = new JArray(JobHarness.Order("d1", "dine_in", "Ann", "Table 1", "Salad"), JobHarness.TwoEach(JobHarness.Order("d2", "dine_in", "Ann", "table-1", "Soda", "Truffle Fries")),
            JobHarness.Order("d3", "dine_in", "Bo", "Patio 9", "Soda"));
        orders[1]["bill"]["tip"] = "1.50";
        using (var jobs = new JobHarness(orders, "Salad", "Soda"))
        {
            // Under CommaCulture the tip text "1.50" must still arrive as 1.5, as asserted below.
            JobHarness.CommaCulture();
            JobHarness.Settings(new Dictionary<string, string> { { "Dine-in Batch Window Seconds", "30" } });
            Open(jobs);
            Sync(jobs);
            // This tick comes before Age, so the 30-second window is still open and no ticket may
            // exist yet.
            jobs.Call("timerDineInBatch_Tick", null, EventArgs.Empty);
            Assert.Empty(jobs.Tickets());
            Age(jobs);
            jobs.Call("timerDineInBatch_Tick", null, EventArgs.Empty);
            var ticket = jobs.Tickets().Single();
            Assert.Equal("Table 1", (string)ticket["entities"][0]["name"]);
            Assert.Equal(new[] { "Salad", "Soda", "Truffle Fries" }, ticket["orders"].Select(order => (string)order["name"]).OrderBy(name => name));
            Assert.Equal(new[] { 5m, 5m }, new[] { jobs.Price("Soda"), jobs.Price("Truffle Fries") });
            Assert.Equal(1.5m, (decimal)ticket["calculations"].Single(calculation => (string)calculation["name"] == "Tip")["amount"]);
            // The one order left pending is d3, whose table could not be matched.
            Assert.Equal(DineInQueueStatus.NeedsAttention, jobs.Field<DineInQueueStore>("dineInQueue").SnapshotPending().Single().Status);

            // Assigns d3 to "table 2"; after the next aged tick its ticket is on the live table
            // spelled "Table 2".
            Operate<PendingTablesForm>(jobs, "pendingTablesButton_Click", form => Get<Action<string, string>>(form, "assignTable")("d3", "table 2"));
            Age(jobs);
            jobs.Call("timerDineInBatch_Tick", null, EventArgs.Empty);
            Assert.Equal("Table 2", (string)jobs.Tickets().Last()["entities"][0]["name"]);
            Assert.Empty(jobs.Field<DineInQueueStore>("dineInQueue").SnapshotPending());
        }
    }

    [Fact]
    public void Printing_PickupCopiesAndDineInSlipsReachTheNetworkPrinter_ABlankAddressGoesToFailedPrintsAndIsReprinted()
    {
        // One pickup order and one dine-in order, so both the pickup copies and the dine-in slips
        // go through the printer.
        var orders = new JArray(JobHarness.Order("p1", "pickup", "Cy", "", "Salad"), JobHarness.Order("d1", "dine_in", "Di", "Table 1", "Salad"));
        using (var jobs = new JobHarness(orders, "Salad"))
        {
            // No portions.json beside the program: pickup orders still sync.
            File.Delete(JobHarness.StatePath("portions.json"));
            string port = jobs.Printer.Port.ToString();
            JobHarness.Settings(new Dictionary<string, string>
            {
                { "Auto Print", "True" }, { "Copy Print", "2" }, { "Pickup Delivery Print Mode 1", "Network" }, { "Pickup Delivery Network IP 1", "127.0.0.1" }, { "Pickup Delivery Network Port 1", port },
                { "Auto Print 2", "True" }, { "Pickup Delivery Print Mode 2", "Network" }, { "Pickup Delivery Network IP 2", "" }, { "Pickup Delivery Network Port 2", port },
                { "Table Auto Print 1", "True" }, { "Table Copy Print 1", "2" }, { "Dine-in Print Mode 1", "Network" }, { "Dine-in Network IP 1", "127.0.0.1" }, { "Dine-in Network Port 1", port }
            });
            Open(jobs);
            Sync(jobs);
            Age(jobs);
            jobs.Call("timerDineInBatch_Tick", null, EventArgs.Empty);
            Assert.Equal(2, jobs.Tickets().Count);
            var review = jobs.Field<PrintReviewStore>("pickupPrintReview");
            // Four prints: two pickup copies to the first destination and two dine-in slips. The
            // second pickup destination, with a blank address, leaves a failure with one copy
            // remaining.
            JobHarness.Pump(() => Prints(jobs) == 4 && review.Failures.Any(record => record.Remaining == 1) && jobs.Field<PrintDispatchQueue>("printDispatchQueue").OutstandingCount == 0);
            // A failed automatic print raises the failure popup.
            JobHarness.Pump(() => jobs.Field<Form>("printFailurePopup") != null);

            // Gives the second destination an address before the failure is moved to it and
            // reprinted.
            JobHarness.Settings(new Dictionary<string, string> { { "Pickup Delivery Network IP 2", "127.0.0.1" } });
            jobs.Call("OpenFailedPrints");
            var window = jobs.Field<Form>("failedPrintsForm");
            var failed = review.Failures.Single(record => record.Remaining == 1);
            Get<Action<PrintFailureRecord>>(window, "changeDestination")(failed);
            // The failure is looked up again by Id so the reprint uses the record as it stands
            // after the destination change.
            Get<Action<PrintFailureRecord>>(window, "reprint")(review.Failures.Single(record => record.Id == failed.Id));
            JobHarness.Pump(() => Prints(jobs) == 5);
            // The reprinted ticket no longer waits for review.
            JobHarness.Pump(() => review.PendingTicketIds.Length == 0);
            window.Close();
        }
    }

    [Fact]
    public void Reprint_TodaysPickupOrderPrintsTheChosenCopies_ADineInOrderWithNoTicketIsRefused_AFailedReprintRaisesNoPopup()
    {
        var orders = new JArray(JobHarness.Order("1001", "pickup", "Ed", "", "Salad"), JobHarness.Order("d1", "dine_in", "Flo", "Patio 9", "Salad"));
        using (var jobs = new JobHarness(orders, "Salad"))
        {
            JobHarness.Settings(new Dictionary<string, string> { { "Auto Print", "True" }, { "Copy Print", "1" }, { "Pickup Delivery Print Mode 1", "Network" }, { "Pickup Delivery Network IP 1", "127.0.0.1" }, { "Pickup Delivery Network Port 1", jobs.Printer.Port.ToString() } });
            Open(jobs);
            Sync(jobs);
            JobHarness.Pump(() => Prints(jobs) == 1);
            // Selects the row whose order _id is pick, asks for three copies and accepts through
            // the private Accept method.
            Action<string> reprint = pick => Operate<ReprintForm>(jobs, "reprintButton_Click", form =>
            {
                Get<ListView>(form, "list").Items.Cast<ListViewItem>().Single(row => ((OrderClass)row.Tag)._id == pick).Selected = true;
                Get<NumericUpDown>(form, "copies").Value = 3;
                form.GetType().GetMethod("Accept", Private).Invoke(form, null);
            });
            reprint("1001");
            reprint("d1");
            // Four prints: one automatic copy of 1001 and three reprinted copies. d1 at an unknown
            // table has no ticket, so it adds none.
            JobHarness.Pump(() => Prints(jobs) == 4);

            // A failed manual reprint is flagged for a check, but only a new failed automatic or
            // failed-list print opens the popup.
            JobHarness.Settings(new Dictionary<string, string> { { "Pickup Delivery Network IP 1", "" } });
            // With the address blanked, this reprint fails; it is logged for a check, but no popup
            // and no further message box appear.
            reprint("1001");
            JobHarness.Pump(() => jobs.Field<TextBox>("textBoxLog").Text.Contains("Print needs check"));
            Assert.Null(jobs.Field<Form>("printFailurePopup"));
            Assert.Equal(new[] { "Dine-in reprint unavailable" }, boxes);
        }
    }

    [Fact]
    public void MapProblemFood_HeldDishIsMappedToTheChosenProductAndRetried_SavedMappingsRemovesIt()
    {
        // "Iced Tea" and "Iced  Tea" both normalise to "iced tea", and neither is spelled like the
        // dish, so the match is ambiguous and p1 is held.
        using (var jobs = new JobHarness(new JArray(JobHarness.Order("p1", "pickup", "Gil", "", "iced tea")), "Iced Tea", "Iced  Tea"))
        {
            // Points the static mappings path at the test state folder, so saving does not write
            // beside the test program.
            SyncSafety.ProductMappingsPath = JobHarness.StatePath("product-mappings.json");
            Open(jobs);
            Sync(jobs);
            Assert.Equal("menu-match-ambiguous", SyncSafety.NeedsAttentionCategory(JobHarness.StatePath("needs-attention.txt"), "p1"));
            // With no row selected, the handler only shows the "Select problem order" box.
            Operate<Form>(jobs, "mapProblemFoodButton_Click");
            Assert.Equal(new[] { "Select problem order" }, boxes);

            jobs.Field<ListView>("listViewOrders").Items[0].Selected = true;
            Operate<OnlineProductMappingForm>(jobs, "mapProblemFoodButton_Click", mapping =>
            {
                // Picks the two-space spelling, so the ticket must carry that product rather than
                // the other one written alike.
                Get<List<KeyValuePair<string, ComboBox>>>(mapping, "rows")[0].Value.Text = "Iced  Tea";
                mapping.GetType().GetMethod("Save", Private).Invoke(mapping, null);
            });
            // The product the operator chose, not the other one written alike.
            Assert.Equal("Iced  Tea", (string)jobs.Tickets().Single()["orders"][0]["name"]);
            // The mapping is saved under the dish name as written in the order.
            Assert.Equal("Iced  Tea", SyncSafety.ProductMappingsForDiagnostics()["iced tea"]);

            // Removing returns true only when a mapping was actually dropped.
            Operate<SavedProductMappingsForm>(jobs, "savedMappingsButton_Click", saved => Assert.True(Get<Func<string, bool>>(saved, "removeMapping")("iced tea")));
            Assert.Empty(SyncSafety.ProductMappingsForDiagnostics());
        }
    }

    [Fact]
    public void RetryFailedOrders_ClosedWorkPeriodHoldsStayUntilItOpens_ThenTheTwoMinuteRetrySendsThemUnderTheirOwnCustomer()
    {
        var orders = new JArray(JobHarness.Order("p1", "pickup", "Hal", "", "Salad"), JobHarness.Order("d1", "dine_in", "Ida", "Table 1", "Salad"));
        using (var jobs = new JobHarness(orders, "Salad"))
        {
            // Every ticket is refused while this is set, so both orders go to Needs Attention
            // under "work-period-closed".
            jobs.Pos.WorkPeriodClosed = true;
            Open(jobs);
            Sync(jobs);
            Age(jobs);
            jobs.Call("timerDineInBatch_Tick", null, EventArgs.Empty);
            // The manual retry while the period is still closed keeps the holds and creates no
            // ticket.
            jobs.Call("retryFailedOrdersButton_Click", null, EventArgs.Empty);
            Assert.Empty(jobs.Tickets());
            Assert.Equal("work-period-closed", SyncSafety.NeedsAttentionCategory(JobHarness.StatePath("needs-attention.txt"), "p1"));

            jobs.Pos.WorkPeriodClosed = false;
            // The detail boxes show another order; the retried ticket still goes to its own customer.
            jobs.Field<TextBox>("textBoxCustomer").Text = "Someone Else";
            // Calls Timer.OnTick by reflection to raise the retry timer's Tick once, without
            // waiting for its interval.
            typeof(Timer).GetMethod("OnTick", Private).Invoke(jobs.Field<Timer>("timerClosedPeriodRetry"), new object[] { EventArgs.Empty });
            var tickets = jobs.Tickets();
            Assert.Equal(new[] { "Hal", "Table 1" }, tickets.Select(ticket => (string)ticket["entities"][0]["name"]).OrderBy(name => name));
            Assert.Empty(jobs.Field<DineInQueueStore>("dineInQueue").SnapshotPending());
        }
    }
}
