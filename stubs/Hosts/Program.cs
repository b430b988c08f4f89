// Starts one of the stand-ins (PosStandIn.cs, OrdersStandIn.cs, PrinterStandIn.cs) on 127.0.0.1
// and runs until the process is ended (Ctrl+C, kill). Port 0 picks a free port; the chosen address
// is printed on the first line.
using System;
using System.Globalization;
using System.Threading;

namespace Hosts
{
    public static class Program
    {
        private const string Usage =
            "usage: Hosts.exe pos     [--port N] [--user NAME] [--password TEXT] [--seed FILE] [--table NAME]... [--product NAME=PRICE]... [--work-period-closed]\n" +
            "       Hosts.exe orders  [--port N] --key API_KEY --restaurant ID --file ORDERS.json [--fresh]\n" +
            "       Hosts.exe printer [--port N] --folder DIR [--refuse]";

        public static int Main(string[] args)
        {
            try
            {
                string address;
                string mode = args.Length > 0 ? args[0] : "";
                Func<int, string> value = i => i + 1 < args.Length ? args[i + 1] : throw new ArgumentException(args[i] + " needs a value.");
                if (mode == "pos")
                {
                    var o = new PosOptions();
                    for (int i = 1; i < args.Length; i++)
                        switch (args[i])
                        {
                            case "--port": o.Port = int.Parse(value(i++)); break;
                            case "--user": o.User = value(i++); break;
                            case "--password": o.Password = value(i++); break;
                            case "--seed": o.SeedFile = value(i++); break;
                            case "--table": o.Tables.Add(value(i++)); break;
                            case "--product":
                                string item = value(i++);
                                int eq = item.LastIndexOf('=');
                                if (eq <= 0) throw new ArgumentException("--product takes NAME=PRICE.");
                                o.Products[item.Substring(0, eq)] = decimal.Parse(item.Substring(eq + 1), CultureInfo.InvariantCulture);
                                break;
                            case "--work-period-closed": o.WorkPeriodClosed = true; break;
                            default: throw new ArgumentException("Unknown option " + args[i]);
                        }
                    var pos = new PosStandIn(o);
                    pos.Start();
                    address = "POS on " + pos.BaseUrl + " (/Token, /api/graphql)";
                }
                else if (mode == "orders")
                {
                    var o = new OrdersOptions();
                    for (int i = 1; i < args.Length; i++)
                        switch (args[i])
                        {
                            case "--port": o.Port = int.Parse(value(i++)); break;
                            case "--key": o.ApiKey = value(i++); break;
                            case "--restaurant": o.RestaurantId = value(i++); break;
                            case "--file": o.OrdersFile = value(i++); break;
                            case "--fresh": o.Fresh = true; break;
                            default: throw new ArgumentException("Unknown option " + args[i]);
                        }
                    var orders = new OrdersStandIn(o);
                    orders.Start();
                    address = "Orders on " + orders.OrdersUrl;
                }
                else if (mode == "printer")
                {
                    var o = new PrinterOptions();
                    for (int i = 1; i < args.Length; i++)
                        switch (args[i])
                        {
                            case "--port": o.Port = int.Parse(value(i++)); break;
                            case "--folder": o.Folder = value(i++); break;
                            case "--refuse": o.Refuse = true; break;
                            default: throw new ArgumentException("Unknown option " + args[i]);
                        }
                    var printer = new PrinterStandIn(o);
                    printer.Start();
                    address = "Printer on 127.0.0.1:" + printer.Port + (o.Refuse ? " (refusing connections)" : "") + ", prints kept in " + o.Folder;
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }

                Console.WriteLine(address);
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is System.IO.IOException || ex is System.Net.HttpListenerException || ex is System.Net.Sockets.SocketException || ex is Newtonsoft.Json.JsonException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }
    }
}
