// Stand-in for the D350 device family: its HTTP/JSON API over the state document. It is not a device.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceStandIn
{
    /// <summary>
    /// The multiview decoder under /api. Replies are {"result":"ok","data":X}; a refused request
    /// gets {"result":"error","code":"3","msg":...} (no such output, window, stream, layout or
    /// preview entry) or code "4" (a window change for a layout the canvas no longer shows). The
    /// session travels as the JSON text {"token"} in the "app" header; a wrong login gets
    /// {"result":"auth-failed","code":"2","msg":...}, and a token the device does not hold
    /// (State.sessions) gets {"result":"error","code":"2","msg":"Token expired"}. Sources live in
    /// State.groups, the preview list in State.preview, layouts in State.layouts and each output's
    /// canvas (layout_id and windows) in State.outputs[].canvas.
    /// </summary>
    public sealed class D350Device : Family
    {
        public D350Device(JsonObject state) : base(state)
        {
            Post("/api/users/login", Login, open: true);
            Get("/api/report/system_info", SystemInfo);
            Get("/api/sys/device/get", delegate(Request r) { return Ok(new JsonObject { ["device_name"] = Text(State["hostname"]) }); });
            Get("/api/network/get", delegate(Request r) { return Ok(Clone(State["network"])); });
            Get("/api/sys/reboot", Reboot);
            Post("/api/source/groups/list", Sources);
            Get("/api/preview/get", delegate(Request r) { return Ok(new JsonObject { ["position"] = Clone(State["preview"]) }); });
            Post("/api/preview/source/modify", AddPreview);
            Post("/api/preview/source/remove", RemovePreview);
            Get("/api/layout/list", delegate(Request r) { return Ok(Clone(State["layouts"])); });
            Get("/api/output/list", Outputs);
            Get("/api/output/get", Canvas);
            Post("/api/layout/select", SelectLayout);
            Post("/api/output/source/set", SetSource);
            Post("/api/output/source/remove", RemoveSource);
        }

        protected override bool Authorized(Request request)
        {
            JsonObject app = request.HeaderObject("app");
            return app != null && IsToken(Text(app["token"]));
        }

        protected override Reply AuthFailure()
        {
            return Reply.Json(new JsonObject { ["result"] = "error", ["code"] = "2", ["msg"] = "Token expired" });
        }

        private Reply Login(Request request)
        {
            if (!CheckLogin(Text(request.BodyObject["username"]), Text(request.BodyObject["password"])))
            {
                return Reply.Json(new JsonObject { ["result"] = "auth-failed", ["code"] = "2", ["msg"] = "Wrong user name or password" });
            }
            string token = NewToken();
            return Ok(new JsonObject { ["token"] = token });
        }

        private Reply SystemInfo(Request request)
        {
            return Ok(new JsonObject
            {
                ["hostname"] = Text(State["hostname"]),
                ["version"] = Clone(State["version"]),
                ["cpu"] = Clone(State["cpu"]),
                ["mem"] = Clone(State["mem"]),
                ["disk"] = Clone(State["disk"])
            });
        }

        /// <summary>The device restarts: every session it held ends.</summary>
        private Reply Reboot(Request request)
        {
            Sessions().Clear();
            return Ok(null);
        }

        private Reply Sources(Request request)
        {
            JsonArray groups = new JsonArray();
            foreach (JsonNode group in State["groups"].AsArray())
            {
                JsonArray streams = new JsonArray();
                foreach (JsonNode stream in group["streams"].AsArray())
                {
                    streams.Add(new JsonObject
                    {
                        ["id"] = Clone(stream["id"]),
                        ["name"] = Clone(stream["name"]),
                        ["type"] = Clone(stream["type"]),
                        ["status"] = Clone(stream["status"])
                    });
                }
                groups.Add(new JsonObject { ["id"] = Clone(group["id"]), ["name"] = Clone(group["name"]), ["streams"] = streams });
            }
            return Ok(groups);
        }

        /// <summary>Appends the stream to the preview list under the next free id.</summary>
        private Reply AddPreview(Request request)
        {
            JsonNode to = request.BodyObject["to"];
            JsonNode stream = to == null ? null : Stream(to["stream_id"]);
            if (stream == null)
            {
                return Refused("3");
            }
            int next = 1;
            foreach (JsonNode entry in Preview())
            {
                next = System.Math.Max(next, Number(entry["id"], 0) + 1);
            }
            Preview().Add(new JsonObject
            {
                ["id"] = next,
                ["stream_id"] = Clone(stream["id"]),
                ["stream_name"] = Clone(stream["name"]),
                ["status"] = Clone(stream["status"]),
                ["type"] = Clone(stream["type"]),
                ["resolution"] = Clone(stream["resolution"])
            });
            return Ok(null);
        }

        private Reply RemovePreview(Request request)
        {
            JsonNode entry = Find(Preview(), "id", request.BodyObject["pos_id"]);
            if (entry == null)
            {
                return Refused("3");
            }
            Preview().Remove(entry);
            return Ok(null);
        }

        private Reply Outputs(Request request)
        {
            JsonArray rows = new JsonArray();
            foreach (JsonNode output in State["outputs"].AsArray())
            {
                rows.Add(new JsonObject { ["id"] = Clone(output["id"]), ["res_name"] = Clone(output["res_name"]) });
            }
            return Ok(rows);
        }

        /// <summary>The canvas of the output named by the output_id query parameter.</summary>
        private Reply Canvas(Request request)
        {
            JsonNode output = Output(JsonValue.Create(request.Query("output_id")));
            if (output == null)
            {
                return Refused("3");
            }
            return Ok(Clone(output["canvas"]));
        }

        /// <summary>Shows the layout on the output's canvas with layout_count empty windows.</summary>
        private Reply SelectLayout(Request request)
        {
            JsonNode output = Output(request.BodyObject["output_id"]);
            JsonNode layout = Find(State["layouts"].AsArray(), "layout_id", request.BodyObject["layout_id"]);
            if (output == null || layout == null)
            {
                return Refused("3");
            }
            JsonArray windows = new JsonArray();
            for (int id = 1; id <= Number(layout["layout_count"], 0); id++)
            {
                windows.Add(Empty(new JsonObject { ["id"] = id }));
            }
            output["canvas"] = new JsonObject { ["layout_id"] = Clone(layout["layout_id"]), ["position"] = windows };
            return Ok(null);
        }

        private Reply SetSource(Request request)
        {
            JsonNode to = request.BodyObject["to"] ?? new JsonObject();
            JsonNode output = Output(to["output_id"]);
            JsonNode window = output == null ? null : Find(output["canvas"]["position"].AsArray(), "id", to["pos_id"]);
            JsonNode stream = Stream(to["stream_id"]);
            if (window == null || stream == null)
            {
                return Refused("3");
            }
            if (to["layout_id"] != null && Id(to["layout_id"]) != Id(output["canvas"]["layout_id"]))
            {
                return Refused("4");
            }
            window["enable"] = true;
            window["stream_id"] = Clone(stream["id"]);
            window["stream_name"] = Clone(stream["name"]);
            window["resolution"] = Clone(stream["resolution"]);
            window["status"] = Clone(stream["status"]);
            return Ok(null);
        }

        private Reply RemoveSource(Request request)
        {
            JsonNode output = Output(request.BodyObject["output_id"]);
            JsonNode window = output == null ? null : Find(output["canvas"]["position"].AsArray(), "id", request.BodyObject["pos_id"]);
            if (window == null)
            {
                return Refused("3");
            }
            Empty(window);
            return Ok(null);
        }

        private static JsonNode Empty(JsonNode window)
        {
            window["enable"] = false;
            window["stream_id"] = "";
            window["stream_name"] = "";
            window["resolution"] = "";
            window["status"] = 0;
            return window;
        }

        private JsonNode Output(JsonNode id)
        {
            return Find(State["outputs"].AsArray(), "id", id);
        }

        private JsonNode Stream(JsonNode id)
        {
            foreach (JsonNode group in State["groups"].AsArray())
            {
                JsonNode stream = Find(group["streams"].AsArray(), "id", id);
                if (stream != null)
                {
                    return stream;
                }
            }
            return null;
        }

        private JsonArray Preview()
        {
            return State["preview"].AsArray();
        }

        /// <summary>The first row whose key has the same id as id (1 and "1" are the same), or null.</summary>
        private static JsonNode Find(JsonArray rows, string key, JsonNode id)
        {
            string wanted = Id(id);
            if (wanted.Length == 0)
            {
                return null;
            }
            foreach (JsonNode row in rows)
            {
                if (row != null && Id(row[key]) == wanted)
                {
                    return row;
                }
            }
            return null;
        }

        private static Reply Ok(JsonNode data)
        {
            return Reply.Json(new JsonObject { ["result"] = "ok", ["data"] = data });
        }

        private static Reply Refused(string code)
        {
            return Reply.Json(new JsonObject { ["result"] = "error", ["code"] = code, ["msg"] = code == "4" ? "Layout changed" : "No such item" });
        }

        private static string Text(JsonNode node)
        {
            return node != null && node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : string.Empty;
        }

        /// <summary>A whole number, or fallback for anything else.</summary>
        private static int Number(JsonNode node, int fallback)
        {
            int value;
            return node is JsonValue && node.GetValueKind() == JsonValueKind.Number && node.AsValue().TryGetValue(out value) ? value : fallback;
        }
    }
}
