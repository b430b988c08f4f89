using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Hosts;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SambaPOSExt;
using Xunit;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

/// <summary>
/// Runs the main window's jobs the way the program joins them: the machine settings point a
/// licensed FormMain at the POS, ordering website and printer stand-ins, all on 127.0.0.1.
/// Tests that use it share one collection, since the program keeps its state in fixed files
/// beside it and in the machine settings.
/// </summary>
internal sealed class JobHarness : IDisposable
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnRegistry()
    {
        // Mono keeps HKLM in files; the tests get their own so they never touch the machine's.
        if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "sambaposext-tests-" + Guid.NewGuid().ToString("N")));
    }

    static readonly string[] StateFiles = { "processed.json", "pending.json", "needs-attention.txt", "ticket-inflight.txt", "known-ticket-holds.txt", "running-lock.txt", "locked.json",
        "dinein-queue.json", "daily-orders.json", "pickup-print-review.json", "product-mappings.json", "cloud.txt", "SAFE-TEST-MODE.txt" };

    internal readonly PosStandIn Pos;
    internal readonly OrdersStandIn Orders;
    internal readonly PrinterStandIn Printer;
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "sambaposext-job-" + Guid.NewGuid().ToString("N"));
    /// <summary>A test may run the window in another culture; Dispose puts this one back.</summary>
    readonly System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
    internal FormMain Form;

    internal JobHarness(JArray orders, params string[] products)
    {
        Directory.CreateDirectory(Folder);
        ClearState();
        var pos = new PosOptions { User = "admin", Password = "secret" };
        pos.Tables.AddRange(new[] { "Table 1", "Table 2" });
        foreach (var product in products) pos.Products[product] = 5m;
        Pos = new PosStandIn(pos);
        Pos.Start();
        File.WriteAllText(Path.Combine(Folder, "orders.json"), orders.ToString());
        Orders = new OrdersStandIn(new OrdersOptions { ApiKey = "key-1", RestaurantId = "shop-1", OrdersFile = Path.Combine(Folder, "orders.json") });
        Orders.Start();
        Printer = new PrinterStandIn(new PrinterOptions { Folder = Path.Combine(Folder, "prints") });
        Printer.Start();
        Settings(new Dictionary<string, string>
        {
            { "Server", "http://127.0.0.1" }, { "Port", Pos.Port.ToString() }, { "App Name", "tests" }, { "Username", "admin" }, { "Password", "secret" },
            { "Orders URL", Orders.OrdersUrl }, { "Restaurant API", "key-1" }, { "Restaurant ID", "shop-1" }, { "Terminal", "Server" },
            { "Auto Print", "False" }, { "Auto Print 2", "False" }, { "Table Auto Print 1", "False" }, { "Table Auto Print 2", "False" }
        });
    }

    /// <summary>The program keeps its state beside itself: under the test host, in the host's folder.</summary>
    static void ClearState()
    {
        foreach (var name in StateFiles.SelectMany(file => new[] { file, file + ".backup" }).Concat(Directory.GetFiles(Application.StartupPath, "print-report-*.txt").Select(Path.GetFileName)))
            File.Delete(Path.Combine(Application.StartupPath, name));
    }

    internal static void Settings(IDictionary<string, string> values)
    {
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\CloudSync\1.0"))
            foreach (var pair in values) key.SetValue(pair.Key, pair.Value);
    }

    /// <summary>Builds the licensed main window, as a test begins behind the activation check, and loads it.</summary>
    internal FormMain Open()
    {
        Form = new FormMain(true);
        Form.CreateControl();
        Call("Form1_Load", Form, EventArgs.Empty);
        return Form;
    }

    internal object Call(string method, params object[] args)
    {
        var found = typeof(FormMain).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(candidate => candidate.Name == method && candidate.GetParameters().Length == args.Length);
        try { return found.Invoke(Form, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    internal T Field<T>(string name)
    {
        return (T)typeof(FormMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
    }

    /// <summary>Lets the window's queue callbacks run until done holds, for up to 40 seconds.</summary>
    internal static void Pump(Func<bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(40); !done() && DateTime.UtcNow < until;) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        Assert.True(done());
    }

    /// <summary>The tickets the POS stand-in holds.</summary>
    internal JArray Tickets() { return (JArray)Pos.Snapshot()["tickets"]; }

    /// <summary>The price of the product's Normal portion in the POS stand-in.</summary>
    internal decimal Price(string product) { return (decimal)Pos.Snapshot()["products"].Single(item => (string)item["name"] == product)["portions"][0]["price"]; }

    /// <summary>Makes every dish of the order a line of two for 10.00: 5 each.</summary>
    internal static JObject TwoEach(JObject order) { foreach (var dish in order["dishes"]) { dish["qty"] = "2"; dish["price"] = "10.00"; } return order; }

    /// <summary>Runs the window as on a machine whose culture writes decimals with a comma.</summary>
    internal static void CommaCulture() { System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); }

    internal static string StatePath(string file) { return Path.Combine(Application.StartupPath, file); }

    internal static JObject Order(string id, string service, string customer, string table, params string[] dishes)
    {
        return new JObject
        {
            ["_id"] = id, ["created"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["notes"] = "",
            ["customer"] = new JObject { ["name"] = customer, ["phone"] = "0800000000", ["email"] = "", ["city"] = "Town" },
            ["bill"] = new JObject { ["discount"] = "0", ["tip"] = "0", ["fees"] = new JArray() },
            ["config"] = new JObject { ["service"] = service, ["table"] = table, ["destination"] = "", ["date"] = "", ["time"] = "" },
            ["payment"] = new JObject { ["status"] = "success", ["method"] = "cash" },
            ["ready_in"] = new JObject { ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() },
            ["dishes"] = new JArray(dishes.Select(dish => new JObject { ["name"] = dish, ["price"] = "5", ["qty"] = "1", ["notes"] = "", ["option_sets"] = new JArray() }))
        };
    }

    public void Dispose()
    {
        if (Form != null) { Form.Licensed = false; try { Form.Dispose(); } catch (Exception) { } }
        Printer.Dispose(); Orders.Dispose(); Pos.Dispose();
        System.Globalization.CultureInfo.CurrentCulture = culture;
        ClearState();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

[CollectionDefinition("jobs", DisableParallelization = true)]
public class JobsCollection { }
