/*
 * Turns device operations into HTTP requests for N50/N60-family units and turns their JSON replies
 * into results and model objects. Build maps each operation to a REST path and sends the auth
 * context with an "Authorization" header name. It hands every operation from GetEncodingMode
 * onward, and SetOutput, to QsysOperations together with LastState. Parse first accepts some
 * replies that lack the usual result field, then falls back to base.Parse, then adds extra checks
 * for the identity operations. ParseEnvelope, ParseAuthentication and the Apply/Read/Replace
 * overrides unpack the {result, msg, data} envelope and map it into auth, device info, mode,
 * presets and outputs. ReplacePresetList is also used by N5N6Adapter.
 */
namespace Torsaren.Crestron.Core
{
    using System.Globalization;

    /// <summary>
    /// Adapter for the N50/N60 family. The only state it reads beyond its arguments is the
    /// inherited LastState, which it passes to QsysOperations.
    /// </summary>
    public sealed class N50N60Adapter : DeviceAdapterBase
    {
        public override AdapterFamily Family { get { return AdapterFamily.N50N60; } }

        public override AdapterResult Parse(DeviceOperation operation, TransportResponse response, AuthContext auth)
        {
            // The bare-reply shortcut is tried only for a clean 2xx transport response with a
            // non-empty body and no error message. Any other response goes straight to the
            // SetWorkMode check and base.Parse.
            if (response != null && response.Success && response.StatusCode >= 200 && response.StatusCode < 300 &&
                !string.IsNullOrEmpty(response.Body) && string.IsNullOrEmpty(response.ErrorMessage))
            {
                try
                {
                    JsonValue body = JsonValue.Parse(response.Body);
                    // Some endpoints answer with an unwrapped object or array rather than the
                    // {result, data} envelope. Such a body is accepted as data only when the
                    // operation's marker field is present. For example, a GetEncoderCapture reply
                    // {"signal":{...}} becomes the whole result.
                    if (body.Get("result").Kind == JsonKind.Null)
                    {
                        if (operation == DeviceOperation.GetEncoderCapture && body.Get("signal").Kind != JsonKind.Null)
                            return Success(body);
                        if ((operation == DeviceOperation.GetNdiHbEncoder || operation == DeviceOperation.GetNdiHxEncoder ||
                             operation == DeviceOperation.GetNetEncoder) && body.Get("target_bitrate").Kind != JsonKind.Null)
                            return Success(body);
                        // For GetEncodingModes the marker is the body itself being a JSON array,
                        // not a field.
                        if (operation == DeviceOperation.GetEncodingModes && body.Kind == JsonKind.Array)
                            return Success(body);
                        if ((operation == DeviceOperation.GetNdiHbConfig || operation == DeviceOperation.GetNdiHxConfig) &&
                            body.Get("channel_name").Kind != JsonKind.Null) return Success(body);
                        // Status replies count as bare if any one of the five bitrate, connection
                        // or status fields is present.
                        if ((operation == DeviceOperation.GetNdiHbStatus || operation == DeviceOperation.GetNdiHxStatus) &&
                            (body.Get("bitrate").Kind != JsonKind.Null || body.Get("real_bitrate").Kind != JsonKind.Null
                            || body.Get("connections").Kind != JsonKind.Null || body.Get("connection_count").Kind != JsonKind.Null
                            || body.Get("status").Kind != JsonKind.Null)) return Success(body);
                    }
                }
                catch (System.FormatException) { }
            }
            // SetWorkMode may reply with the plain text null or true instead of an envelope. Only
            // transport Success is checked here, not the status code. Surrounding whitespace and
            // letter case are ignored, so " TRUE\n" counts. The data is then a JSON null.
            if (operation == DeviceOperation.SetWorkMode && response != null && response.Success &&
                (string.Equals((response.Body ?? string.Empty).Trim(), "null", System.StringComparison.OrdinalIgnoreCase) ||
                 string.Equals((response.Body ?? string.Empty).Trim(), "true", System.StringComparison.OrdinalIgnoreCase)))
                return Success(JsonValue.Null());
            // Every reply not taken above is judged by the base class, and the identity checks
            // below run only on its successful results.
            AdapterResult result = base.Parse(operation, response, auth);
            if (result.Success && operation == DeviceOperation.GetIdentitySerial)
            {
                // The serial is expected at msg.serial inside the unwrapped data. It is repacked
                // as {"serial": ...} so callers get a flat shape. A missing, non-string or empty
                // serial turns the success into a ParseError.
                JsonValue serial = result.Data.Path("msg", "serial");
                if (serial.Kind != JsonKind.String || string.IsNullOrEmpty(serial.StringValue))
                    return Failure(CanonicalError.ParseError, "Identity serial response is missing msg.serial.");
                result.Data = JsonValue.Object().Set("serial", serial);
            }
            if (result.Success && operation == DeviceOperation.GetIdentityLinks)
            {
                // The link data is projected by QsysProjection.IdentityLink first. A success
                // without a non-empty string mac becomes a ParseError. Otherwise the result is
                // returned unchanged.
                JsonValue mac = QsysProjection.IdentityLink(result.Data).Get("mac");
                if (mac.Kind != JsonKind.String || string.IsNullOrEmpty(mac.AsString(null)))
                    return Failure(CanonicalError.ParseError, "Identity link response is missing a MAC address.");
            }
            return result;
        }

