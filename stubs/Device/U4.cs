// Stand-in for the U4 device family: its HTTP/JSON API over the state document. It is not a device.
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceStandIn
{
    /// <summary>
    /// The single-window output dock under /api/v1. Replies are HTTP 200 {"code":0,"msg","data"};
    /// a refused request gets its business code instead: 400 (bad or unknown value), 404 (no such
    /// preset, stream, group or route), 4011 (a 3840/2560-wide mode on an interface that does not
    /// own 4K) and 429 for every write while State.busy is true. A wrong login gets code 401. Unless
    /// State.auth_enabled is false, every other request carries the raw token in Authorization; a
    /// token the device does not hold (State.sessions) or whose expires_at has passed gets HTTP 401.
    /// The window shows State.output.stream_id (a stream in a group of State.sources), presets live
    /// in State.presets, the USB/HDMI/DP rows in State.interfaces and the 4K owner in State.four_k.
    /// </summary>
    public sealed class U4Device : Family
    {
        private static readonly string[] Resolutions = { "auto", "3840x2160p60", "3840x2160p50", "2560x1440p60", "1920x1080p60", "1920x1080p50", "1280x720p60", "1280x720p50" };
        private static readonly string[] ColorSamplings = { "YCbCr 4:2:0", "YCbCr 4:2:2", "YCbCr 4:4:4", "RGB" };

        public U4Device(JsonObject state) : base(state)
        {
            Get("/api/v1/auth/get-auth-enabled", delegate(Request r) { return Ok(new JsonObject { ["enabled"] = AuthEnabled() }); }, open: true);
            Post("/api/v1/auth/login", Login, open: true);
            Get("/api/v1/system/get-system-info", delegate(Request r) { return Ok(Clone(State["system"])); });
            Get("/api/v1/system/get-hostname", delegate(Request r) { return Ok(new JsonObject { ["hostname"] = Clone(State["hostname"]) }); });
            Write("/api/v1/system/modify-hostname", SetHostname);
            Write("/api/v1/system/reboot", Restart);
            Write("/api/v1/system/factory-reset", Restart);
            Get("/api/v1/output/list", delegate(Request r) { return Ok(new JsonArray(Window())); });
            Get("/api/v1/output/get", delegate(Request r) { return Ok(Window()); });
            Write("/api/v1/output/gain/set", SetGain);
            Get("/api/v1/source/groups/list", delegate(Request r) { return Ok(Clone(State["sources"])); });
            Write("/api/v1/source/streams/add", AddStream);
            Write("/api/v1/source/streams/modify", delegate(Request r) { return MergeRow(StreamsHolding(r.BodyObject["id"]), r.BodyObject); });
            Write("/api/v1/source/streams/remove", delegate(Request r) { return Remove(StreamsHolding(r.BodyObject["id"]), r.BodyObject["id"]); });
            Write("/api/v1/output/source/set", SetSource);
            Get("/api/v1/preset/list", Presets);
            Write("/api/v1/preset/load", LoadPreset);
            Write("/api/v1/preset/save", SavePreset);
            Write("/api/v1/preset/remove", delegate(Request r) { return Remove(State["presets"].AsArray(), r.BodyObject["id"]); });
            Get("/api/v1/output/interfaces/get", Interfaces);
            Write("/api/v1/output/interfaces/set", SetInterface);
            Get("/api/v1/output/4k-mode/get", delegate(Request r) { return Ok(new JsonObject { ["interface"] = Clone(State["four_k"]) }); });
            Write("/api/v1/output/4k-mode/set", SetFourK);
            Write("/api/v1/ptz/control", delegate(Request r) { State["ptz"] = Clone(r.BodyObject); return Ok(null); });
            Get("/api/v1/network/list", delegate(Request r) { return Ok(Clone(State["network"])); });
            Write("/api/v1/network/modify", delegate(Request r) { return MergeRow(State["network"].AsArray(), r.BodyObject); });
            Get("/api/v1/static-route/list", delegate(Request r) { return Ok(Clone(State["routes"])); });
            Write("/api/v1/static-route/add", AddRoute);
            Write("/api/v1/static-route/modify", delegate(Request r) { return MergeRow(State["routes"].AsArray(), r.BodyObject); });
            Write("/api/v1/static-route/remove", delegate(Request r) { return Remove(State["routes"].AsArray(), r.BodyObject["id"]); });
            Get("/api/v1/maintenance/get", delegate(Request r) { return Ok(Clone(State["maintenance"])); });
            Write("/api/v1/maintenance/modify", delegate(Request r) { Merge(State["maintenance"].AsObject(), r.BodyObject); return Ok(null); });
            Get("/api/v1/discovery/sources", delegate(Request r) { return Ok(Clone(State["discovery"]["sources"])); });
            Get("/api/v1/discovery/all", delegate(Request r) { return Ok(Clone(State["discovery"])); });
            Write("/api/v1/discovery/server/add", delegate(Request r) { State["discovery"]["servers"].AsArray().Add(Clone(r.BodyObject)); return Ok(null); });
        }

        protected override bool Authorized(Request request)
        {
            if (!AuthEnabled())
            {
                return true;
            }
            JsonObject session = Session(request.Header("Authorization"));
            return session != null && Number(session["expires_at"]) > Now();
        }

        protected override Reply AuthFailure()
        {
            return Reply.Json(new JsonObject { ["code"] = 401, ["msg"] = "unauthorized" }, 401);
        }

        /// <summary>A write: while the device is busy every write is refused with code 429.</summary>
        private void Write(string path, Func<Request, Reply> handler)
        {
            Post(path, delegate(Request r) { return IsTrue(State["busy"]) ? Refused(429, "device busy") : handler(r); });
        }

        /// <summary>The token is good for State.token_seconds (an hour unless set).</summary>
        private Reply Login(Request request)
        {
            if (!CheckLogin(Text(request.BodyObject["username"]), Text(request.BodyObject["password"])))
            {
                return Refused(401, "wrong user name or password");
            }
            double lifetime = State["token_seconds"] == null ? 3600 : Number(State["token_seconds"]);
            long expiresAt = Now() + (long)lifetime;
            string token = NewToken(new JsonObject { ["expires_at"] = expiresAt });
            return Ok(new JsonObject { ["token"] = token, ["expires_at"] = expiresAt });
        }

        /// <summary>The device restarts: its uptime starts again and every session it held ends.</summary>
        private Reply Restart(Request request)
        {
            State["system"]["uptime"]["uptime"] = 0;
            Sessions().Clear();
            return Ok(null);
        }

        private Reply SetHostname(Request request)
        {
            string name = Text(request.BodyObject["hostname"]);
            if (string.IsNullOrEmpty(name))
            {
                return Refused(400, "hostname is required");
            }
            State["hostname"] = name;
            return Ok(null);
        }

        /// <summary>Output window 1 with the current stream at position 0 (no position when empty).</summary>
        private JsonObject Window()
        {
            JsonNode output = State["output"];
            JsonArray position = new JsonArray();
            JsonNode stream = Stream(output["stream_id"]);
            if (stream != null)
            {
                position.Add(new JsonObject
                {
                    ["pos_id"] = 0,
                    ["stream_id"] = Clone(stream["id"]),
                    ["stream_name"] = Clone(stream["name"]),
                    ["stream_url"] = Clone(stream["url"]),
                    ["status"] = Clone(stream["status"]),
                    ["resolution"] = Clone(stream["resolution"]),
                    ["frame_rate"] = Clone(stream["frame_rate"]),
                    ["codec"] = Clone(stream["codec"]),
                    ["bitrate"] = Clone(stream["bitrate"]),
                    ["audio_sampling"] = Clone(stream["audio_sampling"]),
                    ["audio_channels"] = Clone(stream["audio_channels"]),
                    ["source_type"] = Clone(stream["type"])
                });
            }
            return new JsonObject { ["id"] = "1", ["gain"] = Clone(output["gain"]), ["preset_id"] = Clone(output["preset_id"]), ["position"] = position };
        }

        private Reply SetGain(Request request)
        {
            JsonNode gain = request.BodyObject["gain"];
            if (Id(request.BodyObject["output_id"]) != "1" || !IsNumber(gain) || Number(gain) < -40 || Number(gain) > 20)
            {
                return Refused(400, "gain must be a number from -40 to 20 on output 1");
            }
            State["output"]["gain"] = Clone(gain);
            return Ok(null);
        }

        /// <summary>Shows the stream in the window; the window no longer shows a preset.</summary>
        private Reply SetSource(Request request)
        {
            JsonNode stream = Stream(request.BodyObject["stream_id"]);
            if (Id(request.BodyObject["output_id"]) != "1" || Id(request.BodyObject["pos_id"]) != "0" || stream == null)
            {
                return Refused(400, "unknown output, position or stream");
            }
            State["output"]["stream_id"] = Clone(stream["id"]);
            State["output"]["preset_id"] = 0;
            return Ok(null);
        }

        /// <summary>Each preset with the status of its stream (0 when the stream is gone).</summary>
        private Reply Presets(Request request)
        {
            JsonArray rows = new JsonArray();
            foreach (JsonNode preset in State["presets"].AsArray())
            {
                JsonNode stream = Stream(preset["stream_id"]);
                rows.Add(new JsonObject
                {
                    ["id"] = Clone(preset["id"]),
                    ["name"] = Clone(preset["name"]),
                    ["stream_id"] = Clone(preset["stream_id"]),
                    ["status"] = stream == null ? JsonValue.Create(0) : Clone(stream["status"])
                });
            }
            return Ok(rows);
        }

        private Reply LoadPreset(Request request)
        {
            JsonNode preset = Find(State["presets"].AsArray(), request.BodyObject["id"]);
            if (preset == null)
            {
                return Refused(404, "preset not found");
            }
            State["output"]["stream_id"] = Clone(preset["stream_id"]);
            State["output"]["preset_id"] = Clone(preset["id"]);
            return Ok(null);
        }

        /// <summary>Stores the given stream (or the one on show) under the id, replacing any preset there.</summary>
        private Reply SavePreset(Request request)
        {
            JsonObject body = request.BodyObject;
            double id = Number(body["id"]);
            if (!IsNumber(body["id"]) || id != Math.Floor(id) || id < 1 || id > 100)
            {
                return Refused(400, "preset id must be 1-100");
            }
            JsonNode stream = Stream(body["stream_id"] ?? State["output"]["stream_id"]);
            if (stream == null)
            {
                return Refused(400, "unknown stream");
            }
            JsonArray presets = State["presets"].AsArray();
            JsonNode old = Find(presets, body["id"]);
            if (old != null)
            {
                presets.Remove(old);
            }
            presets.Add(new JsonObject
            {
                ["id"] = (int)id,
                ["name"] = Text(body["name"]) ?? "Preset " + id.ToString(CultureInfo.InvariantCulture),
                ["stream_id"] = Clone(stream["id"])
            });
            return Ok(null);
        }

        /// <summary>The stored rows; HDMI and DP compute what they actually send from the 4K owner.</summary>
        private Reply Interfaces(Request request)
        {
            JsonArray rows = new JsonArray();
            foreach (JsonNode stored in State["interfaces"].AsArray())
            {
                JsonObject row = Clone(stored).AsObject();
                if (Text(row["id"]) != "USB")
                {
                    row["actual_resolution"] = Actual(row);
                }
                rows.Add(row);
            }
            return Ok(rows);
        }

        /// <summary>
        /// Nothing when disconnected; auto gives 4K on the owner and 1080p60 elsewhere, and a
        /// 3840/2560-wide mode left on an interface that lost 4K falls back to 1080p60.
        /// </summary>
        private string Actual(JsonObject row)
        {
            if (!IsTrue(row["connected"]))
            {
                return string.Empty;
            }
            bool owner = Text(row["id"]) == Text(State["four_k"]);
            string configured = Text(row["resolution"]);
            if (configured == "auto")
            {
                return owner ? "3840x2160p60" : "1920x1080p60";
            }
            return FourKWide(configured) && !owner ? "1920x1080p60" : configured;
        }

        /// <summary>Checks every given field first, then merges them into that interface's row.</summary>
        private Reply SetInterface(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonNode row = Find(State["interfaces"].AsArray(), body["id"]);
            if (row == null || Id(body["output_id"]) != "1")
            {
                return Refused(400, "unknown interface or output");
            }
            bool usb = Text(row["id"]) == "USB";
            string resolution = Text(body["resolution"]);
            string color = Text(body["color_sampling"]);
            if (body["resolution"] != null && (usb || Array.IndexOf(Resolutions, resolution) < 0))
            {
                return Refused(400, "unsupported resolution");
            }
            if (body["color_sampling"] != null && (usb || Array.IndexOf(ColorSamplings, color) < 0))
            {
                return Refused(400, "unsupported color sampling");
            }
            if (body["audio_enable"] != null && !IsBoolean(body["audio_enable"]))
            {
                return Refused(400, "audio_enable must be a boolean");
            }
            if (FourKWide(resolution) && Text(row["id"]) != Text(State["four_k"]))
            {
                return Refused(4011, "interface does not own 4K output");
            }
            foreach (string key in new[] { "resolution", "color_sampling", "audio_enable" })
            {
                if (body[key] != null)
                {
                    row[key] = Clone(body[key]);
                }
            }
            return Ok(null);
        }

        private Reply SetFourK(Request request)
        {
            string target = Text(request.BodyObject["interface"]);
            if (target != "HDMI" && target != "DP")
            {
                return Refused(400, "interface must be HDMI or DP");
            }
            State["four_k"] = target;
            return Ok(null);
        }

        /// <summary>Adds the route under the next free id unless it names one.</summary>
        private Reply AddRoute(Request request)
        {
            JsonArray routes = State["routes"].AsArray();
            JsonObject route = Clone(request.BodyObject).AsObject();
            if (route["id"] == null)
            {
                int next = 1;
                foreach (JsonNode existing in routes)
                {
                    next = Math.Max(next, (int)Number(existing["id"]) + 1);
                }
                route["id"] = next;
            }
            routes.Add(route);
            return Ok(null);
        }

        /// <summary>
        /// Adds the stream (offline until it is seen) to the group named by group_id, or to the only
        /// group, under the next free "sN" id unless it names one no other stream has.
        /// </summary>
        private Reply AddStream(Request request)
        {
            JsonArray groups = State["sources"].AsArray();
            JsonObject stream = new JsonObject { ["status"] = 0, ["resolution"] = "", ["frame_rate"] = "", ["codec"] = "", ["bitrate"] = 0, ["audio_sampling"] = 0, ["audio_channels"] = 0 };
            Merge(stream, request.BodyObject);
            JsonNode group = stream["group_id"] == null && groups.Count == 1 ? groups[0] : Find(groups, stream["group_id"]);
            if (group == null)
            {
                return Refused(404, "no such source group");
            }
            stream.Remove("group_id");
            if (stream["id"] != null && Stream(stream["id"]) != null)
            {
                return Refused(400, "stream id already in use");
            }
            if (stream["id"] == null)
            {
                int next = 1;
                foreach (JsonNode each in groups)
                {
                    foreach (JsonNode existing in each["streams"].AsArray())
                    {
                        int number;
                        if (Id(existing["id"]).StartsWith("s", StringComparison.Ordinal) && int.TryParse(Id(existing["id"]).Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out number))
                        {
                            next = Math.Max(next, number + 1);
                        }
                    }
                }
                stream["id"] = "s" + next.ToString(CultureInfo.InvariantCulture);
            }
            group["streams"].AsArray().Add(stream);
            return Ok(new JsonObject { ["id"] = Clone(stream["id"]) });
        }

        /// <summary>The streams of the group that holds the stream, or an empty list.</summary>
        private JsonArray StreamsHolding(JsonNode id)
        {
            foreach (JsonNode group in State["sources"].AsArray())
            {
                JsonArray streams = group["streams"].AsArray();
                if (Find(streams, id) != null)
                {
                    return streams;
                }
            }
            return new JsonArray();
        }

        /// <summary>Merges the body into the row with its id; without an id, into the only row.</summary>
        private static Reply MergeRow(JsonArray rows, JsonObject body)
        {
            JsonNode row = body["id"] == null && rows.Count == 1 ? rows[0] : Find(rows, body["id"]);
            if (row == null)
            {
                return Refused(404, "no such entry");
            }
            Merge(row.AsObject(), body);
            return Ok(null);
        }

        private static Reply Remove(JsonArray rows, JsonNode id)
        {
            JsonNode row = Find(rows, id);
            if (row == null)
            {
                return Refused(404, "no such entry");
            }
            rows.Remove(row);
            return Ok(null);
        }

        private JsonNode Stream(JsonNode id)
        {
            foreach (JsonNode group in State["sources"].AsArray())
            {
                JsonNode stream = Find(group["streams"].AsArray(), id);
                if (stream != null)
                {
                    return stream;
                }
            }
            return null;
        }

        private bool AuthEnabled()
        {
            return State["auth_enabled"] == null || IsTrue(State["auth_enabled"]);
        }

        private static bool FourKWide(string resolution)
        {
            return resolution != null && (resolution.StartsWith("3840", StringComparison.Ordinal) || resolution.StartsWith("2560", StringComparison.Ordinal));
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>The first row whose "id" is the same as id (1 and "1" are the same), or null.</summary>
        private static JsonNode Find(JsonArray rows, JsonNode id)
        {
            string wanted = Id(id);
            if (wanted.Length == 0)
            {
                return null;
            }
            foreach (JsonNode row in rows)
            {
                if (row != null && Id(row["id"]) == wanted)
                {
                    return row;
                }
            }
            return null;
        }

        private static Reply Ok(JsonNode data)
        {
            return Reply.Json(new JsonObject { ["code"] = 0, ["msg"] = "ok", ["data"] = data });
        }

        private static Reply Refused(int code, string message)
        {
            return Reply.Json(new JsonObject { ["code"] = code, ["msg"] = message });
        }

        private static string Text(JsonNode node)
        {
            return node != null && node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : null;
        }

        private static bool IsNumber(JsonNode node)
        {
            return node != null && node.GetValueKind() == JsonValueKind.Number;
        }

        private static bool IsBoolean(JsonNode node)
        {
            return node != null && (node.GetValueKind() == JsonValueKind.True || node.GetValueKind() == JsonValueKind.False);
        }

        private static bool IsTrue(JsonNode node)
        {
            return node != null && node.GetValueKind() == JsonValueKind.True;
        }

        /// <summary>A JSON number as a double, or NaN for anything else.</summary>
        private static double Number(JsonNode node)
        {
            return IsNumber(node) ? double.Parse(node.ToJsonString(), CultureInfo.InvariantCulture) : double.NaN;
        }
    }
}
