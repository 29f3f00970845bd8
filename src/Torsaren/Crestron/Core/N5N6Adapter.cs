/*
 * Turns device operations into HTTP requests for N5/N6-family units and turns their JSON replies
 * into results and model objects. Build maps each operation to a mostly ".json" REST path and
 * sends the auth context with a "Cookie" header name. It hands every operation from
 * GetEncodingMode onward to QsysOperations with LastState, and also uses QsysOperations to build
 * video output bodies. Parse relies on base.Parse and then checks preset replies for a usable
 * position array. The envelope, token, device-info, firmware, mode and output overrides unpack
 * replies into the shared model, and preset lists come from N50N60Adapter.ReplacePresetList.
 */
namespace Torsaren.Crestron.Core
{
    using System.Globalization;

    public sealed class N5N6Adapter : DeviceAdapterBase
    {
        public override AdapterFamily Family { get { return AdapterFamily.N5N6; } }

        public override AdapterResult Parse(DeviceOperation operation, TransportResponse response, AuthContext auth)
        {
            // All other operations are returned exactly as the base class judged them. Only a
            // successful GetPresets is checked further.
            AdapterResult result = base.Parse(operation, response, auth);
            if (!result.Success || operation != DeviceOperation.GetPresets) return result;
            // Preset data is either an array itself or an object holding a position array.
            JsonValue presets = result.Data.Kind == JsonKind.Array ? result.Data : result.Data.Get("position");
            if (presets.Kind != JsonKind.Array)
                return Failure(CanonicalError.ParseError, "N5/N6 preset response has no position array.");
            // A single non-object entry fails the whole reply. An empty array passes.
            foreach (JsonValue item in presets.ArrayValue)
                if (item.Kind != JsonKind.Object)
                    return Failure(CanonicalError.ParseError, "N5/N6 preset position is not an object.");
            return result;
        }