        public override CapabilitySet CreateCapabilities(string model)
        {
            // Preset ids for this family run from 0 to 99.
            CapabilitySet capabilities = new CapabilitySet { PresetMinimum = 0, PresetMaximum = 99 };
            string[] enabled = { "Encode", "Decode", "ModeSwitch", "NDIHB", "NDIHX", "SRT", "RTSP", "RTMP",
                "HLS", "UDP", "RTP", "Preset", "Source", "Discovery", "DiscoveryServer", "Output", "PTZ",
                "StreamManagement", "NetworkRead", "NetworkWrite", "StaticRoutes", "Recording", "Reboot",
                "FactoryReset", "Maintenance", "IdentityLinks", "IdentitySerialFallback" };
            // Every listed feature is enabled for any model string, including null.
            for (int i = 0; i < enabled.Length; i++) capabilities.Set(enabled[i], true);
            // The model must equal the text exactly, ignoring case. "n50" enables SDIInput and
            // NetSeiTimecodeWrite, "N60" enables HDMIInput, and any other value, such as "N50-X",
            // leaves all three false.
            capabilities.Set("SDIInput", string.Equals(model, "N50", System.StringComparison.OrdinalIgnoreCase));
            capabilities.Set("HDMIInput", string.Equals(model, "N60", System.StringComparison.OrdinalIgnoreCase));
            capabilities.Set("NetSeiTimecodeWrite", string.Equals(model, "N50", System.StringComparison.OrdinalIgnoreCase));
            return capabilities;
        }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            // This relies on enum order. Every operation declared at or after GetEncodingMode is
            // built by QsysOperations, so such members never reach the branches below.
            if (op >= DeviceOperation.GetEncodingMode) return QsysOperations.Build(Family, op, a, auth, LastState);
            if (op == DeviceOperation.Authenticate)
            {
                // Login carries no auth because no token exists yet. The App header embeds the
                // language, so with no language argument it is {"language":"en"}.
                JsonValue login = JsonValue.Object().Set("username", Arg(a, "username")).Set("password", Arg(a, "password"));
                ApiRequest r = Post("/api/systemctrl/users/login", login, null, null);
                r.Headers["App"] = "{\"language\":\"" + Arg(a, "language").AsString("en") + "\"}";
                return r;
            }
            if (op == DeviceOperation.GetDeviceInfo)
                return Get("/api/systemctrl/system/getSystemInfo?version=true&cpu=true&memory=true&disk=true&persisTime=true&temperature=true", auth, "Authorization");
            if (op == DeviceOperation.GetHostname) return Get("/api/systemctrl/system/getHostname", auth, "Authorization");
            if (op == DeviceOperation.GetWorkMode) return Get("/api/codec/mode/get", auth, "Authorization");
            if (op == DeviceOperation.SetWorkMode)
                return Post("/api/codec/mode/set?mode=" + RequiredString(a, "mode"), JsonValue.Object(), auth, "Authorization");
            if (op == DeviceOperation.GetEncoderStatus) return Get("/api/codec/encoders/get_encode", auth, "Authorization");
            if (op == DeviceOperation.GetDecoderStatus) return Get("/api/codec/decode/get", auth, "Authorization");
            if (op == DeviceOperation.GetSources) return Get("/api/codec/decode/groups/list", auth, "Authorization");
            // Selecting a source and recalling a preset post the caller's arguments to the same
            // decode endpoint.
            if (op == DeviceOperation.SelectSource || op == DeviceOperation.RecallPreset)
                return Post("/api/codec/decode/add", a, auth, "Authorization");
            if (op == DeviceOperation.DiscoverSources) return Get("/api/codec/discovery/scan", auth, "Authorization");
            if (op == DeviceOperation.GetDiscoveryServer) return Get("/api/codec/discovery/getDiscoveryServer", auth, "Authorization");
            if (op == DeviceOperation.SetDiscoveryServer) return Post("/api/codec/discovery/setDiscoveryServer", a, auth, "Authorization");
            if (op == DeviceOperation.GetPresets) return Get("/api/codec/preset/list", auth, "Authorization");
            if (op == DeviceOperation.SavePreset) return Post("/api/codec/preset/add_preset", a, auth, "Authorization");
            if (op == DeviceOperation.DeletePreset) return Post("/api/codec/preset/remove", a, auth, "Authorization");
            // Outputs are read from the same endpoint as decoder status. ReplaceOutputs takes the
            // resolution fields from it.
            if (op == DeviceOperation.GetOutputs) return Get("/api/codec/decode/get", auth, "Authorization");
            // SetOutput is delegated to QsysOperations as the SetOutputAudio operation.
            if (op == DeviceOperation.SetOutput) return QsysOperations.Build(Family, DeviceOperation.SetOutputAudio, a, auth, LastState);
            if (op == DeviceOperation.GetStreams) return Get("/api/codec/streams/multi_protocol/list", auth, "Authorization");
            if (op == DeviceOperation.AddStream) return Post("/api/codec/streams/multi_protocol/stream", a, auth, "Authorization");
            if (op == DeviceOperation.UpdateStream) return Post("/api/codec/streams/multi_protocol/stream/set", a, auth, "Authorization");
            if (op == DeviceOperation.DeleteStream) return Post("/api/codec/streams/multi_protocol/stream/delete", a, auth, "Authorization");
            if (op == DeviceOperation.EnableStream) return Post("/api/codec/streams/multi_protocol/enable_stream", a, auth, "Authorization");
            if (op == DeviceOperation.GetPtz) return Get("/api/codec/ptz/getPtzInfo", auth, "Authorization");
            if (op == DeviceOperation.PtzControl)
            {
                // PtzControl is a GET with every argument in the query string. Action, id and
                // language are URI-escaped, and speed is formatted as an invariant-culture
                // integer. Optional arguments are appended only when present, so action "left"
                // with speed 5 gives ?action=left&speed=5.
                string path = "/api/codec/ptz/ptzControl?action=" + System.Uri.EscapeDataString(RequiredString(a, "action"));
                if (Arg(a, "speed").Kind != JsonKind.Null) path += "&speed=" + Arg(a, "speed").AsInt(0).ToString(CultureInfo.InvariantCulture);
                if (Arg(a, "id").Kind != JsonKind.Null) path += "&id=" + System.Uri.EscapeDataString(Arg(a, "id").AsString(string.Empty));
                if (Arg(a, "language").Kind != JsonKind.Null) path += "&language=" + System.Uri.EscapeDataString(Arg(a, "language").AsString("en"));
                return Get(path, auth, "Authorization");
            }
            if (op == DeviceOperation.GetNetwork) return Get("/api/networkmanager/network/GetEthernets", auth, "Authorization");
            if (op == DeviceOperation.SetNetwork) return Post("/api/networkmanager/network/SetEthernets", a, auth, "Authorization");
            if (op == DeviceOperation.GetRoutes) return Get("/api/networkmanager/static/routing/get", auth, "Authorization");
            if (op == DeviceOperation.AddRoute) return Post("/api/networkmanager/static/routing/add", a, auth, "Authorization");
            if (op == DeviceOperation.UpdateRoute) return Post("/api/networkmanager/static/routing/modify", a, auth, "Authorization");
            if (op == DeviceOperation.DeleteRoute) return Post("/api/networkmanager/static/routing/del", a, auth, "Authorization");
            if (op == DeviceOperation.GetRecordState) return Get("/api/record/recording/get_recording_status", auth, "Authorization");
            if (op == DeviceOperation.SetRecordConfig) return Post("/api/record/record/settings", a, auth, "Authorization");
            // Start and stop send the same request, so only the contents of a tell the device
            // which one is meant.
            if (op == DeviceOperation.StartRecord || op == DeviceOperation.StopRecord) return Post("/api/record/recording/enable", a, auth, "Authorization");
            // System state reuses the device-info request rather than a separate endpoint.
            if (op == DeviceOperation.GetSystemState) return Build(DeviceOperation.GetDeviceInfo, a, auth);
            if (op == DeviceOperation.GetMaintenance) return Get("/api/systemctrl/system_maintenance/get", auth, "Authorization");
            if (op == DeviceOperation.SetMaintenance) return Post("/api/systemctrl/system_maintenance/set", a, auth, "Authorization");
            // Reboot is a GET here, while factory reset posts an empty object.
            if (op == DeviceOperation.Reboot) return Get("/api/systemctrl/system/reboot", auth, "Authorization");
            if (op == DeviceOperation.FactoryReset) return Post("/api/systemctrl/system/reFactory", JsonValue.Object(), auth, "Authorization");
            // Any operation not mapped above, and below GetEncodingMode, is rejected.
            throw new System.NotSupportedException(op.ToString());
        }

