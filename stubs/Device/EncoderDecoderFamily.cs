// Stand-in for the N50N60 and N5N6 device families: the reply envelope and the value helpers
// that both share. It is not a device.
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceStandIn
{
    /// <summary>Replies {"result":"ok","msg":...,"data":...}; failures {"result":"error","msg":...}.</summary>
    public abstract class EncoderDecoderFamily : Family
    {
        private readonly JsonObject _factory;

        protected EncoderDecoderFamily(JsonObject state) : base(state)
        {
            _factory = (JsonObject)Clone(state);
        }

        protected override Reply AuthFailure()
        {
            return Reply.Json(new JsonObject { ["result"] = "auth-failed", ["msg"] = "Not logged in or wrong user name or password." });
        }

        /// <summary>Checks the user (sent under userKey) and password and hands out a token.</summary>
        protected Reply Login(Request request, string userKey)
        {
            JsonObject body = request.BodyObject;
            if (!CheckLogin(Text(body[userKey]), Text(body["password"])))
            {
                return AuthFailure();
            }
            return Ok(new JsonObject { ["token"] = NewToken() });
        }

        /// <summary>Puts back the state the device started with; every session ends.</summary>
        protected void FactoryReset()
        {
            State.Clear();
            Merge(State, _factory);
            Sessions().Clear();
        }

        /// <summary>Adds the static route in the body under the next id.</summary>
        protected Reply AddRoute(Request request)
        {
            JsonObject route = (JsonObject)Clone(request.BodyObject);
            route["id"] = NextId(List("routes"));
            List("routes").Add(route);
            return Ok(new JsonObject { ["id"] = Clone(route["id"]) });
        }

        protected JsonArray List(string name)
        {
            JsonArray array = State[name] as JsonArray;
            if (array == null)
            {
                array = new JsonArray();
                State[name] = array;
            }
            return array;
        }

        /// <summary>The object in a list whose key (by default "id") reads as the text given.</summary>
        protected static JsonObject Find(JsonArray list, string value, string key = "id")
        {
            foreach (JsonNode item in list)
            {
                if (item is JsonObject && value != null && Text(item[key]) == value)
                {
                    return (JsonObject)item;
                }
            }
            return null;
        }

        protected static Reply Ok(JsonNode data)
        {
            JsonObject reply = new JsonObject { ["result"] = "ok", ["msg"] = "success" };
            if (data != null)
            {
                reply["data"] = data;
            }
            return Reply.Json(reply);
        }

        protected static Reply Error(string message)
        {
            return Reply.Json(new JsonObject { ["result"] = "error", ["msg"] = message });
        }

        /// <summary>A string as it is, any other value as its JSON text; null when missing.</summary>
        protected static string Text(JsonNode node)
        {
            if (node == null)
            {
                return null;
            }
            return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
        }

        protected static double Number(JsonNode node, double fallback)
        {
            double value;
            string text = Text(node);
            return text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        protected static bool Flag(JsonNode node, bool fallback)
        {
            string text = Text(node);
            if (text == null)
            {
                return fallback;
            }
            return text == "true" || (text != "false" && Number(node, 0) != 0);
        }

        /// <summary>Merges the body into, or removes, the entry of the list with the body's "id".</summary>
        protected static Reply Change(JsonArray list, JsonObject body, bool remove)
        {
            JsonObject entry = Find(list, Text(body["id"]));
            if (entry == null)
            {
                return Error("No entry with id " + Text(body["id"]) + ".");
            }
            if (remove)
            {
                list.Remove(entry);
            }
            else
            {
                Merge(entry, body);
            }
            return Ok(null);
        }

        protected static int NextId(JsonArray list)
        {
            int next = 1;
            foreach (JsonNode item in list)
            {
                next = Math.Max(next, (int)Number(item["id"], 0) + 1);
            }
            return next;
        }
    }
}
