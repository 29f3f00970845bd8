// Stand-in for the N5N6 device family: its HTTP/JSON API over the state document. It is not a device.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceStandIn
{
    /// <summary>
    /// Replies use the envelope {"result":"ok","msg","data"}; a refused request gets
    /// {"result":"error","msg"} and a wrong login or token {"result":"auth-failed","msg"}. Login
    /// hands out a token that later requests carry as "Cookie: token=..."; the tokens live in
    /// State.sessions, and clearing it ends every session as a restart of the device would.
    /// </summary>
    public sealed class N5N6Device : EncoderDecoderFamily
    {
        public N5N6Device(JsonObject state) : base(state)
        {
            Post("/api/user/authorize.json", delegate(Request r) { return Login(r, "user"); }, open: true);
            Get("/api/sys/system_info.json", SystemInfo);
            Get("/api/firmware/get.json", Firmware);
            Post("/api/device/get_hostname.json", delegate(Request r) { return Ok(new JsonObject { ["hostname"] = Clone(State["hostname"]) }); });
            Get("/api/sys/server_info.json", delegate(Request r) { return Ok(Clone(State["server"])); });
            Post("/api/sys/reboot.json", Reboot);
            Post("/api/sys/restore.json", delegate(Request r) { FactoryReset(); return Ok(null); });
            Get("/api/systemctrl/system_maintenance/get.json", delegate(Request r) { return Ok(Clone(State["maintenance"])); });
            Post("/api/systemctrl/system_maintenance/set.json", delegate(Request r) { Merge((JsonObject)State["maintenance"], r.BodyObject); return Ok(null); });
            Get("/api/network/get.json", delegate(Request r) { return Ok(Clone(State["network"])); });
            Post("/api/network/modify.json", delegate(Request r) { Merge((JsonObject)State["network"], r.BodyObject); return Ok(null); });
            Get("/api/network/getStatic.json", delegate(Request r) { return Ok(Clone(State["routes"])); });
            Post("/api/network/addStatic.json", AddRoute);
            Post("/api/network/modifyStatic.json", delegate(Request r) { return Change(List("routes"), r.BodyObject, false); });
            Post("/api/network/removeStatic.json", delegate(Request r) { return Change(List("routes"), r.BodyObject, true); });
            Get("/api/ptz/get.json", delegate(Request r) { return Ok(Clone(State["ptz"])); });
            Post("/api/ptz/ptzControl", PtzControl);
            Get("/api/mode/get.json", delegate(Request r) { return Ok(new JsonObject { ["mode"] = Clone(State["mode"]) }); });
            Get("/api/mode/status.json", ModeStatus);
            Post("/api/mode/switch.json", SwitchMode);

            Get("/api/encoder/type/get.json", delegate(Request r) { return Ok(new JsonObject { ["select"] = Select() }); });
            Post("/api/encoder/type/set.json", SetEncoderType);
            Get("/api/encoder/ndi/status.json", NdiStatus);
            Get("/api/encoder/ndi/get.json", NdiConfig);
            Post("/api/encoder/ndi/modify.json", ModifyNdi);
            Get("/api/encoder/audio/get.json", delegate(Request r) { return Ok(Clone(State["audio"])); });
            Post("/api/encoder/audio/modify.json", ModifyAudio);
            Get("/api/encoder/audio/list.json", delegate(Request r) { return Ok(Clone(State["audio_sources"])); });
            Post("/api/encoder/select_video_source.json", SelectVideoSource);
            Get("/api/encoder/get_video_source.json", VideoSources);

            Get("/api/decoderMode/current/get", CurrentSource);
            Get("/api/source/groups/list", Sources);
            Post("/api/output/source/set", SelectSource);
            Post("/api/source/groups/streams/add", AddSource);
            Post("/api/source/groups/streams/modify", delegate(Request r) { return Change(List("sources"), r.BodyObject, false); });
            Post("/api/source/groups/streams/remove", delegate(Request r) { return Change(List("sources"), r.BodyObject, true); });
            Post("/api/ndi/discovery/sources", DiscoverSources);
            Get("/api/device/get_discovery_server.json", delegate(Request r) { return Ok(Clone(State["discovery_server"])); });
            Post("/api/device/set_discovery_server.json", delegate(Request r) { Merge((JsonObject)State["discovery_server"], r.BodyObject); return Ok(null); });
            Post("/api/decoder/current/add.json", RecallPreset);
            Get("/api/preview/get", Preview);
            Get("/api/decoder/preset/get.json", LegacyPresets);
            Post("/api/decoder/preset/add.json", SavePreset);
            Post("/api/decoder/preset/remove.json", RemovePreset);

            Post("/api/output/interfaces/get", Interfaces);
            Post("/api/output/interfaces/set", SetInterface);
            Get("/api/output/resolution/list", delegate(Request r) { return Ok(Clone(State["resolutions"])); });
            Post("/api/output/resolution/set", SetResolution);
            Get("/api/output/list", delegate(Request r) { return Ok(Clone(State["output_list"])); });

            Get("/api/tally/get.json", delegate(Request r) { return Ok(Clone(State["tally"])); });
            Post("/api/tally/set.json", SetTally);
        }

        protected override bool Authorized(Request request)
        {
            string cookie = request.Header("Cookie");
            if (cookie == null)
            {
                return false;
            }
            foreach (string part in cookie.Split(';'))
            {
                string pair = part.Trim();
                if (pair.StartsWith("token=", StringComparison.Ordinal))
                {
                    string token = pair.Substring("token=".Length);
                    return IsToken(token);
                }
            }
            return false;
        }

        private Reply SystemInfo(Request request)
        {
            return Ok(new JsonObject
            {
                ["device_type"] = Clone(State["model"]),
                ["device_name"] = Clone(State["hostname"]),
                ["software_version"] = Clone(State["software_version"]),
                ["serial_number"] = Clone(State["serial_number"])
            });
        }

        private Reply Firmware(Request request)
        {
            return Ok(new JsonObject { ["softwareVersion"] = Clone(State["software_version"]), ["hardwareVersion"] = Clone(State["hardware_version"]) });
        }

        /// <summary>The device restarts: every session it held ends.</summary>
        private Reply Reboot(Request request)
        {
            State["server"]["uptime"] = 0;
            Sessions().Clear();
            return Ok(null);
        }

        /// <summary>Takes the "Action" (and "speed", "id" when given) as the camera's last command.</summary>
        private Reply PtzControl(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonObject ptz = (JsonObject)State["ptz"];
            ptz["last_action"] = Clone(body["Action"]);
            foreach (string key in new[] { "speed", "id" })
            {
                if (body[key] != null)
                {
                    ptz[key] = Clone(body[key]);
                }
            }
            return Ok(null);
        }

        /// <summary>After a switch the mode service answers "switching" for mode_switch_reads reads.</summary>
        private Reply ModeStatus(Request request)
        {
            int left = (int)Number(State["mode_switch_left"], 0);
            string status = "ready";
            if (left > 0)
            {
                State["mode_switch_left"] = left - 1;
                status = "switching";
            }
            return Ok(new JsonObject { ["status"] = status, ["mode"] = Clone(State["mode"]) });
        }

        private Reply SwitchMode(Request request)
        {
            string mode = Text(request.BodyObject["mode"]);
            if (mode != "encoder" && mode != "decoder")
            {
                return Error("Unknown work mode: " + mode);
            }
            State["mode"] = mode;
            State["mode_switch_left"] = (int)Number(State["mode_switch_reads"], 0);
            return Ok(new JsonObject { ["mode"] = mode });
        }

        /// <summary>0 encodes NDI HB only, 1 NDI HX only, 2 both.</summary>
        private int Select()
        {
            return (int)Number(State["encoder"]["select"], 0);
        }

        private Reply SetEncoderType(Request request)
        {
            double select = Number(request.BodyObject["select"], -1);
            if (select != 0 && select != 1 && select != 2)
            {
                return Error("Encoder type must be 0, 1 or 2.");
            }
            State["encoder"]["select"] = (int)select;
            return Ok(new JsonObject { ["select"] = (int)select });
        }

        /// <summary>The NDI block that "types" names: ndifull or ndihx.</summary>
        private JsonObject NdiBlock(string type)
        {
            return type == "ndifull" || type == "ndihx" ? State["ndi"][type] as JsonObject : null;
        }

        /// <summary>The runtime of one NDI stream, built from the selected input and the encoder type.</summary>
        private Reply NdiStatus(Request request)
        {
            string type = request.Query("types");
            JsonObject block = NdiBlock(type);
            if (block == null)
            {
                return Error("Unknown NDI type: " + type);
            }
            int select = Select();
            bool active = type == "ndifull" ? select != 1 : select != 0;
            JsonObject source = Find(List("video_sources"), Text(State["encoder"]["video_source"])) ?? new JsonObject();
            bool signal = Flag(source["signal"], false);
            return Ok(new JsonObject
            {
                ["video_signal"] = signal,
                ["video_source"] = Clone(State["encoder"]["video_source"]),
                ["resolution"] = signal ? Clone(source["resolution"]) : "",
                ["frame_rate"] = signal ? Clone(source["frame_rate"]) : "",
                ["color_space"] = signal ? Clone(source["color_space"]) : "",
                ["codec"] = Clone(block["codec"]),
                ["bitrate"] = active && signal ? Clone(block["bitrate"]) : 0,
                ["connections"] = active ? Clone(block["connections"]) : 0,
                ["status"] = active ? "running" : "stopped",
                ["encode_mode"] = select == 0 ? "hb" : select == 1 ? "hx" : "hb_hx"
            });
        }

        private Reply NdiConfig(Request request)
        {
            string type = request.Query("types");
            JsonObject block = NdiBlock(type);
            if (block == null)
            {
                return Error("Unknown NDI type: " + type);
            }
            JsonObject config = new JsonObject();
            foreach (string key in NdiFields)
            {
                config[key] = Clone(block[key]);
            }
            return Ok(config);
        }

        private static readonly string[] NdiFields = { "channel_name", "machine_name", "device_group", "ndi_connection", "quality" };

        private Reply ModifyNdi(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonObject block = NdiBlock(Text(body["types"]));
            if (block == null)
            {
                return Error("Unknown NDI type: " + Text(body["types"]));
            }
            foreach (KeyValuePair<string, JsonNode> pair in body)
            {
                if (pair.Key != "types" && Array.IndexOf(NdiFields, pair.Key) < 0)
                {
                    return Error("Unknown NDI setting: " + pair.Key);
                }
            }
            body.Remove("types");
            Merge(block, body);
            return Ok(null);
        }

        private Reply ModifyAudio(Request request)
        {
            JsonObject body = request.BodyObject;
            if (body["signal"] != null && Find(List("audio_sources"), Text(body["signal"])) == null)
            {
                return Error("Unknown audio source: " + Text(body["signal"]));
            }
            if (body["volume"] != null)
            {
                double volume = Number(body["volume"], double.NaN);
                if (!(volume >= -40 && volume <= 20))
                {
                    return Error("Volume must be from -40 to 20 dB.");
                }
            }
            JsonObject audio = (JsonObject)State["audio"];
            if (body["signal"] != null)
            {
                audio["signal"] = Clone(body["signal"]);
            }
            if (body["volume"] != null)
            {
                audio["volume"] = Clone(body["volume"]);
            }
            return Ok(Clone(audio));
        }

        private Reply SelectVideoSource(Request request)
        {
            string source = Text(request.BodyObject["video_source"]);
            if (Find(List("video_sources"), source) == null)
            {
                return Error("Unknown video source: " + source);
            }
            State["encoder"]["video_source"] = source;
            return Ok(new JsonObject { ["video_source"] = source });
        }

        private Reply VideoSources(Request request)
        {
            JsonArray list = new JsonArray();
            foreach (JsonNode source in List("video_sources"))
            {
                list.Add(new JsonObject { ["id"] = Clone(source["id"]), ["name"] = Clone(source["name"]) });
            }
            return Ok(new JsonObject { ["video_source"] = Clone(State["encoder"]["video_source"]), ["list"] = list });
        }

        /// <summary>The decoder's current source (its entry in the source list) with the decoder's own fields.</summary>
        private Reply CurrentSource(Request request)
        {
            JsonObject decoder = (JsonObject)State["decoder"];
            JsonObject current = (JsonObject)Clone(Find(List("sources"), Text(decoder["stream_id"]), "stream_id")) ?? new JsonObject();
            Merge(current, decoder);
            if (current["preset_id"] == null)
            {
                current["preset_id"] = -1;
            }
            return Ok(current);
        }

        private Reply Sources(Request request)
        {
            return Ok(new JsonArray { new JsonObject { ["id"] = 1, ["name"] = "NDI", ["streams"] = Clone(State["sources"]) } });
        }

        private Reply SelectSource(Request request)
        {
            string streamId = Text(request.BodyObject["stream_id"]);
            if (Find(List("sources"), streamId, "stream_id") == null)
            {
                return Error("Unknown source: " + streamId);
            }
            State["decoder"]["stream_id"] = streamId;
            State["decoder"]["preset_id"] = -1;
            return Ok(null);
        }

        /// <summary>Adds a source under the next id; without a stream_id it gets "stream-" and that id.</summary>
        private Reply AddSource(Request request)
        {
            JsonObject source = (JsonObject)Clone(request.BodyObject);
            int id = NextId(List("sources"));
            source["id"] = id;
            if (string.IsNullOrEmpty(Text(source["stream_id"])))
            {
                source["stream_id"] = "stream-" + id.ToString(CultureInfo.InvariantCulture);
            }
            if (source["online"] == null)
            {
                source["online"] = false;
            }
            List("sources").Add(source);
            return Ok(new JsonObject { ["id"] = id, ["stream_id"] = Clone(source["stream_id"]) });
        }

        /// <summary>The NDI sources seen on the network, those of one "group" when the body names it.</summary>
        private Reply DiscoverSources(Request request)
        {
            string group = Text(request.BodyObject["group"]);
            JsonArray found = new JsonArray();
            foreach (JsonNode source in List("discovered"))
            {
                if (group == null || Text(source["group"]) == group)
                {
                    found.Add(Clone(source));
                }
            }
            return Ok(found);
        }

        /// <summary>Recalls preset "id" (a string or a number): the decoder takes that preset's stream.</summary>
        private Reply RecallPreset(Request request)
        {
            int id = (int)Number(request.BodyObject["id"], -1);
            JsonObject preset = Find(List("presets"), id.ToString(CultureInfo.InvariantCulture));
            if (preset == null || string.IsNullOrEmpty(Text(preset["stream_id"])))
            {
                return Error("Preset " + id + " is empty.");
            }
            State["decoder"]["stream_id"] = Clone(preset["stream_id"]);
            State["decoder"]["preset_id"] = id;
            return Ok(null);
        }

        /// <summary>
        /// The preview positions, one per stored preset. Older firmware (preview_api false) has no
        /// such endpoint. A slot stored as something other than an object is listed as stored.
        /// </summary>
        private Reply Preview(Request request)
        {
            if (!Flag(State["preview_api"], true))
            {
                return Reply.NotFound();
            }
            JsonArray positions = new JsonArray();
            foreach (JsonNode preset in List("presets"))
            {
                positions.Add(preset is JsonObject ? PresetEntry(preset) : Clone(preset));
            }
            return Ok(new JsonObject { ["position"] = positions });
        }

        /// <summary>The older preset list: a bare array of the stored presets.</summary>
        private Reply LegacyPresets(Request request)
        {
            JsonArray list = new JsonArray();
            foreach (JsonNode preset in List("presets"))
            {
                if (preset is JsonObject)
                {
                    list.Add(PresetEntry(preset));
                }
            }
            return Ok(list);
        }

        private static JsonObject PresetEntry(JsonNode preset)
        {
            return new JsonObject { ["id"] = Clone(preset["id"]), ["name"] = Clone(preset["name"]), ["stream_id"] = Clone(preset["stream_id"]) };
        }

        /// <summary>Stores preset "id" (1..10) with the given name and stream, by default the current one.</summary>
        private Reply SavePreset(Request request)
        {
            JsonObject body = request.BodyObject;
            int id = (int)Number(body["id"], -1);
            if (id < 1 || id > 10)
            {
                return Error("Preset id must be from 1 to 10.");
            }
            JsonArray presets = List("presets");
            JsonObject preset = Find(presets, id.ToString(CultureInfo.InvariantCulture));
            if (preset == null)
            {
                preset = new JsonObject { ["id"] = id };
                presets.Add(preset);
            }
            preset["name"] = body["name"] != null ? Clone(body["name"]) : "Preset " + id;
            preset["stream_id"] = body["stream_id"] != null ? Clone(body["stream_id"]) : Clone(State["decoder"]["stream_id"]);
            return Ok(null);
        }

        private Reply RemovePreset(Request request)
        {
            JsonArray presets = List("presets");
            JsonObject preset = Find(presets, Text(request.BodyObject["id"]));
            if (preset == null)
            {
                return Error("No such preset.");
            }
            presets.Remove(preset);
            return Ok(null);
        }

        /// <summary>
        /// The tabs of one output and type. A video tab's resolution is the output's chosen one;
        /// its actual resolution is what a connected, enabled sink shows (its preferred mode on Auto).
        /// </summary>
        private Reply Interfaces(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonObject output = Find(List("output_list"), Text(body["output_id"]));
            JsonArray tabs = State["outputs"][Text(body["type"]) ?? "video"] as JsonArray;
            if (output == null || tabs == null)
            {
                return Error("Unknown output or interface type.");
            }
            JsonObject resolution = Find(List("resolutions"), Text(output["res_id"]));
            string name = resolution == null ? "" : Text(resolution["name"]);
            JsonArray reply = new JsonArray();
            foreach (JsonNode tab in tabs)
            {
                JsonObject copy = (JsonObject)Clone(tab);
                if (copy["preferred"] != null)
                {
                    bool showing = Flag(copy["connected"], false) && Flag(copy["enable"], false);
                    copy["resolution"] = name;
                    copy["actual_resolution"] = !showing ? "" : name == "Auto" ? Clone(copy["preferred"]) : name;
                    copy.Remove("preferred");
                }
                reply.Add(copy);
            }
            return Ok(reply);
        }

        private static readonly string[] InterfaceFields = { "enable", "channels", "volume", "mute", "samplerate" };

        /// <summary>Merges the settings into the tab intf_id of the type; a samplerate in Hz is stored in kHz.</summary>
        private Reply SetInterface(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonArray tabs = State["outputs"][Text(body["type"]) ?? "video"] as JsonArray;
            JsonObject tab = tabs == null ? null : Find(tabs, Text(body["intf_id"]));
            if (tab == null || !Flag(tab["support"], false))
            {
                return Error("Unsupported interface.");
            }
            foreach (KeyValuePair<string, JsonNode> pair in body)
            {
                if (pair.Key != "output_id" && pair.Key != "type" && pair.Key != "intf_id" && Array.IndexOf(InterfaceFields, pair.Key) < 0)
                {
                    return Error("Unknown interface setting: " + pair.Key);
                }
            }
            foreach (string key in InterfaceFields)
            {
                if (body[key] != null)
                {
                    tab[key] = Clone(body[key]);
                }
            }
            double rate = Number(body["samplerate"], 0);
            if (rate >= 1000)
            {
                tab["samplerate"] = rate / 1000;
            }
            return Ok(null);
        }

        private Reply SetResolution(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonObject output = Find(List("output_list"), Text(body["output_id"]));
            JsonObject resolution = Find(List("resolutions"), Text(body["res_id"]));
            if (output == null || resolution == null)
            {
                return Error("Unknown output or resolution.");
            }
            output["res_id"] = Clone(resolution["id"]);
            return Ok(null);
        }

        private Reply SetTally(Request request)
        {
            JsonObject body = request.BodyObject;
            JsonObject tally = (JsonObject)State["tally"];
            foreach (string key in new[] { "program", "preview" })
            {
                if (body[key] != null)
                {
                    tally[key] = Flag(body[key], false);
                }
            }
            return Ok(Clone(tally));
        }
    }
}