        protected override AdapterResult ParseEnvelope(JsonValue root, int status)
        {
            // A non-2xx status fails before the body is looked at, for example with the message
            // "HTTP 404".
            if (status < 200 || status >= 300) return Failure(CanonicalError.ApiError, "HTTP " + status);
            // A bare JSON string root is accepted as data without an envelope.
            if (root.Kind == JsonKind.String) return Success(root);
            // The result must read "ok", ignoring case. A missing result reads as null and becomes
            // ApiError. "auth-failed" maps to AuthFailed so callers can tell a login problem
            // apart, and the device's msg is used when present.
            string result = root.Get("result").AsString(null);
            if (!string.Equals(result, "ok", System.StringComparison.OrdinalIgnoreCase))
                return Failure(string.Equals(result, "auth-failed", System.StringComparison.OrdinalIgnoreCase)
                    ? CanonicalError.AuthFailed : CanonicalError.ApiError, root.Get("msg").AsString("Device rejected request."));
            // The data member is unwrapped when present, otherwise the whole root is returned. For
            // example, {"result":"ok","data":{"mode":"encode"}} yields {"mode":"encode"}.
            return Success(root.Get("data").Kind == JsonKind.Null ? root : root.Get("data"));
        }

        protected override void ParseAuthentication(JsonValue data, AuthContext auth, AdapterResult result)
        {
            // A missing or empty token makes the already-built result a ParseError and leaves
            // auth.Token untouched. Otherwise the token is stored for later requests.
            string token = data.Get("token").AsString(null);
            if (string.IsNullOrEmpty(token)) { result.Success = false; result.Error = CanonicalError.ParseError;
                result.Message = "Login response did not include a token."; return; }
            auth.Token = token;
        }

