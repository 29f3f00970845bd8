// Stand-in for the CubeR1 device family: its HTTP/JSON API over the state document. It is not a device.
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceStandIn
{
    /// <summary>
    /// The recorder under /api/r1. Replies are {"result":"ok","data":X} or {"result":"error"};
    /// the session travels as the JSON text {"token","username"} in the "app" header, and a token
    /// the device does not hold (State.sessions) gets {"msg":"Token_Error"}. The layout rows live
    /// in State.channels (one per position), their sources in State.discs.
    /// </summary>
    public sealed class CubeR1Device : Family
    {
        /// <summary>
        /// Each route reads or rewrites the shared state JSON in place and wraps its result as ok
        /// with data, or as error. Login passes the credentials to CheckLogin and returns the token
        /// from NewToken, and Authorized matches the app header's token and username against the
        /// stored session. Recording state comes from the channel rows. A bulk stop sets
        /// savingReads to 2 and each status read takes one off, so the next two reads report
        /// is_saving 1 and the third reports 0. Layout works out each duration from startedAt, so
        /// 3725 seconds shows as 01:02:05.
        /// </summary>
        private const string Root = "/api/r1";

        public CubeR1Device(JsonObject state) : base(state)
        {
            Post(Root + "/users/login.json", Login, open: true);
            Get(Root + "/firmware/get.json", delegate(Request r) { return Ok(Clone(State["firmware"])); });
            Get(Root + "/system/getHostname.json", delegate(Request r) { return Ok(new JsonObject { ["hostname"] = (string)State["hostname"] }); });
            Get(Root + "/performance/getSys.json", delegate(Request r) { return Ok(Clone(State["performance"])); });
            Get(Root + "/record/getRecStatus.json", RecordStatus);
            Post(Root + "/record/setRecStatus.json", SetRecordStatus);
            Get(Root + "/record/getMode", delegate(Request r) { return Ok(Clone(State["record"]["mode"])); });
            Get(Root + "/record/getinfo.json", delegate(Request r) { return Ok(Clone(State["record"]["info"])); });
            Post(Root + "/record/setSingleRec", SetChannelRecord);
            Get(Root + "/output/get.json", Layout);
            Post(Root + "/layout/setLayout.json", SetLayout);
            Get(Root + "/layout/icon.json", delegate(Request r) { return Ok(Clone(State["layoutIcons"])); });
            Post(Root + "/output/setSource.json", SetSource);
            Post(Root + "/output/remove.json", RemoveSource);
            Post(Root + "/output/setName.json", SetName);
            Get(Root + "/source/list.json", delegate(Request r) { return Ok(Clone(State["discs"])); });
            Get(Root + "/storage/getStoInfo.json", delegate(Request r) { return Ok(Clone(State["storage"])); });
        }

        protected override bool Authorized(Request request)
        {
            JsonObject app = request.HeaderObject("app");
            JsonObject session = app == null ? null : Session(Text(app["token"]));
            if (session != null && Text(session["username"]) == Text(app["username"]))
            {
                return true;
            }
            return false;
        }

        protected override Reply AuthFailure()
        {
            return Reply.Json(new JsonObject { ["msg"] = "Token_Error" });
        }

        private Reply Login(Request request)
        {
            string user = Text(request.BodyObject["username"]);
            if (!CheckLogin(user, Text(request.BodyObject["password"])))
            {
                return Refused();
            }
            string token = NewToken(new JsonObject { ["username"] = user });
            return Ok(new JsonObject { ["token"] = token, ["username"] = user });
        }

        /// <summary>After a stop the recorder reports is_saving for State.record.savingReads reads.</summary>
        private Reply RecordStatus(Request request)
        {
            bool recording = false;
            foreach (JsonNode channel in Channels())
            {
                recording |= Number(channel["isRecording"], 0) == 1;
            }
            int savingReads = Number(State["record"]["savingReads"], 0);
            if (savingReads > 0)
            {
                State["record"]["savingReads"] = savingReads - 1;
            }
            return Ok(new JsonObject { ["isRecording"] = recording ? 1 : 0, ["is_saving"] = savingReads > 0 ? 1 : 0 });
        }

        /// <summary>Starts every channel that has a source, or stops them all.</summary>
        private Reply SetRecordStatus(Request request)
        {
            JsonNode wanted = request.BodyObject["isRecording"];
            if (wanted == null || (wanted.GetValueKind() != JsonValueKind.True && wanted.GetValueKind() != JsonValueKind.False))
            {
                return Refused();
            }
            bool start = wanted.GetValue<bool>();
            bool changed = false;
            foreach (JsonNode channel in Channels())
            {
                bool hasSource = Text(channel["stream_id"]).Length > 0;
                bool recording = Number(channel["isRecording"], 0) == 1;
                if ((start && hasSource && !recording) || (!start && recording))
                {
                    Record(channel, start);
                    changed = true;
                }
            }
            if (start && !changed && !HasSource())
            {
                return Refused();
            }
            if (!start && changed)
            {
                State["record"]["savingReads"] = 2;
            }
            return Ok(null);
        }

        private Reply SetChannelRecord(Request request)
        {
            JsonNode channel = Channel(request.BodyObject["id"]);
            int data = Number(request.BodyObject["data"], -1);
            if (channel == null || data < 0 || data > 1 || (data == 1 && Text(channel["stream_id"]).Length == 0))
            {
                return Refused();
            }
            if (Number(channel["isRecording"], 0) != data)
            {
                Record(channel, data == 1);
            }
            return Ok(null);
        }

        private Reply Layout(Request request)
        {
            JsonArray rows = new JsonArray();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JsonArray channels = Channels();
            for (int i = 0; i < channels.Count; i++)
            {
                JsonNode channel = channels[i];
                bool recording = Number(channel["isRecording"], 0) == 1;
                long seconds = recording ? Math.Max(0, now - (long)channel["startedAt"]) : 0;
                rows.Add(new JsonObject
                {
                    ["id"] = i,
                    ["name"] = Text(channel["name"]),
                    ["stream_id"] = Text(channel["stream_id"]),
                    ["ip"] = Text(channel["ip"]),
                    ["disc_id"] = Text(channel["disc_id"]),
                    ["isRecording"] = recording ? 1 : 0,
                    ["recordingDuration"] = string.Format("{0:00}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60)
                });
            }
            return Ok(new JsonObject { ["layout_id"] = Clone(State["layout_id"]), ["layout_number"] = channels.Count, ["layout"] = rows });
        }

        /// <summary>Rebuilds the rows for 1, 4 or 9 channels; rows that exist at a position are kept.</summary>
        private Reply SetLayout(Request request)
        {
            int id = Number(request.BodyObject["layout_id"], 0);
            int count = Number(request.BodyObject["layout_number"], 0);
            if (!((id == 1 && count == 1) || (id == 2 && count == 4) || (id == 3 && count == 9)))
            {
                return Refused();
            }
            JsonArray old = Channels();
            JsonArray rows = new JsonArray();
            for (int i = 0; i < count; i++)
            {
                rows.Add(i < old.Count ? Clone(old[i]) : new JsonObject
                {
                    ["name"] = "Channel " + (i + 1),
                    ["stream_id"] = "",
                    ["ip"] = "",
                    ["disc_id"] = "",
                    ["disc_name"] = "",
                    ["isRecording"] = 0,
                    ["startedAt"] = 0L
                });
            }
            State["layout_id"] = id;
            State["layout_number"] = count;
            State["channels"] = rows;
            return Ok(null);
        }

        private Reply SetSource(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonNode channel = Channel(body["position"]);
            if (channel == null || Text(body["stream_id"]).Length == 0)
            {
                return Refused();
            }
            foreach (string key in new[] { "stream_id", "ip", "disc_id", "disc_name" })
            {
                channel[key] = Text(body[key]);
            }
            return Ok(null);
        }

        private Reply RemoveSource(Request request)
        {
            JsonNode channel = Channel(request.BodyObject["position"]);
            if (channel == null)
            {
                return Refused();
            }
            foreach (string key in new[] { "stream_id", "ip", "disc_id", "disc_name" })
            {
                channel[key] = "";
            }
            return Ok(null);
        }

        private Reply SetName(Request request)
        {
            JsonNode channel = Channel(request.BodyObject["position"]);
            string name = Text(request.BodyObject["name"]);
            if (channel == null || name.Length == 0)
            {
                return Refused();
            }
            channel["name"] = name;
            return Ok(null);
        }

        private static void Record(JsonNode channel, bool start)
        {
            channel["isRecording"] = start ? 1 : 0;
            channel["startedAt"] = start ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0L;
        }

        private bool HasSource()
        {
            foreach (JsonNode channel in Channels())
            {
                if (Text(channel["stream_id"]).Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The row at a position of the current layout, or null.</summary>
        private JsonNode Channel(JsonNode position)
        {
            int index = Number(position, -1);
            JsonArray channels = Channels();
            return index >= 0 && index < channels.Count ? channels[index] : null;
        }

        private JsonArray Channels()
        {
            return State["channels"].AsArray();
        }

        private static Reply Ok(JsonNode data)
        {
            return Reply.Json(new JsonObject { ["result"] = "ok", ["data"] = data });
        }

        private static Reply Refused()
        {
            return Reply.Json(new JsonObject { ["result"] = "error" });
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
