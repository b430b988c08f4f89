// Stand-in for the point-of-sale (POS) server that the 002 program's FormMain.*.cs posts to. It
// replaces the POS's token endpoint and GraphQL endpoint, on 127.0.0.1 only, and keeps products,
// entities (tables, customers), tickets and terminals in memory.
//   POST /Token        form grant_type=password, client_id, username, password
//                      -> 200 {"access_token": ...} when user and password match, else 400.
//   POST /api/graphql  {"query": "..."} with "Authorization: Bearer <token>" (401 otherwise)
//                      -> {"data": {...}, "errors": [...]} as GraphQL servers answer.
// It answers only the root fields the program sends (see Resolve), each from what it was sent.
// The query text is parsed with the GraphQL-Parser package; aliases and selection sets are honoured.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using GraphQLParser;
using GraphQLParser.AST;
using GraphQLParser.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hosts
{
    public sealed class PosOptions
    {
        /// <summary>0 picks a free port.</summary>
        public int Port { get; set; }
        public string User { get; set; } = "admin";
        public string Password { get; set; } = "";
        /// <summary>Optional JSON: {"tables": ["Table 1"], "products": [{"name", "groupCode", "price"}]}.</summary>
        public string SeedFile { get; set; }
        /// <summary>Table entities to hold from the start.</summary>
        public List<string> Tables { get; } = new List<string>();
        /// <summary>Products to hold from the start: name and the price of their Normal portion.</summary>
        public Dictionary<string, decimal> Products { get; } = new Dictionary<string, decimal>();
        /// <summary>Ticket creation fails with the closed-work-period message.</summary>
        public bool WorkPeriodClosed { get; set; }
    }

    public sealed class PosStandIn : IDisposable
    {
        /// <summary>The rejection text the program looks for when a work period is closed.</summary>
        public const string ClosedWorkPeriodMessage = "Work Period Closed. Changes not saved.";

        private readonly PosOptions options;
        private readonly HttpHost http;
        private readonly object gate = new object();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly List<JObject> products = new List<JObject>();
        private readonly List<JObject> entities = new List<JObject>();
        private readonly SortedDictionary<int, JObject> tickets = new SortedDictionary<int, JObject>();
        private readonly Dictionary<string, JObject> terminals = new Dictionary<string, JObject>();
        private int nextProductId = 1, nextTicketId = 1, nextOrderId = 1;

        public PosStandIn(PosOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            http = new HttpHost(Handle);
            WorkPeriodClosed = options.WorkPeriodClosed;
            if (!string.IsNullOrEmpty(options.SeedFile))
            {
                var seed = JObject.Parse(File.ReadAllText(options.SeedFile));
                foreach (var table in (seed["tables"] as JArray ?? new JArray())) AddSeedTable((string)table);
                foreach (var product in (seed["products"] as JArray ?? new JArray()))
                    AddSeedProduct((string)product["name"], (string)product["groupCode"] ?? "", (decimal?)product["price"] ?? 0m);
            }
            foreach (var table in options.Tables) AddSeedTable(table);
            foreach (var product in options.Products) AddSeedProduct(product.Key, "", product.Value);
        }

        /// <summary>The port listened on (after Start).</summary>
        public int Port => http.Port;
        public string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>Can be switched while running: addTicket and mergeTickets then fail.</summary>
        public volatile bool WorkPeriodClosed;

        public void Start() { http.Start(options.Port); }
        public void Stop() { http.Stop(); }
        public void Dispose() { Stop(); }

        /// <summary>A copy of what the POS holds: {"products", "entities", "tickets"}.</summary>
        public JObject Snapshot()
        {
            lock (gate)
                return new JObject
                {
                    ["products"] = new JArray(products.Select(p => p.DeepClone())),
                    ["entities"] = new JArray(entities.Select(e => e.DeepClone())),
                    ["tickets"] = new JArray(tickets.Values.Select(t => t.DeepClone()))
                };
        }

        private void AddSeedTable(string name)
        {
            if (!string.IsNullOrWhiteSpace(name) && FindEntity("Tables", name) == null)
                entities.Add(new JObject { ["type"] = "Tables", ["name"] = name.Trim(), ["customData"] = new JArray() });
        }

        private void AddSeedProduct(string name, string groupCode, decimal price)
        {
            if (string.IsNullOrWhiteSpace(name) || FindProduct(name) != null) return;
            products.Add(new JObject
            {
                ["id"] = nextProductId++, ["name"] = name.Trim(), ["groupCode"] = groupCode,
                ["portions"] = new JArray(new JObject { ["name"] = "Normal", ["price"] = price })
            });
        }

        // ---- HTTP ----

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            if (context.Request.HttpMethod != "POST") { HttpHost.Reply(context, 405, HttpHost.Error("Only POST is answered.")); return; }
            if (path.Equals("/Token", StringComparison.OrdinalIgnoreCase)) IssueToken(context);
            else if (path.Equals("/api/graphql", StringComparison.OrdinalIgnoreCase)) GraphQl(context);
            else HttpHost.Reply(context, 404, HttpHost.Error("Not found: " + path));
        }

        private void IssueToken(HttpListenerContext context)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in HttpHost.ReadBody(context).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) form[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            string grant, user, password;
            form.TryGetValue("grant_type", out grant);
            form.TryGetValue("username", out user);
            form.TryGetValue("password", out password);
            if (grant != "password" || user != options.User || password != options.Password)
            {
                HttpHost.Reply(context, 400, new JObject { ["error"] = "The user name or password is incorrect." }.ToString(Formatting.None));
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            lock (gate) tokens.Add(token);
            HttpHost.Reply(context, 200, new JObject { ["access_token"] = token }.ToString(Formatting.None));
        }

        private void GraphQl(HttpListenerContext context)
        {
            string auth = context.Request.Headers["Authorization"] ?? "";
            bool known;
            lock (gate) known = auth.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.Contains(auth.Substring(7).Trim());
            if (!known) { HttpHost.Reply(context, 401, HttpHost.Error("Authorization has been denied for this request.")); return; }
            string query;
            // Only "query" is read from the body; the "variables" and "operationName" members a
            // GraphQL client may send are ignored here, where a GraphQL server uses them.
            try { query = (string)JObject.Parse(HttpHost.ReadBody(context))["query"]; }
            catch (JsonException) { query = null; }
            if (string.IsNullOrWhiteSpace(query)) { HttpHost.Reply(context, 400, HttpHost.Error("The body must be a JSON object with a \"query\" string.")); return; }
            HttpHost.Reply(context, 200, Execute(query).ToString(Formatting.None));
        }

        // ---- GraphQL execution ----

        private sealed class GqlError : Exception { public GqlError(string message) : base(message) { } }

        /// <summary>Runs one operation; each root field answers under its alias, or null plus an error.</summary>
        public JObject Execute(string query)
        {
            GraphQLDocument document;
            try { document = Parser.Parse(query); }
            catch (GraphQLSyntaxErrorException ex) { return new JObject { ["errors"] = new JArray(new JObject { ["message"] = ex.Message }) }; }
            // Exactly one operation is taken, so operationName has nothing to choose; a GraphQL
            // document may hold several operations plus fragments, and a GraphQL server runs the
            // one that operationName names.
            var operation = document.Definitions.Count == 1 ? document.Definitions[0] as GraphQLOperationDefinition : null;
            // Operations that declare variables are refused here, where a GraphQL server fills
            // them from the request's "variables" object.
            string refusal = operation == null ? "Send exactly one operation, without fragments."
                : operation.Operation == OperationType.Subscription ? "Subscriptions are not answered."
                : operation.Variables != null && operation.Variables.Count > 0 ? "Variables are not answered; write the values into the text." : null;
            if (refusal != null) return new JObject { ["errors"] = new JArray(new JObject { ["message"] = refusal }) };

            var data = new JObject();
            var errors = new JArray();
            // Each root field is checked and resolved on its own, so an unknown field, a bad
            // argument or a bad selection gives that key null plus an error while the other fields
            // still run and may change state; a GraphQL server validates the whole document first
            // and answers any such error with no "data" at all.
            lock (gate)
                foreach (ASTNode selection in operation.SelectionSet.Selections)
                {
                    var field = selection as GraphQLField;
                    if (field == null) { errors.Add(new JObject { ["message"] = "Fragments are not answered." }); continue; }
                    string name = field.Name.StringValue, key = field.Alias != null ? field.Alias.Name.StringValue : name;
                    try { data[key] = Select(Resolve(name, field), field.SelectionSet, name); }
                    catch (GqlError ex)
                    {
                        data[key] = null;
                        // Errors carry only message and path; GraphQL servers usually also give
                        // "locations" for an error tied to a place in the query text.
                        errors.Add(new JObject { ["message"] = ex.Message, ["path"] = new JArray(key) });
                    }
                }
            var result = new JObject { ["data"] = data };
            if (errors.Count > 0) result["errors"] = errors;
            return result;
        }

        /// <summary>Every root field the program sends (FormMain.cs, .5, .6, .7, .8, .9).</summary>
        private JToken Resolve(string name, GraphQLField field)
        {
            // Query and mutation operations are not told apart, so every name below is answered
            // under either type; __typename and introspection fields such as __schema, which every
            // GraphQL server answers, fall to the default error here.
            switch (name)
            {
                case "getProducts": return GetProducts(Args(field, "name"));
                case "addProduct": return AddProduct(Args(field, "name", "groupCode", "portions"));
                case "updateProductPrice": return UpdateProductPrice(Args(field, "name", "portion", "price", "priceTag", "notifyClients"));
                case "addEntity": return AddEntity(Args(field, "entity"));
                case "getEntities": return GetEntities(Args(field, "entityType"));
                case "addTicket": return AddTicket(Args(field, "ticket"));
                case "registerTerminal": return RegisterTerminal(Args(field, "terminal", "department", "user", "ticketType"));
                case "loadTerminalTicket": return LoadTerminalTicket(Args(field, "terminalId", "ticketId"));
                case "updateTerminalTicket": return UpdateTerminalTicket(Args(field, "terminalId", "ticketId", "note", "state", "stateName", "states"));
                case "postTicketRefreshMessage": return new JObject { ["id"] = Args(field, "id")["id"] ?? 0 };
                case "closeTerminalTicket": return CloseTerminalTicket(Args(field, "terminalId"));
                case "getTickets": Args(field); return new JArray(tickets.Values);
                case "mergeTickets": return MergeTickets(Args(field, "terminal", "department", "ticketType", "user", "ticketIds"));
                default: throw new GqlError("Cannot query field \"" + name + "\": this POS does not answer it.");
            }
        }

        /// <summary>Keeps the selected fields (by alias) of objects, through lists; scalars pass as they are.</summary>
        private static JToken Select(JToken value, GraphQLSelectionSet selection, string fieldName)
        {
            if (value == null || value.Type == JTokenType.Null) return JValue.CreateNull();
            if (value is JArray list) return new JArray(list.Select(item => Select(item, selection, fieldName)));
            if (value is JObject obj)
            {
                if (selection == null) throw new GqlError("Field \"" + fieldName + "\" is an object and needs a selection of subfields.");
                var picked = new JObject();
                foreach (ASTNode node in selection.Selections)
                {
                    var field = node as GraphQLField;
                    if (field == null) throw new GqlError("Fragments are not answered.");
                    if (field.Arguments != null && field.Arguments.Count > 0) throw new GqlError("Field \"" + field.Name.StringValue + "\" takes no arguments.");
                    string name = field.Name.StringValue;
                    JToken child;
                    if (!obj.TryGetValue(name, out child)) throw new GqlError("Cannot query field \"" + name + "\" on \"" + fieldName + "\".");
                    picked[field.Alias != null ? field.Alias.Name.StringValue : name] = Select(child, field.SelectionSet, name);
                }
                return picked;
            }
            if (selection != null) throw new GqlError("Field \"" + fieldName + "\" is a scalar and takes no selection.");
            return value.DeepClone();
        }

        /// <summary>
        /// A root field's arguments as JSON; an argument not in <paramref name="allowed"/> is an error.
        /// Every resolver calls it first, so a missing or needless selection is refused before anything changes.
        /// </summary>
        private static JObject Args(GraphQLField field, params string[] allowed)
        {
            string root = field.Name.StringValue;
            bool scalar = root == "registerTerminal" || root == "closeTerminalTicket" || root == "mergeTickets";
            if (scalar && field.SelectionSet != null) throw new GqlError("Field \"" + root + "\" is a scalar and takes no selection.");
            if (!scalar && field.SelectionSet == null) throw new GqlError("Field \"" + root + "\" is an object and needs a selection of subfields.");
            var args = new JObject();
            if (field.Arguments != null)
                foreach (GraphQLArgument argument in field.Arguments.Items)
                {
                    string name = argument.Name.StringValue;
                    if (Array.IndexOf(allowed, name) < 0) throw new GqlError("Unknown argument \"" + name + "\" on field \"" + field.Name.StringValue + "\".");
                    args[name] = Value(argument.Value);
                }
            return args;
        }

        private static JToken Value(GraphQLValue value)
        {
            if (value is GraphQLStringValue s) return new JValue(s.Value.ToString());
            if (value is GraphQLIntValue i)
            {
                long whole;
                return long.TryParse(i.Value.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole) ? new JValue(whole) : new JValue(decimal.Parse(i.Value.ToString(), CultureInfo.InvariantCulture));
            }
            if (value is GraphQLFloatValue f) return new JValue(decimal.Parse(f.Value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture));
            if (value is GraphQLBooleanValue b) return new JValue(b.BoolValue);
            if (value is GraphQLNullValue) return JValue.CreateNull();
            if (value is GraphQLEnumValue e) return new JValue(e.Name.StringValue);
            if (value is GraphQLListValue l) return new JArray((l.Values ?? new List<GraphQLValue>()).Select(Value));
            if (value is GraphQLObjectValue o)
                return new JObject((o.Fields ?? new List<GraphQLObjectField>()).Select(field => new JProperty(field.Name.StringValue, Value(field.Value))));
            throw new GqlError("Variables are not answered; write the values into the text.");
        }

        private static string Str(JObject args, string name, bool required = true)
        {
            JToken value = args[name];
            if (value == null || value.Type == JTokenType.Null)
            {
                if (required) throw new GqlError("\"" + name + "\" is required.");
                return null;
            }
            if (value is JContainer) throw new GqlError("\"" + name + "\" must be a single value.");
            return (string)value;
        }

        private static JObject Obj(JObject args, string name)
        {
            var value = args[name] as JObject;
            if (value == null) throw new GqlError("\"" + name + "\" must be an object.");
            return value;
        }

        private static JArray List(JObject args, string name)
        {
            JToken value = args[name];
            if (value == null || value.Type == JTokenType.Null) return new JArray();
            var list = value as JArray;
            if (list == null) throw new GqlError("\"" + name + "\" must be a list.");
            return list;
        }

        private static decimal Num(JObject args, string name)
        {
            JToken value = args[name];
            if (value == null || (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)) throw new GqlError("\"" + name + "\" must be a number.");
            return (decimal)value;
        }

        private static bool Same(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private JObject FindProduct(string name) => products.FirstOrDefault(p => Same((string)p["name"], name));
        private JObject FindEntity(string type, string name) => entities.FirstOrDefault(e => Same((string)e["type"], type) && Same((string)e["name"], name));

        private JObject FindTicket(string id)
        {
            int number;
            JObject ticket;
            if (id == null || !int.TryParse(id.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number) || !tickets.TryGetValue(number, out ticket))
                throw new GqlError("Ticket \"" + id + "\" was not found.");
            return ticket;
        }

        private JObject FindTerminal(JObject args)
        {
            string id = Str(args, "terminalId");
            JObject terminal;
            if (!terminals.TryGetValue(id, out terminal)) throw new GqlError("Terminal \"" + id + "\" is not registered.");
            return terminal;
        }

        // ---- products and entities ----

        /// <summary>getProducts(name): the products with that name ("" or none = all).</summary>
        private JToken GetProducts(JObject args)
        {
            string filter = (Str(args, "name", false) ?? "").Trim();
            return new JArray(products.Where(p => filter.Length == 0 || Same((string)p["name"], filter)));
        }

        /// <summary>addProduct(name, groupCode, portions:[{name, price}]): a new product; a taken name is refused.</summary>
        private JToken AddProduct(JObject args)
        {
            string name = Str(args, "name").Trim();
            if (name.Length == 0) throw new GqlError("A product needs a name.");
            if (FindProduct(name) != null) throw new GqlError("Product \"" + name + "\" already exists.");
            var portions = new JArray();
            foreach (JToken portion in List(args, "portions"))
            {
                var item = portion as JObject ?? throw new GqlError("Each portion must be an object.");
                portions.Add(new JObject { ["name"] = Str(item, "name"), ["price"] = Num(item, "price") });
            }
            var product = new JObject { ["id"] = nextProductId++, ["name"] = name, ["groupCode"] = Str(args, "groupCode", false) ?? "", ["portions"] = portions };
            products.Add(product);
            return product;
        }

        /// <summary>updateProductPrice(name, portion, price, priceTag, notifyClients): sets one portion's price.</summary>
        private JToken UpdateProductPrice(JObject args)
        {
            string name = Str(args, "name");
            JObject product = FindProduct(name) ?? throw new GqlError("Product \"" + name + "\" was not found.");
            if (!string.IsNullOrEmpty(Str(args, "priceTag", false))) throw new GqlError("Price tags are not kept by this POS.");
            string portionName = Str(args, "portion");
            var portion = product["portions"].OfType<JObject>().FirstOrDefault(p => Same((string)p["name"], portionName))
                ?? throw new GqlError("Product \"" + name + "\" has no portion \"" + portionName + "\".");
            portion["price"] = Num(args, "price");
            return product;
        }

        /// <summary>addEntity(entity:{entityType, name, customData}): adds it, or updates the customData of the same one.</summary>
        private JToken AddEntity(JObject args)
        {
            JObject input = Obj(args, "entity");
            string type = Str(input, "entityType").Trim(), name = Str(input, "name").Trim();
            if (type.Length == 0 || name.Length == 0) throw new GqlError("An entity needs an entityType and a name.");
            JObject entity = FindEntity(type, name);
            if (entity == null) entities.Add(entity = new JObject { ["type"] = type, ["name"] = name, ["customData"] = new JArray() });
            if (input["customData"] != null) entity["customData"] = List(input, "customData").DeepClone();
            return entity;
        }

        /// <summary>getEntities(entityType): every entity of that type.</summary>
        private JToken GetEntities(JObject args)
        {
            string type = Str(args, "entityType");
            return new JArray(entities.Where(e => Same((string)e["type"], type)));
        }

        // ---- tickets ----

        /// <summary>
        /// addTicket(ticket:{type, department, user, terminal, entities, states, calculations, orders}):
        /// refused while the work period is closed, or when an entity or an order's product is not held.
        /// </summary>
        private JToken AddTicket(JObject args)
        {
            if (WorkPeriodClosed) throw new GqlError(ClosedWorkPeriodMessage);
            JObject input = Obj(args, "ticket");
            var ticketEntities = new JArray();
            foreach (JToken item in List(input, "entities"))
            {
                var reference = item as JObject ?? throw new GqlError("Each ticket entity must be an object.");
                string type = Str(reference, "entityType"), name = Str(reference, "name");
                JObject entity = FindEntity(type, name) ?? throw new GqlError("Entity \"" + name + "\" of type \"" + type + "\" was not found.");
                ticketEntities.Add(new JObject { ["type"] = entity["type"], ["name"] = entity["name"] });
            }
            var orders = new JArray();
            foreach (JToken item in List(input, "orders"))
            {
                var order = item as JObject ?? throw new GqlError("Each order must be an object.");
                string product = Str(order, "name");
                if (FindProduct(product) == null) throw new GqlError("Product \"" + product + "\" was not found.");
                orders.Add(order.DeepClone());
            }
            foreach (JObject order in orders) order.AddFirst(new JProperty("id", nextOrderId++));
            var ticket = NewTicket(Str(input, "type", false), Str(input, "department", false), Str(input, "user", false), Str(input, "terminal", false),
                ticketEntities, List(input, "states").DeepClone(), List(input, "calculations").DeepClone(), orders);
            return ticket;
        }

        private JObject NewTicket(string type, string department, string user, string terminal, JToken ticketEntities, JToken states, JToken calculations, JToken orders)
        {
            var ticket = new JObject
            {
                ["id"] = nextTicketId, ["type"] = type, ["department"] = department, ["user"] = user, ["terminal"] = terminal,
                ["note"] = null, ["entities"] = ticketEntities, ["states"] = states, ["calculations"] = calculations, ["orders"] = orders
            };
            tickets.Add(nextTicketId++, ticket);
            return ticket;
        }

        /// <summary>mergeTickets(terminal, department, ticketType, user, ticketIds:[...]): one ticket with all their orders; answers its id.</summary>
        private JToken MergeTickets(JObject args)
        {
            if (WorkPeriodClosed) throw new GqlError(ClosedWorkPeriodMessage);
            var merged = List(args, "ticketIds").Select(id => FindTicket(id is JContainer ? null : (string)id)).Distinct().ToList();
            if (merged.Count == 0) throw new GqlError("\"ticketIds\" names no ticket.");
            var ticket = NewTicket(Str(args, "ticketType"), Str(args, "department"), Str(args, "user"), Str(args, "terminal"),
                merged[0]["entities"].DeepClone(), merged[0]["states"].DeepClone(),
                new JArray(merged.SelectMany(t => t["calculations"]).Select(c => c.DeepClone())),
                new JArray(merged.SelectMany(t => t["orders"]).Select(o => o.DeepClone())));
            foreach (JObject old in merged) tickets.Remove((int)old["id"]);
            return ticket["id"];
        }

        // ---- terminals: a terminal loads one ticket, changes it and closes it ----

        /// <summary>registerTerminal(terminal, department, user, ticketType): a new terminal id (a string).</summary>
        private JToken RegisterTerminal(JObject args)
        {
            string id = Guid.NewGuid().ToString("N");
            terminals[id] = new JObject
            {
                ["terminal"] = Str(args, "terminal"), ["department"] = Str(args, "department"),
                ["user"] = Str(args, "user"), ["ticketType"] = Str(args, "ticketType"), ["ticketId"] = null
            };
            return id;
        }

        /// <summary>loadTerminalTicket(terminalId, ticketId): loads the ticket on the terminal and answers it.</summary>
        private JToken LoadTerminalTicket(JObject args)
        {
            JObject terminal = FindTerminal(args);
            JObject ticket = FindTicket(Str(args, "ticketId"));
            terminal["ticketId"] = ticket["id"];
            return ticket;
        }

        /// <summary>
        /// updateTerminalTicket(terminalId, [ticketId], [note], [state, stateName], [states:[{stateName, state}]]):
        /// changes the loaded ticket (a state with no stateName is the "Status" state) and answers it.
        /// </summary>
        private JToken UpdateTerminalTicket(JObject args)
        {
            JObject terminal = FindTerminal(args);
            if (terminal["ticketId"].Type == JTokenType.Null) throw new GqlError("The terminal has no ticket loaded.");
            JObject ticket = FindTicket((string)terminal["ticketId"]);
            string ticketId = Str(args, "ticketId", false);
            if (ticketId != null && ticketId.Trim() != (string)ticket["id"]) throw new GqlError("Ticket \"" + ticketId + "\" is not the ticket loaded on this terminal.");
            // Everything is read (and refused) before the ticket changes.
            string note = Str(args, "note", false), state = Str(args, "state", false);
            var changes = new List<KeyValuePair<string, string>>();
            if (state != null) changes.Add(new KeyValuePair<string, string>(Str(args, "stateName", false) ?? "Status", state));
            foreach (JToken item in List(args, "states"))
            {
                var change = item as JObject ?? throw new GqlError("Each state must be an object.");
                changes.Add(new KeyValuePair<string, string>(Str(change, "stateName"), Str(change, "state")));
            }
            if (args["note"] != null) ticket["note"] = note;
            foreach (var change in changes) SetState(ticket, change.Key, change.Value);
            return ticket;
        }

        private static void SetState(JObject ticket, string stateName, string state)
        {
            var states = ticket["states"] as JArray;
            var existing = states.OfType<JObject>().FirstOrDefault(s => Same((string)s["stateName"], stateName));
            if (existing != null) existing["state"] = state;
            else states.Add(new JObject { ["stateName"] = stateName, ["state"] = state });
        }

        /// <summary>closeTerminalTicket(terminalId): unloads the ticket; answers "" (no error message).</summary>
        private JToken CloseTerminalTicket(JObject args)
        {
            FindTerminal(args)["ticketId"] = null;
            return "";
        }
    }
}