        protected override void ApplyDeviceInfo(JsonValue data, DeviceInfo info)
        {
            JsonValue version = data.Get("version");
            info.Manufacturer = "Torsaren";
            // The inner lookup on the top-level data becomes the fallback of the outer lookup on
            // version. So a matching key under version wins over a top-level key, and the existing
            // info value stays when neither has one.
            info.Model = FirstString(version, FirstString(data, info.Model, "product_model", "device_model", "model"), "product", "device_type", "product_model", "device_model", "model");
            info.Firmware = FirstString(version, FirstString(data, info.Firmware, "firmware_version", "firmwareVersion", "firmware"), "softwareVersion", "software_version", "firmwareVersion");
            info.HardwareVersion = FirstString(version, FirstString(data, info.HardwareVersion, "hardwareVersion", "hardware_version", "hardware"), "hardwareVersion", "hardware_version");
            // The serial only replaces the stored one when QsysProjection reports a non-empty
            // value.
            string serial = QsysProjection.ReportedSerial(data);
            if (!string.IsNullOrEmpty(serial)) info.SerialNumber = serial;
            info.NdiSdkVersion = FirstString(version, FirstString(data, info.NdiSdkVersion, "ndiVersion", "ndi_version", "ndi_sdk_version"), "ndiVersion", "ndi_version", "ndiSdkVersion");
            // Uptime is read from persisTime.uptime, keeping the previous value if it is absent.
            info.UptimeSeconds = FirstNumber(data.Get("persisTime"), info.UptimeSeconds, "uptime");
        }

