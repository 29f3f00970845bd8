// Stand-in for the networked video devices: what every family shares (routes, tokens, the
// request as the handlers see it, and the reply). It is not a device.
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DeviceStandIn
{
    public sealed class Request
    {
        private readonly IQueryCollection _query;
        private readonly IHeaderDictionary _headers;

        public Request(string method, string path, IQueryCollection query, IHeaderDictionary headers, string rawBody)
        {
            Method = method;
            Path = path;
            _query = query;
            _headers = headers;
            RawBody = rawBody ?? string.Empty;
            try
            {
                Body = RawBody.Length == 0 ? null : JsonNode.Parse(RawBody);
            }
            catch (JsonException)
            {
                Body = null;
            }
        }

        public string Method { get; private set; }
        public string Path { get; private set; }
        public string RawBody { get; private set; }
        /// <summary>The body parsed as JSON, or null when it is empty or not JSON.</summary>
        public JsonNode Body { get; private set; }
        /// <summary>The body when it is a JSON object, else an empty object.</summary>
        public JsonObject BodyObject { get { return Body as JsonObject ?? new JsonObject(); } }

        public string Query(string name)
        {
            return _query.ContainsKey(name) ? _query[name].ToString() : null;
        }

        public string Header(string name)
        {
            return _headers.ContainsKey(name) ? _headers[name].ToString() : null;
        }

        /// <summary>A header that holds a JSON object, or null when it is missing or not one.</summary>
        public JsonObject HeaderObject(string name)
        {
            try
            {
                return JsonNode.Parse(Header(name) ?? string.Empty) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public sealed class Reply
    {
        public int Status { get; set; }
        public string Body { get; set; }
        public string ContentType { get; set; }

        public static Reply Json(JsonNode body, int status = 200)
        {
            return new Reply { Status = status, Body = body == null ? "null" : body.ToJsonString(), ContentType = "application/json" };
        }

        public static Reply NotFound()
        {
            return new Reply { Status = 404, Body = "{\"error\":\"not found\"}", ContentType = "application/json" };
        }
    }

    /// <summary>
    /// One device family: its routes over the state document. Handlers run one at a time under
    /// Sync, so they read and change State freely.
    /// </summary>
    public abstract class Family
    {
        private readonly Dictionary<string, Route> _routes = new Dictionary<string, Route>(StringComparer.Ordinal);
        private readonly Dictionary<string, Func<WebSocket, CancellationToken, Task>> _sockets = new Dictionary<string, Func<WebSocket, CancellationToken, Task>>(StringComparer.Ordinal);

        protected Family(JsonObject state)
        {
            State = state;
            Sync = new object();
        }

        public JsonObject State { get; private set; }
        public object Sync { get; private set; }

        public static Family Create(string name, JsonObject state)
        {
            switch (name)
            {
                case "N50N60": return new N50N60Device(state);
                case "N5N6": return new N5N6Device(state);
                case "U4": return new U4Device(state);
                case "D350": return new D350Device(state);
                case "CubeX1": return new CubeX1Device(state);
                case "CubeR1": return new CubeR1Device(state);
                default: throw new ArgumentException("Unknown family: " + name);
            }
        }

        /// <summary>Whether the request carries a token this device handed out.</summary>
        protected abstract bool Authorized(Request request);

        /// <summary>The family's reply to a wrong login or a missing or wrong token.</summary>
        protected abstract Reply AuthFailure();

        protected void Get(string path, Func<Request, Reply> handler, bool open = false) { Map("GET", path, handler, open); }
        protected void Post(string path, Func<Request, Reply> handler, bool open = false) { Map("POST", path, handler, open); }

        protected void Map(string method, string path, Func<Request, Reply> handler, bool open)
        {
            _routes[method + " " + path] = new Route { Handler = handler, Open = open };
        }

        /// <summary>A WebSocket endpoint; the handler reads State under Sync itself.</summary>
        protected void Socket(string path, Func<WebSocket, CancellationToken, Task> handler)
        {
            _sockets[path] = handler;
        }

        internal bool TryGetSocket(string path, out Func<WebSocket, CancellationToken, Task> handler)
        {
            return _sockets.TryGetValue(path, out handler);
        }

        internal Reply Dispatch(Request request)
        {
            Route route;
            if (!_routes.TryGetValue(request.Method + " " + request.Path, out route))
            {
                return Reply.NotFound();
            }
            if (!route.Open && !Authorized(request))
            {
                return AuthFailure();
            }
            return route.Handler(request);
        }

        /// <summary>Checks the user and password held in State.users (or State.user).</summary>
        protected bool CheckLogin(string user, string password)
        {
            foreach (JsonNode entry in Users())
            {
                if (entry != null && (string)entry["username"] == user && (string)entry["password"] == password)
                {
                    return true;
                }
            }
            return false;
        }

        private IEnumerable<JsonNode> Users()
        {
            JsonArray users = State["users"] as JsonArray;
            if (users != null)
            {
                return users;
            }
            return new JsonNode[] { State["user"] };
        }

        /// <summary>
        /// Opens a session: State.sessions holds one object per token handed out (with whatever
        /// else the family keeps there), so clearing it ends every session.
        /// </summary>
        protected string NewToken(JsonObject session = null)
        {
            string token = Guid.NewGuid().ToString("N");
            session = session ?? new JsonObject();
            session["token"] = token;
            Sessions().Add(session);
            return token;
        }

        /// <summary>The open session of a token, or null.</summary>
        protected JsonObject Session(string token)
        {
            foreach (JsonNode session in Sessions())
            {
                if (token != null && session is JsonObject && (string)session["token"] == token)
                {
                    return (JsonObject)session;
                }
            }
            return null;
        }

        protected bool IsToken(string token)
        {
            return Session(token) != null;
        }

        protected JsonArray Sessions()
        {
            if (!(State["sessions"] is JsonArray))
            {
                State["sessions"] = new JsonArray();
            }
            return State["sessions"].AsArray();
        }

        /// <summary>A string as it is, a number in its JSON form, anything else empty.</summary>
        protected static string Id(JsonNode node)
        {
            if (node == null)
            {
                return string.Empty;
            }
            JsonValueKind kind = node.GetValueKind();
            return kind == JsonValueKind.String ? node.GetValue<string>() : kind == JsonValueKind.Number ? node.ToJsonString() : string.Empty;
        }

        /// <summary>Copies every member of source into target (a shallow merge).</summary>
        protected static JsonObject Merge(JsonObject target, JsonObject source)
        {
            foreach (KeyValuePair<string, JsonNode> pair in source)
            {
                target[pair.Key] = pair.Value == null ? null : pair.Value.DeepClone();
            }
            return target;
        }

        protected static JsonNode Clone(JsonNode node)
        {
            return node == null ? null : node.DeepClone();
        }

        private sealed class Route
        {
            public Func<Request, Reply> Handler;
            public bool Open;
        }
    }
}
