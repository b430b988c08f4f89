// Stand-in for the ordering website's orders endpoint that the 002 program downloads from
// (FormMain.OrderDownload.cs DownloadCloudSnapshot / GetCloudProducts; its "Orders URL" setting points here).
// On 127.0.0.1 only it answers
//   POST /orders  header "Authorization: <API key>" (raw), body
//                 {"restaurant_id": "<id>", "limit": N, "page": P, "sort": {"created": -1|1}}
//   -> 200 {"items": [...]}: the orders of a JSON file (an array of orders shaped like OrderClass),
//      sorted by "created", page P of size N. A wrong key is 401, a wrong restaurant or body 400.
// The file is read on every request. With Fresh, every "created" (and a numeric
// "ready_in.timestamp") is moved by the same amount so the newest order is dated at the start.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hosts
{
    public sealed class OrdersOptions
    {
        /// <summary>0 picks a free port.</summary>
        public int Port { get; set; }
        public string ApiKey { get; set; } = "";
        public string RestaurantId { get; set; } = "";
        /// <summary>JSON array of orders.</summary>
        public string OrdersFile { get; set; }
        public bool Fresh { get; set; }
    }

    public sealed class OrdersStandIn : IDisposable
    {
        private readonly OrdersOptions options;
        private readonly HttpHost http;
        private readonly long startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public OrdersStandIn(OrdersOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrEmpty(options.OrdersFile)) throw new ArgumentException("An orders file is needed.", nameof(options));
            http = new HttpHost(Handle);
        }

        public int Port => http.Port;
        /// <summary>The value for the program's "Orders URL" setting.</summary>
        public string OrdersUrl => "http://127.0.0.1:" + Port + "/orders";

        public void Start() { http.Start(options.Port); }
        public void Stop() { http.Stop(); }
        public void Dispose() { Stop(); }

        private void Handle(HttpListenerContext context)
        {
            if (context.Request.Url.AbsolutePath.TrimEnd('/') != "/orders") { HttpHost.Reply(context, 404, HttpHost.Error("Not found.")); return; }
            if (context.Request.HttpMethod != "POST") { HttpHost.Reply(context, 405, HttpHost.Error("Only POST is answered.")); return; }
            if (context.Request.Headers["Authorization"] != options.ApiKey) { HttpHost.Reply(context, 401, HttpHost.Error("Invalid API key.")); return; }

            JObject request;
            try { request = JObject.Parse(HttpHost.ReadBody(context)); }
            catch (JsonException) { HttpHost.Reply(context, 400, HttpHost.Error("The body is not a JSON object.")); return; }
            if ((string)request["restaurant_id"] != options.RestaurantId) { HttpHost.Reply(context, 400, HttpHost.Error("Unknown restaurant_id.")); return; }
            int limit = request["limit"]?.Type == JTokenType.Integer ? (int)request["limit"] : 0;
            int page = request["page"] == null ? 1 : request["page"].Type == JTokenType.Integer ? (int)request["page"] : 0;
            var sort = request["sort"] as JObject ?? new JObject { ["created"] = -1 };
            JToken direction = sort["created"];
            if (limit < 1 || page < 1 || sort.Count != 1 || direction == null || ((int?)direction != 1 && (int?)direction != -1))
            {
                HttpHost.Reply(context, 400, HttpHost.Error("Expected \"limit\" >= 1, \"page\" >= 1 and \"sort\": {\"created\": -1 or 1}."));
                return;
            }

            var orders = JArray.Parse(File.ReadAllText(options.OrdersFile)).OfType<JObject>().ToList();
            if (options.Fresh && orders.Count > 0)
            {
                long shift = startedMs - orders.Max(o => (long?)o["created"] ?? 0);
                foreach (JObject order in orders)
                {
                    order["created"] = ((long?)order["created"] ?? 0) + shift;
                    long ready;
                    if (order["ready_in"] is JObject readyIn && long.TryParse((string)readyIn["timestamp"], out ready))
                        readyIn["timestamp"] = (ready + shift).ToString();
                }
            }
            var sorted = (int)direction == 1 ? orders.OrderBy(o => (long?)o["created"] ?? 0) : orders.OrderByDescending(o => (long?)o["created"] ?? 0);
            var items = new JArray(sorted.Skip((page - 1) * limit).Take(limit));
            HttpHost.Reply(context, 200, new JObject { ["items"] = items }.ToString(Formatting.None));
        }
    }
}