        public override CapabilitySet CreateCapabilities(string model)
        {
            // Preset ids for this family run from 1 to 10.
            CapabilitySet capabilities = new CapabilitySet { PresetMinimum = 1, PresetMaximum = 10 };
            string[] enabled = { "Encode", "Decode", "ModeSwitch", "NDIHB", "NDIHX", "Preset", "Source",
                "Discovery", "DiscoveryServer", "Output", "PTZ", "NetworkRead", "NetworkWrite",
                "StaticRoutes", "Tally", "Reboot", "FactoryReset", "Maintenance" };
            for (int i = 0; i < enabled.Length; i++) capabilities.Set(enabled[i], true);
            // Models are matched exactly, ignoring case: "N5" gets the SDI input and output, "N6"
            // gets the HDMI pair, and any other string gets none of the four.
            capabilities.Set("SDIInput", string.Equals(model, "N5", System.StringComparison.OrdinalIgnoreCase));
            capabilities.Set("SDIOutput", string.Equals(model, "N5", System.StringComparison.OrdinalIgnoreCase));
            capabilities.Set("HDMIInput", string.Equals(model, "N6", System.StringComparison.OrdinalIgnoreCase));
            capabilities.Set("HDMIOutput", string.Equals(model, "N6", System.StringComparison.OrdinalIgnoreCase));
            return capabilities;
        }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            // The same enum-order rule as N50/N60 applies: everything from GetEncodingMode onward
            // is built by QsysOperations.
            if (op >= DeviceOperation.GetEncodingMode) return QsysOperations.Build(Family, op, a, auth, LastState);
            if (op == DeviceOperation.Authenticate)
                return Post("/api/user/authorize.json", JsonValue.Object().Set("user", Arg(a, "username")).Set("password", Arg(a, "password")), null, null);
            if (op == DeviceOperation.GetDeviceInfo) return Get("/api/sys/system_info.json", auth, "Cookie");
            if (op == DeviceOperation.GetFirmware) return Get("/api/firmware/get.json", auth, "Cookie");
            // The hostname is read with a POST of an empty object rather than a GET.
            if (op == DeviceOperation.GetHostname) return Post("/api/device/get_hostname.json", JsonValue.Object(), auth, "Cookie");
            if (op == DeviceOperation.GetWorkMode) return Get("/api/mode/get.json", auth, "Cookie");
            if (op == DeviceOperation.GetModeReady) return Get("/api/mode/status.json", auth, "Cookie");
            if (op == DeviceOperation.SetWorkMode) return Post("/api/mode/switch.json", a, auth, "Cookie");
            // Encoder status is asked for the ndihx type only.
            if (op == DeviceOperation.GetEncoderStatus) return Get("/api/encoder/ndi/status.json?types=ndihx", auth, "Cookie");
            if (op == DeviceOperation.ConfigureEncoder) return Post("/api/encoder/ndi/modify.json", a, auth, "Cookie");
            if (op == DeviceOperation.GetDecoderStatus) return Get("/api/decoderMode/current/get", auth, "Cookie");
            if (op == DeviceOperation.GetSources) return Get("/api/source/groups/list", auth, "Cookie");
            if (op == DeviceOperation.SelectSource) return Post("/api/output/source/set", a, auth, "Cookie");
            if (op == DeviceOperation.AddSource) return Post("/api/source/groups/streams/add", a, auth, "Cookie");
            if (op == DeviceOperation.UpdateSource) return Post("/api/source/groups/streams/modify", a, auth, "Cookie");
            if (op == DeviceOperation.DeleteSource) return Post("/api/source/groups/streams/remove", a, auth, "Cookie");
            if (op == DeviceOperation.DiscoverSources) return Post("/api/ndi/discovery/sources", a, auth, "Cookie");
            if (op == DeviceOperation.GetDiscoveryServer) return Get("/api/device/get_discovery_server.json", auth, "Cookie");
            if (op == DeviceOperation.SetDiscoveryServer) return Post("/api/device/set_discovery_server.json", a, auth, "Cookie");
            if (op == DeviceOperation.GetPresets)
                return Get(Arg(a, "__n6_legacy_preset").AsBoolean(false) ? "/api/decoder/preset/get.json" : "/api/preview/get", auth, "Cookie");
            if (op == DeviceOperation.SavePreset) return Post("/api/decoder/preset/add.json", a, auth, "Cookie");
            if (op == DeviceOperation.RecallPreset)
                return Post("/api/decoder/current/add.json", JsonValue.Object().Set("id", JsonValue.From(Arg(a, "id").AsString(Arg(a, "id").AsInt(0).ToString(CultureInfo.InvariantCulture)))), auth, "Cookie");
            if (op == DeviceOperation.DeletePreset) return Post("/api/decoder/preset/remove.json", a, auth, "Cookie");
            if (op == DeviceOperation.GetOutputs)
            {
                // Without arguments this asks for output 1 of type video.
                JsonValue req = JsonValue.Object().Set("output_id", JsonValue.From(Arg(a, "output_id").AsInt(1))).Set("type", JsonValue.From(Arg(a, "type").AsString("video")));
                return Post("/api/output/interfaces/get", req, auth, "Cookie");
            }
            if (op == DeviceOperation.SetOutput)
                return Post("/api/output/interfaces/set", Arg(a, "type").AsString("video") == "video" ? QsysOperations.BuildN6VideoBody(a, LastState) : a, auth, "Cookie");
            if (op == DeviceOperation.GetPtz) return Get("/api/ptz/get.json", auth, "Cookie");
            if (op == DeviceOperation.PtzControl)
            {
                // The device key is "Action". It is taken from action, then Action, then
                // "stop-all". Speed defaults to 0, and id is added as an integer only when
                // supplied.
                JsonValue value = JsonValue.Object().Set("Action", JsonValue.From(Arg(a, "action").AsString(Arg(a, "Action").AsString("stop-all")))).Set("speed", JsonValue.From(Arg(a, "speed").AsInt(0)));
                if (Arg(a, "id").Kind != JsonKind.Null) value.Set("id", JsonValue.From(Arg(a, "id").AsInt(0)));
                return Post("/api/ptz/ptzControl", value, auth, "Cookie");
            }
            if (op == DeviceOperation.GetNetwork) return Get("/api/network/get.json", auth, "Cookie");
            if (op == DeviceOperation.SetNetwork) return Post("/api/network/modify.json", a, auth, "Cookie");
            if (op == DeviceOperation.GetRoutes) return Get("/api/network/getStatic.json", auth, "Cookie");
            if (op == DeviceOperation.AddRoute) return Post("/api/network/addStatic.json", a, auth, "Cookie");
            if (op == DeviceOperation.UpdateRoute) return Post("/api/network/modifyStatic.json", a, auth, "Cookie");
            if (op == DeviceOperation.DeleteRoute) return Post("/api/network/removeStatic.json", a, auth, "Cookie");
            if (op == DeviceOperation.GetTally) return Get("/api/tally/get.json", auth, "Cookie");
            if (op == DeviceOperation.SetTally) return Post("/api/tally/set.json", a, auth, "Cookie");
            // Unlike N50/N60, system state has its own server-info endpoint.
            if (op == DeviceOperation.GetSystemState) return Get("/api/sys/server_info.json", auth, "Cookie");
            if (op == DeviceOperation.GetMaintenance) return Get("/api/systemctrl/system_maintenance/get.json", auth, "Cookie");
            if (op == DeviceOperation.SetMaintenance) return Post("/api/systemctrl/system_maintenance/set.json", a, auth, "Cookie");
            // Reboot and factory reset both post an empty object.
            if (op == DeviceOperation.Reboot) return Post("/api/sys/reboot.json", JsonValue.Object(), auth, "Cookie");
            if (op == DeviceOperation.FactoryReset) return Post("/api/sys/restore.json", JsonValue.Object(), auth, "Cookie");
            throw new System.NotSupportedException(op.ToString());
        }

