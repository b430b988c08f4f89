using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The order jobs of the main window: download, select, process, auto sync and product sync,
/// each through the handlers its menu item and buttons call.
/// </summary>
[Collection("jobs")]
public class OrderJobTests
{
    static JArray Orders(params JObject[] orders) { return new JArray(orders.Cast<object>().ToArray()); }

    /// <summary>
    /// The order gets no table, and created is overridden with a fixed value so the orders are
    /// distinguishable by creation time.
    /// </summary>
    static JObject Order(string id, long created, string service, string customer, params string[] dishes)
    {
        var order = JobHarness.Order(id, service, customer, "", dishes);
        order["created"] = created;
        return order;
    }

    /// <summary>Opens the window with the order list's handle made, as on screen: only then does
    /// the list keep a selection and raise SelectedIndexChanged.</summary>
    static void Open(JobHarness jobs)
    {
        jobs.Open();
        // Reading Handle creates the list's native window; a zero handle would make the selection
        // steps meaningless, so the test stops here.
        if (jobs.Field<ListView>("listViewOrders").Handle == IntPtr.Zero) throw new InvalidOperationException();
    }

    /// <summary>Downloads the orders into the list as the download completion does, without processing them.</summary>
    static void LoadList(JobHarness jobs) { jobs.Call("ApplyCloudOrders", jobs.Call("DownloadCloudSnapshot", "20")); }

    static void Select(JobHarness jobs, params string[] ids)
    {
        // Rows whose id is not listed are deselected, so the selection is exactly ids.
        foreach (ListViewItem row in jobs.Field<ListView>("listViewOrders").Items) row.Selected = ids.Contains(row.Text);
        // The handler is called directly so the details are refreshed from the rows just selected.
        jobs.Call("listView1_SelectedIndexChanged", null, EventArgs.Empty);
    }

    /// <summary>
    /// A missing file means nothing has been processed yet; otherwise there is one order id per
    /// line.
    /// </summary>
    static string[] Processed() { var path = JobHarness.StatePath("processed.json"); return File.Exists(path) ? File.ReadAllLines(path) : new string[0]; }

    static string Log(JobHarness jobs) { return jobs.Field<TextBox>("textBoxLog").Text; }

