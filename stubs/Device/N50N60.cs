// Stand-in for the N50N60 device family: its HTTP/JSON API over the state document. It is not a device.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceStandIn
{
    /// <summary>
    /// Replies use the envelope {"result":"ok","msg","data"}; a refused request gets
    /// {"result":"error","msg"} and a wrong login or token {"result":"auth-failed","msg"}. Login
    /// hands out a token that later requests carry raw in "Authorization"; the tokens live in
    /// State.sessions, so a test can end every session by clearing it. The codec WebSocket pushes
    /// the encoders' runtime every 2 s while the device encodes.
    /// </summary>
    public sealed class N50N60Device : EncoderDecoderFamily
    {
        public N50N60Device(JsonObject state) : base(state)
        {
            Get("/api/systemctrl/users/auth_info_get", delegate(Request r) { return Ok(null); }, open: true);
            Post("/api/systemctrl/users/login", delegate(Request r) { return Login(r, "username"); }, open: true);
            Get("/api/systemctrl/system/getSystemInfo", SystemInfo);
            Get("/api/systemctrl/system/getHostname", delegate(Request r) { return Ok(new JsonObject { ["hostname"] = Clone(State["hostname"]) }); });
            Get("/api/systemctrl/system/setHostname", SetHostname);
            Get("/api/systemctrl/system/reboot", delegate(Request r) { State["system"]["persisTime"]["uptime"] = 0; return Ok(null); });
            Post("/api/systemctrl/system/reFactory", delegate(Request r) { FactoryReset(); State["system"]["persisTime"]["uptime"] = 0; return Ok(null); });
            Get("/api/systemctrl/system_maintenance/get", delegate(Request r) { return Ok(Clone(State["maintenance"])); });
            Post("/api/systemctrl/system_maintenance/set", delegate(Request r) { Merge((JsonObject)State["maintenance"], r.BodyObject); return Ok(null); });
            Get("/api/networkmanager/network/GetEthernets", delegate(Request r) { return Ok(Clone(State["network"])); });
            Post("/api/networkmanager/network/SetEthernets", SetEthernet);
            Get("/api/networkmanager/network/GetLinkinfo", delegate(Request r) { return Ok(Clone(State["links"])); });
            Get("/api/talk/queryLocalDeviceSerial", delegate(Request r) { return Reply.Json(new JsonObject { ["result"] = "ok", ["msg"] = new JsonObject { ["serial"] = Clone(State["system"]["version"]["serialNumber"]) } }); });
            Get("/api/networkmanager/static/routing/get", delegate(Request r) { return Ok(Clone(State["routes"])); });
            Post("/api/networkmanager/static/routing/add", AddRoute);
            Post("/api/networkmanager/static/routing/modify", delegate(Request r) { return Change(List("routes"), r.BodyObject, false); });
            Post("/api/networkmanager/static/routing/del", delegate(Request r) { return Change(List("routes"), r.BodyObject, true); });
            Get("/api/codec/ptz/getPtzInfo", delegate(Request r) { return Ok(Clone(State["ptz"])); });
            Get("/api/codec/ptz/ptzControl", PtzControl);

            Get("/api/codec/mode/get", delegate(Request r) { return Ok(new JsonObject { ["mode"] = Clone(State["mode"]) }); });
            Post("/api/codec/mode/set", SetMode);
            Get("/api/codec/encoders/get_encode", delegate(Request r) { return Ok(new JsonObject { ["encode_mode"] = Clone(State["encode_mode"]) }); });
            Post("/api/codec/encoders/choose_encode", ChooseEncode);
            Get("/api/codec/encoders/list", delegate(Request r) { return Ok(Clone(State["encode_modes"])); });
            foreach (string encoder in new[] { "main_full", "main", "multi_protocol" })
            {
                Post("/api/codec/encoder/" + encoder + "/get_capture", delegate(Request r) { return Ok(Clone(State["capture"])); });
            }
            foreach (string stream in new[] { "hb", "hx" })
            {
                string name = stream;
                string ndi = stream == "hb" ? "/api/codec/streams/main_full/ndi-full" : "/api/codec/streams/main/ndi-hx";
                string video = stream == "hb" ? "/api/codec/encoder/main_full" : "/api/codec/encoder/main";
                Get(ndi + "/get", delegate(Request r) { return Ok(Clone(State["ndi_" + name])); });
                Post(ndi + "/set", delegate(Request r) { Merge((JsonObject)State["ndi_" + name], r.BodyObject); return Ok(null); });
                Get(ndi + "/get_dynamic_state", delegate(Request r) { return Ok(Clone(State["status_" + name])); });
                Post(video + "/get", delegate(Request r) { return Ok(VideoEncoder(name)); });
                Post(video + "/set", delegate(Request r) { Merge((JsonObject)State["video_" + name], r.BodyObject); return Ok(null); });
            }
            Post("/api/codec/encoder/multi_protocol/get", delegate(Request r) { return Ok(Clone(State["net"])); });
            Post("/api/codec/encoder/multi_protocol/set", delegate(Request r) { State["net"] = Clone(r.BodyObject); return Ok(null); });
            Get("/api/codec/audio/get", delegate(Request r) { return Ok(Clone(State["audio"])); });
            Post("/api/codec/audio/set", SetAudio);
            Get("/api/codec/audio/encode/list", delegate(Request r) { return Ok(Clone(State["audio_encoders"])); });
            Post("/api/codec/audio/encode/set", SetAudioEncoder);
            Get("/api/codec/streams/multi_protocol/list", delegate(Request r) { return Ok(Clone(State["streams"])); });
            Post("/api/codec/streams/multi_protocol/enable_stream", EnableStream);
            Post("/api/codec/streams/multi_protocol/stream", AddStream);
            Post("/api/codec/streams/multi_protocol/stream/set", delegate(Request r) { return Change(List("streams"), r.BodyObject, false); });
            Post("/api/codec/streams/multi_protocol/stream/delete", delegate(Request r) { return Change(List("streams"), r.BodyObject, true); });

            Get("/api/codec/decode/get", delegate(Request r) { return Ok(Clone(State["decode"])); });
            Get("/api/codec/decode/groups/list", delegate(Request r) { return Ok(Clone(State["sources"])); });
            Post("/api/codec/decode/add", Decode);
            Get("/api/codec/discovery/scan", Scan);
            Get("/api/codec/discovery/getDiscoveryServer", delegate(Request r) { return Ok(Clone(State["discovery_server"])); });
            Post("/api/codec/discovery/setDiscoveryServer", delegate(Request r) { Merge((JsonObject)State["discovery_server"], r.BodyObject); return Ok(null); });
            Post("/api/codec/decode/output_set", SetOutput);
            Post("/api/codec/decode/set_gain", delegate(Request r) { State["decode"]["output_audio_gain"] = Clone(r.BodyObject["gain"]); return Ok(null); });
            Get("/api/codec/preset/list", delegate(Request r) { return Ok(Clone(State["presets"])); });
            Post("/api/codec/preset/add_preset", SavePreset);
            Post("/api/codec/preset/remove", delegate(Request r) { return Change(List("presets"), r.BodyObject, true); });

            Get("/api/record/recording/get_recording_status", delegate(Request r) { return Ok(Clone(State["recording"])); });
            Post("/api/record/recording/enable", EnableRecording);
            Post("/api/record/record/settings", delegate(Request r) { Merge((JsonObject)State["recording"], r.BodyObject); return Ok(null); });

            Socket("/api_event/codec/websocket/ws", Codec);
        }

        protected override bool Authorized(Request request)
        {
            return IsToken(request.Header("Authorization"));
        }

        /// <summary>The parts of the system record that the query asks for (all of them without a query).</summary>
        private Reply SystemInfo(Request request)
        {
            JsonObject system = (JsonObject)State["system"];
            string[,] parts = { { "version", "version" }, { "cpu", "cpu" }, { "memory", "mem" }, { "disk", "disk" }, { "persisTime", "persisTime" }, { "temperature", "temperature" } };
            bool any = false;
            for (int i = 0; i < parts.GetLength(0); i++)
            {
                any |= request.Query(parts[i, 0]) == "true";
            }
            JsonObject reply = new JsonObject();
            for (int i = 0; i < parts.GetLength(0); i++)
            {
                if (!any || request.Query(parts[i, 0]) == "true")
                {
                    reply[parts[i, 1]] = Clone(system[parts[i, 1]]);
                }
            }
            return Ok(reply);
        }

        private Reply SetHostname(Request request)
        {
            string name = request.Query("name");
            if (string.IsNullOrEmpty(name))
            {
                return Error("Host name is required.");
            }
            State["hostname"] = name;
            return Ok(null);
        }

        /// <summary>Switches the work mode named in the query; the device answers a bare true.</summary>
        private Reply SetMode(Request request)
        {
            string mode = request.Query("mode");
            if (mode != "encoder" && mode != "decoder")
            {
                return Error("Unknown work mode: " + mode);
            }
            State["mode"] = mode;
            return Reply.Json(JsonValue.Create(true));
        }

        private Reply ChooseEncode(Request request)
        {
            string mode = Text(request.BodyObject["encode_mode"]);
            if (mode == null)
            {
                return Error("encode_mode is required.");
            }
            State["encode_mode"] = mode;
            return Ok(null);
        }

        /// <summary>The HX encoder's codec follows its mode_version: 2 is H.265, anything else H.264.</summary>
        private JsonObject VideoEncoder(string stream)
        {
            JsonObject encoder = (JsonObject)Clone(State["video_" + stream]);
            if (stream == "hx")
            {
                encoder["codec"] = Text(encoder["mode_version"]) == "2" ? "H.265" : "H.264";
            }
            return encoder;
        }

        private Reply SetAudio(Request request)
        {
            JsonNode source = request.BodyObject["source"];
            if (source == null)
            {
                return Error("source is required.");
            }
            State["audio"]["source"] = Clone(source);
            return Ok(null);
        }

        /// <summary>Merges "cfg" into the audio encoder whose id is "audio_id".</summary>
        private Reply SetAudioEncoder(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonObject encoder = Find(List("audio_encoders"), Text(body["audio_id"]));
            JsonObject cfg = body["cfg"] as JsonObject;
            if (encoder == null || cfg == null)
            {
                return Error("Unknown audio encoder or missing cfg.");
            }
            Merge(encoder, cfg);
            return Ok(null);
        }

        /// <summary>An enabled stream runs; a disabled one stops and loses its connections.</summary>
        private Reply EnableStream(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonObject stream = Find(List("streams"), Text(body["stream_id"]));
            if (stream == null)
            {
                return Error("Unknown stream: " + Text(body["stream_id"]));
            }
            bool enable = Flag(body["stream_enable"], false);
            stream["enable"] = enable;
            stream["status"] = enable ? "running" : "stopped";
            if (!enable)
            {
                stream["connections"] = 0;
            }
            return Ok(null);
        }

        private Reply AddStream(Request request)
        {
            JsonObject stream = (JsonObject)Clone(request.BodyObject);
            stream["id"] = NextId(List("streams")).ToString(CultureInfo.InvariantCulture);
            stream["enable"] = false;
            stream["status"] = "stopped";
            stream["connections"] = 0;
            List("streams").Add(stream);
            return Ok(new JsonObject { ["id"] = Clone(stream["id"]) });
        }

        /// <summary>Merges the body into the interface it names (eth0 when it names none).</summary>
        private Reply SetEthernet(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonObject ethernet = Find(List("network"), Text(body["name"]) ?? "eth0", "name");
            if (ethernet == null)
            {
                return Error("Unknown interface: " + Text(body["name"]));
            }
            Merge(ethernet, body);
            return Ok(null);
        }

        private Reply PtzControl(Request request)
        {
            JsonObject ptz = (JsonObject)State["ptz"];
            ptz["last_action"] = request.Query("action");
            if (request.Query("speed") != null)
            {
                ptz["speed"] = Number(JsonValue.Create(request.Query("speed")), 0);
            }
            return Ok(null);
        }

        /// <summary>
        /// {"id":n} recalls preset n: the decoder takes that preset's stream and preset_id n.
        /// {"stream_id":...} selects that source, and no preset is current then.
        /// </summary>
        private Reply Decode(Request request)
        {
            JsonObject body = request.BodyObject;
            string streamId = Text(body["stream_id"]);
            int presetId = -1;
            if (body["id"] != null)
            {
                JsonObject preset = Find(List("presets"), Text(body["id"]));
                if (preset == null || !Flag(preset["enable"], true))
                {
                    return Error("Preset " + Text(body["id"]) + " is empty.");
                }
                streamId = Text(preset["stream_id"]);
                presetId = (int)Number(preset["id"], -1);
            }
            JsonObject stream = null;
            foreach (JsonNode group in List("sources"))
            {
                stream = stream ?? Find(group["streams"] as JsonArray ?? new JsonArray(), streamId, "stream_id");
            }
            if (stream == null)
            {
                return Error("Unknown source: " + streamId);
            }
            JsonObject decode = (JsonObject)State["decode"];
            Merge(decode, stream);
            decode["preset_id"] = presetId;
            return Ok(null);
        }

        /// <summary>Merges the output record; the chosen output_resolution shows as is unless it is "auto".</summary>
        private Reply SetOutput(Request request)
        {
            JsonObject body = (JsonObject)Clone(request.BodyObject);
            JsonObject decode = (JsonObject)State["decode"];
            string resolution = Text(body["output_resolution"]);
            if (resolution != null)
            {
                decode["output_resolution_choose"] = resolution;
                body.Remove("output_resolution");
                if (resolution != "auto")
                {
                    decode["output_resolution"] = resolution;
                }
            }
            Merge(decode, body);
            return Ok(null);
        }

        /// <summary>The sources of every group that answer now.</summary>
        private Reply Scan(Request request)
        {
            JsonArray found = new JsonArray();
            foreach (JsonNode group in List("sources"))
            {
                foreach (JsonNode stream in group["streams"] as JsonArray ?? new JsonArray())
                {
                    if (Flag(stream["online"], false))
                    {
                        found.Add(Clone(stream));
                    }
                }
            }
            return Ok(found);
        }

        /// <summary>Stores preset "id" with the given fields; the stream defaults to the current source.</summary>
        private Reply SavePreset(Request request)
        {
            JsonObject body = request.BodyObject;
            int id = (int)Number(body["id"], -1);
            if (id < 0 || id > 99)
            {
                return Error("Preset id must be from 0 to 99.");
            }
            JsonArray presets = List("presets");
            JsonObject preset = Find(presets, id.ToString(CultureInfo.InvariantCulture));
            if (preset == null)
            {
                preset = new JsonObject { ["id"] = id, ["name"] = "Preset " + id, ["stream_id"] = Clone(State["decode"]["stream_id"]), ["enable"] = true };
                presets.Add(preset);
            }
            Merge(preset, body);
            return Ok(null);
        }

        private Reply EnableRecording(Request request)
        {
            JsonObject recording = (JsonObject)State["recording"];
            bool enable = Flag(request.BodyObject["enable"], false);
            if (enable && !Flag(recording["storage_ready"], false))
            {
                return Error("No storage for recording.");
            }
            recording["recording_status"] = enable;
            recording["status"] = enable ? "recording" : "stopped";
            return Ok(null);
        }

        /// <summary>Sends a codec frame every 2 s until the client closes; frames from the client (heartbeats) are ignored.</summary>
        private async Task Codec(WebSocket socket, CancellationToken aborted)
        {
            Task<bool> closed = Drain(socket, aborted);
            while (socket.State == WebSocketState.Open)
            {
                string frame;
                lock (Sync)
                {
                    frame = CodecFrame().ToJsonString();
                }
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, aborted);
                if (await Task.WhenAny(closed, Task.Delay(2000, aborted)) == closed)
                {
                    break;
                }
            }
            if (await closed && socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, aborted);
            }
        }

        /// <summary>Reads and ignores client frames; true when the client closed, false when the connection dropped.</summary>
        private static async Task<bool> Drain(WebSocket socket, CancellationToken aborted)
        {
            byte[] buffer = new byte[4096];
            try
            {
                while (true)
                {
                    WebSocketReceiveResult received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), aborted);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The runtime of the streams that encode_mode enables (none while decoding): hb with the
        /// PCM audio, hx and net with the AAC audio, plus the video and audio inputs.
        /// </summary>
        private JsonObject CodecFrame()
        {
            JsonObject video = new JsonObject(), audio = new JsonObject();
            JsonObject capture = (JsonObject)State["capture"], input = (JsonObject)State["audio"];
            string mode = Text(State["mode"]) == "encoder" ? Text(State["encode_mode"]) ?? "" : "";
            if (mode.Contains("hb"))
            {
                video["hb"] = VideoRuntime(VideoEncoder("hb"), State["status_hb"]["bitrate"], State["status_hb"]["connections"]);
                audio["pcm"] = AudioRuntime("PCM");
            }
            if (mode.Contains("hx"))
            {
                video["hx"] = VideoRuntime(VideoEncoder("hx"), State["status_hx"]["bitrate"], State["status_hx"]["connections"]);
                audio["aac"] = AudioRuntime("AAC");
            }
            if (mode.Contains("net"))
            {
                JsonObject net = (JsonObject)State["net"];
                double connections = 0;
                foreach (JsonNode stream in List("streams"))
                {
                    connections += Text(stream["status"]) == "running" ? Number(stream["connections"], 0) : 0;
                }
                JsonObject encoder = new JsonObject { ["codec"] = Text(net["mode"]) == "2" ? "H.265" : "H.264", ["yuv"] = Clone(net["yuv"]) };
                video["net"] = VideoRuntime(encoder, net["target_bitrate"], JsonValue.Create(connections));
                audio["aac"] = AudioRuntime("AAC");
            }
            return new JsonObject
            {
                ["video_encode"] = video,
                ["audio_encode"] = audio,
                ["video_source"] = new JsonObject
                {
                    ["source"] = Clone(capture["source"]), ["resolution"] = Clone(capture["src_resolution"]),
                    ["color_format"] = Clone(capture["color_format"]), ["color_depth"] = Clone(capture["color_depth"]),
                    ["color_space"] = Clone(capture["color_space"]), ["frame_rate"] = Clone(capture["real_fr"]), ["signal"] = Clone(capture["signal"])
                },
                ["audio_source"] = new JsonObject
                {
                    ["source"] = Clone(input["source"]), ["samplerate"] = Clone(input["samplerate"]),
                    ["channels"] = Clone(input["channels"]), ["signal"] = Clone(capture["signal"])
                }
            };
        }

        private JsonObject VideoRuntime(JsonObject encoder, JsonNode bitrate, JsonNode connections)
        {
            JsonObject capture = (JsonObject)State["capture"];
            return new JsonObject
            {
                ["resolution"] = Clone(capture["src_resolution"]), ["encode_type"] = Clone(encoder["codec"]),
                ["color_format"] = Clone(encoder["yuv"]), ["color_depth"] = Clone(encoder["color_depth"]),
                ["bitrate"] = Clone(bitrate), ["connection_num"] = Clone(connections), ["frame_rate"] = Clone(capture["real_fr"])
            };
        }

        private JsonObject AudioRuntime(string codec)
        {
            JsonObject encoder = Find(List("audio_encoders"), codec, "codec") ?? new JsonObject();
            return new JsonObject
            {
                ["samplerate"] = Clone(encoder["samplerate"]), ["channels"] = Clone(encoder["channels"]),
                ["bitrate"] = Clone(encoder["bitrate"]), ["gain"] = Clone(encoder["gain"]), ["mute"] = Clone(encoder["mute"])
            };
        }
    }
}