        protected override AdapterResult ParseEnvelope(JsonValue root, int status)
        {
            // The same envelope rules as N50/N60 apply, except that a bare JSON string root gets
            // no shortcut. Every reply must carry result "ok", otherwise it fails with AuthFailed
            // or ApiError.
            if (status < 200 || status >= 300) return Failure(CanonicalError.ApiError, "HTTP " + status);
            string result = root.Get("result").AsString(null);
            if (!string.Equals(result, "ok", System.StringComparison.OrdinalIgnoreCase))
                return Failure(string.Equals(result, "auth-failed", System.StringComparison.OrdinalIgnoreCase)
                    ? CanonicalError.AuthFailed : CanonicalError.ApiError, root.Get("msg").AsString("Device rejected request."));
            return Success(root.Get("data").Kind == JsonKind.Null ? root : root.Get("data"));
        }

        protected override void ParseAuthentication(JsonValue data, AuthContext auth, AdapterResult result)
        {
            // A login reply without a non-empty token turns the result into a ParseError, and auth
            // keeps its old token.
            string token = data.Get("token").AsString(null);
            if (string.IsNullOrEmpty(token)) { result.Success = false; result.Error = CanonicalError.ParseError;
                result.Message = "Login response did not include a token."; return; }
            auth.Token = token;
        }

        protected override void ApplyDeviceInfo(JsonValue data, DeviceInfo info)
        {
            // The device-info reply is read flat. Each field keeps its previous value when none of
            // its keys are present, and this family also fills the hostname here.
            info.Manufacturer = "Torsaren";
            info.Model = FirstString(data, info.Model, "device_type", "product");
            info.Hostname = FirstString(data, info.Hostname, "device_name", "hostname");
            info.Firmware = FirstString(data, info.Firmware, "software_version", "version");
            info.SerialNumber = FirstString(data, info.SerialNumber, "serial_number");
        }

        protected override void ApplyFirmware(JsonValue data, DeviceInfo info)
        {
            // The firmware reply is applied separately and may overwrite the firmware version set
            // from system info.
            info.Firmware = FirstString(data, info.Firmware, "softwareVersion", "firmwareVersion", "software_version");
            info.HardwareVersion = FirstString(data, info.HardwareVersion, "hardwareVersion", "hardware_version");
        }

        protected override WorkMode ReadMode(JsonValue data)
        {
            // The order is the reverse of N50/N60: the mode member is tried first, then the data
            // as a plain string. For example, {"mode":"decode"} gives Decode.
            string text = data.Get("mode").AsString(data.AsString(string.Empty));
            return text.IndexOf("enc", System.StringComparison.OrdinalIgnoreCase) >= 0 ? WorkMode.Encode :
                   text.IndexOf("dec", System.StringComparison.OrdinalIgnoreCase) >= 0 ? WorkMode.Decode : WorkMode.Unknown;
        }
        protected override void ReplacePresets(JsonValue data, System.Collections.Generic.IList<PresetInfo> presets)
        {
            N50N60Adapter.ReplacePresetList(data, presets);
        }

        protected override void ReplaceOutputs(JsonValue data, System.Collections.Generic.IList<OutputInfo> outputs)
        {
            // Outputs are rebuilt from scratch for each reply, one per array item.
            outputs.Clear(); JsonValue array = NormalizeArray(data);
            for (int i = 0; i < array.ArrayValue.Count; i++)
            {
                JsonValue item = array.ArrayValue[i];
                // An item with no id or name gets its 1-based position, so the third such item
                // becomes "3". Type falls back to "PRIMARY". Connected uses connected, then
                // support, then false, and Enabled is false when enable is missing.
                outputs.Add(new OutputInfo { Id = FirstString(item, (i + 1).ToString(CultureInfo.InvariantCulture), "id", "name"), Type = FirstString(item, "PRIMARY", "label", "mode", "type"),
                    Connected = item.Get("connected").AsBoolean(item.Get("support").AsBoolean(false)), Enabled = item.Get("enable").AsBoolean(false),
                    ConfiguredResolution = FirstString(item, string.Empty, "resolution"), ActualResolution = FirstString(item, string.Empty, "actual_resolution") });
            }
        }
    }
}