    [Fact]
    public void DownloadOrdersMenu_SyncsTheOrders_OnlyWhenLicensed()
    {
        using (var jobs = new JobHarness(Orders(Order("web-1", 1000, "pickup", "Ann Lee", "Lemonade")), "Lemonade"))
        {
            Open(jobs);
            // Unlicensed, the menu click must not start the download worker or fill the list.
            jobs.Form.Licensed = false;
            jobs.Call("downloadOrdersToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.False(jobs.Field<BackgroundWorker>("BWCloudDownload").IsBusy);
            Assert.Empty(jobs.Field<ListView>("listViewOrders").Items);

            jobs.Form.Licensed = true;
            jobs.Call("downloadOrdersToolStripMenuItem_Click", null, EventArgs.Empty);
            // Pump keeps the message loop running until the completion line appears in the log,
            // for up to 40 seconds.
            JobHarness.Pump(() => Log(jobs).Contains("Order sync done."));

            Assert.Equal("web-1", jobs.Field<ListView>("listViewOrders").Items.Cast<ListViewItem>().Single().Text);
            // The menu download also processes the order: web-1 is recorded as processed and the
            // POS holds its ticket.
            Assert.Equal(new[] { "web-1" }, Processed());
            Assert.Equal("Ann Lee", (string)jobs.Tickets().Single()["entities"][0]["name"]);
        }
    }

    [Fact]
    public void SelectingAnOrder_ShowsItsDetailsAndDishes()
    {
        var noCustomer = Order("web-2", 1000, "delivery", "", "Tiramisu");
        // Nulling customer and bill checks that the detail view copes with missing sections.
        noCustomer["customer"] = null;
        noCustomer["bill"] = null;
        using (var jobs = new JobHarness(Orders(Order("web-1", 2000, "pickup", "Ann Lee", "Lemonade", "Tiramisu"), noCustomer)))
        {
            Open(jobs);
            LoadList(jobs);
            var dishes = jobs.Field<ListView>("listViewDish");

            Select(jobs, "web-1");
            Assert.Equal("Ann Lee", jobs.Field<TextBox>("textBoxCustomer").Text);
            Assert.Equal("pickup", jobs.Field<TextBox>("textBoxOrderType").Text);
            Assert.Equal(new[] { "Lemonade", "Tiramisu" }, dishes.Items.Cast<ListViewItem>().Select(row => row.Text));
            // The third column shows the dish price with two decimals.
            Assert.Equal("5.00", dishes.Items[0].SubItems[2].Text);

            // An order without its customer or bill still shows the rest.
            Select(jobs, "web-2");
            Assert.Equal("delivery", jobs.Field<TextBox>("textBoxOrderType").Text);
            Assert.Equal("Tiramisu", dishes.Items.Cast<ListViewItem>().Single().Text);
        }
    }

    [Fact]
    public void ProcessThisOrder_AndProcessSelected_MakeTicketsOnce()
    {
        using (var jobs = new JobHarness(Orders(JobHarness.TwoEach(Order("web-1", 3000, "pickup", "Ann Lee", "Lemonade", "Panna Cotta")),
            Order("web-2", 2000, "delivery", "Bob Chen", "Lemonade"), Order("web-3", 1000, "pickup", "Cy Dunn", "Lemonade")), "Lemonade"))
        {
            Open(jobs);
            LoadList(jobs);
            // The culture switches after loading, so processing runs under de-DE; the prices below
            // still come out as 5.
            JobHarness.CommaCulture();

            Select(jobs, "web-1");
            jobs.Call("button1_Click", null, EventArgs.Empty);
            var ticket = jobs.Tickets().Single();
            Assert.Equal("Ann Lee", (string)ticket["entities"][0]["name"]);
            Assert.Equal(new[] { "Lemonade", "Panna Cotta" }, ticket["orders"].Select(order => (string)order["name"]));
            Assert.Equal(new[] { 5m, 5m }, ticket["orders"].Select(order => (decimal)order["price"]));
            var pos = jobs.Pos.Snapshot();
            Assert.Contains(pos["entities"], entity => (string)entity["type"] == "Customers" && (string)entity["name"] == "Ann Lee");
            // Products, new or updated, take the price of one dish, not the line's.
            Assert.Equal(new[] { 5m, 5m }, new[] { jobs.Price("Lemonade"), jobs.Price("Panna Cotta") });

            // A second run of the same order is refused as already synced.
            jobs.Call("button1_Click", null, EventArgs.Empty);
            Assert.Single(jobs.Tickets());
            Assert.Contains("is already synced", Log(jobs));

            Select(jobs, "web-1", "web-2", "web-3");
            // web-1 is selected again but is not ticketed a second time: the tickets stay one per
            // customer.
            jobs.Call("button2_Click", null, EventArgs.Empty);
            Assert.Equal(new[] { "Ann Lee", "Bob Chen", "Cy Dunn" }, jobs.Tickets().Select(t => (string)t["entities"][0]["name"]));
            Assert.Equal(new[] { "web-1", "web-2", "web-3" }, Processed().OrderBy(id => id));
        }
    }

    [Fact]
    public void AutoSyncToggle_TurnsTheSyncTimerOffAndOn()
    {
        using (var jobs = new JobHarness(new JArray()))
        {
            jobs.Open();
            // The field "button1" is the auto-sync toggle, while the handler "button1_Click" is
            // the one that processes a single order.
            var timer = jobs.Field<System.Windows.Forms.Timer>("timer1");
            var toggle = jobs.Field<Button>("button1");
            Assert.True(timer.Enabled);

            jobs.Call("button1_Click_1", null, EventArgs.Empty);
            Assert.False(timer.Enabled);
            Assert.Equal("Enable Auto Sync", toggle.Text);
            // The toggle's state is written to the "Sync Active" setting as the text "False" or
            // "True".
            Assert.Equal("False", jobs.Call("LoadRegitry", "CloudSync", "1.0", "Sync Active"));

            jobs.Call("button1_Click_1", null, EventArgs.Empty);
            Assert.True(timer.Enabled);
            Assert.Equal("Disable AutoSync", toggle.Text);
            Assert.Equal("True", jobs.Call("LoadRegitry", "CloudSync", "1.0", "Sync Active"));
        }
    }

    [Fact]
    public void SyncProducts_CreatesTheMissingDishesInTheMenuGroup()
    {
        using (var jobs = new JobHarness(Orders(JobHarness.TwoEach(Order("web-1", 1000, "pickup", "Ann Lee", "Lemonade", "Tiramisu"))), "Lemonade"))
        {
            jobs.Open();
            // Dishes that are missing from the POS are created in the menu group typed into this
            // box.
            jobs.Field<TextBox>("textBoxMenuName").Text = "Desserts";
            jobs.Call("buttonSyncProduct_Click", null, EventArgs.Empty);
            var products = jobs.Pos.Snapshot()["products"];
            Assert.Equal(new[] { "Lemonade", "Tiramisu" }, products.Select(product => (string)product["name"]));
            Assert.Equal("Desserts", (string)products[1]["groupCode"]);
            // Tiramisu comes from a TwoEach line of 2 for 10.00, so the new product is priced at
            // 5.
            Assert.Equal(5m, jobs.Price("Tiramisu"));
        }
    }

    [Fact]
    public void SyncProducts_WithTheWebsiteDown_IsDeferred()
    {
        // GetCloudProducts answers null when the website is unreachable; the click used to throw.
        using (var jobs = new JobHarness(Orders(Order("web-1", 1000, "pickup", "Ann Lee", "Tiramisu")), "Lemonade"))
        {
            jobs.Open();
            jobs.Orders.Stop();
            jobs.Call("buttonSyncProduct_Click", null, EventArgs.Empty);
            Assert.Contains("website orders are unavailable", Log(jobs));
            // Only the Lemonade product seeded by the harness remains, so nothing was created.
            Assert.Single(jobs.Pos.Snapshot()["products"]);
        }
    }
}