        protected override WorkMode ReadMode(JsonValue data)
        {
            // The data is read as a plain string first and as its mode member second. "enc" is
            // tested before "dec", so "encoder" gives Encode, "decode" gives Decode, text holding
            // both gives Encode, and "idle" or empty gives Unknown.
            string text = data.AsString(data.Get("mode").AsString(string.Empty));
            return text.IndexOf("enc", System.StringComparison.OrdinalIgnoreCase) >= 0 ? WorkMode.Encode :
                   text.IndexOf("dec", System.StringComparison.OrdinalIgnoreCase) >= 0 ? WorkMode.Decode : WorkMode.Unknown;
        }
        protected override void ReplacePresets(JsonValue data, System.Collections.Generic.IList<PresetInfo> presets)
        {
            ReplacePresetList(data, presets);
        }

        protected override void ReplaceOutputs(JsonValue data, System.Collections.Generic.IList<OutputInfo> outputs)
        {
            outputs.Clear();
            // This family is modelled with exactly one output, always marked connected and
            // enabled. Only its two resolutions come from the reply, and each is empty when
            // missing.
            outputs.Add(new OutputInfo { Id = "primary", Type = "PRIMARY", Connected = true, Enabled = true,
                ConfiguredResolution = FirstString(data, string.Empty, "output_resolution_choose"),
                ActualResolution = FirstString(data, string.Empty, "output_resolution") });
        }

        /// <summary>
        /// Shared by both adapters, so any change here also alters N5/N6 preset parsing.
        /// </summary>
        internal static void ReplacePresetList(JsonValue data,
            System.Collections.Generic.IList<PresetInfo> presets)
        {
            // The list is cleared first, so it holds only the presets from this reply.
            presets.Clear();
            JsonValue array = NormalizeArray(data);
            for (int i = 0; i < array.ArrayValue.Count; i++)
            {
                JsonValue item = array.ArrayValue[i];
                // An item without an id reads as -1 and is skipped along with any negative id.
                int id = item.Get("id").AsInt(-1);
                if (id < 0) continue;
                // An item is dropped only when enable is present and reads false. Items with no
                // enable field are kept.
                if (item.Get("enable").Kind != JsonKind.Null && !ReadFlexibleBoolean(item.Get("enable"), false))
                    continue;
                // An item with no name field is named from its id, for example "Preset 7".
                // CurrentReported records whether the device sent current at all, so an absent
                // flag can be told apart from false.
                presets.Add(new PresetInfo { Id = id,
                    Name = FirstString(item, "Preset " + id, "stream_name", "name", "channel_name"),
                    SourceId = FirstString(item, string.Empty, "stream_id", "stream_url", "url"),
                    Status = item.Get("status").AsString(string.Empty),
                    Current = ReadFlexibleBoolean(item.Get("current"), false),
                    CurrentReported = item.Get("current").Kind != JsonKind.Null });
            }
        }
    }
}
