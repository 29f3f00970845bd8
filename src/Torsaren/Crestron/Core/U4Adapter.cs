/*
 * Adapts the generic device pipeline to the U4 decoder. Build turns each DeviceOperation into an
 * HTTP request, or hands operations from GetEncodingMode onward to QsysOperations. Parse checks
 * the U4 JSON envelope and the shape each operation expects, and Apply projects the parsed data
 * into CanonicalState. Parsing GetDeviceInfo records whether the device calls itself U4, and
 * ValidateU4Command uses that flag to refuse write commands, so identity is only enforced after
 * device info has been read. The adapter also answers the authentication-policy probe with a
 * request that carries no token.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Torsaren.Crestron.Core
{
    public sealed class U4Adapter : DeviceAdapterBase, IAuthenticationPolicyAdapter
    {
        /// <summary>
        /// Set only while parsing GetDeviceInfo. It is false until then, so writes are not blocked
        /// before identity is known, and a later successful U4 reading clears it again.
        /// </summary>
        private bool _identityMismatch;

        public override AdapterFamily Family { get { return AdapterFamily.U4; } }

        /// <summary>
        /// The model argument is ignored: every U4 gets the same 23 flags, all true, and a preset
        /// range of 1 to 100. Any capability not listed reports false through Supports.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model)
        {
            var c = new CapabilitySet { PresetMinimum = 1, PresetMaximum = 100 };
            string[] v = { "Decode", "DecoderOnly", "NDIHB", "NDIHX", "Preset", "PresetShortcut", "Source", "Discovery", "DiscoveryServer", "Output", "HDMIOutput", "DPOutput", "USBOutput", "FourKOwner", "PTZ", "NetworkRead", "NetworkWrite", "StaticRoutes", "Reboot", "FactoryReset", "Maintenance", "SingleWindowDock", "DeferredReadback" };
            foreach (string f in v) c.Set(f, true);
            return c;
        }

        public override ApiRequest Build(DeviceOperation op, JsonValue args, AuthContext auth)
        {
            // Validation runs before routing, so QsysOperations requests are checked too. Bad
            // input surfaces as a thrown ArgumentException or NotSupportedException, not as an
            // AdapterResult.
            ValidateU4Command(op, args);
            // This depends on the enum's order. Every operation declared at or after
            // GetEncodingMode is routed here and never reaches the branches below, so
            // reordering the enum changes where requests go.
            if (op >= DeviceOperation.GetEncodingMode) return QsysOperations.Build(Family, op, args, auth, LastState);
            // Login carries no Authorization header, and only username and password are copied
            // from args; any other keys are dropped.
            if (op == DeviceOperation.Authenticate) return Post("/api/v1/auth/login", JsonValue.Object().Set("username", Arg(args, "username")).Set("password", Arg(args, "password")), null, null);
            // One call fetches version, cpu, memory, disk, uptime and temperature; Apply reads
            // disk and temperature from this payload.
            if (op == DeviceOperation.GetDeviceInfo) return Get("/api/v1/system/get-system-info?version=true&cpu=true&memory=true&disk=true&uptime=true&temperature=true", auth, "Authorization");
            if (op == DeviceOperation.GetHostname) return Get("/api/v1/system/get-hostname", auth, "Authorization");
            // The output list is requested, but ReadMode below ignores its data and always answers
            // DecoderOnly.
            if (op == DeviceOperation.GetWorkMode) return Get("/api/v1/output/list", auth, "Authorization");
            if (op == DeviceOperation.GetDecoderStatus) return Get("/api/v1/output/get?output_id=1", auth, "Authorization");
            if (op == DeviceOperation.GetSources) return Get("/api/v1/source/groups/list", auth, "Authorization");
            // Always targets output "1", position 0, forwarding only stream_id; validation has
            // already required stream_id and rejected any other pos_id.
            if (op == DeviceOperation.SelectSource) return Post("/api/v1/output/source/set", JsonValue.Object().Set("output_id", JsonValue.From("1")).Set("pos_id", JsonValue.From(0)).Set("stream_id", Arg(args, "stream_id")), auth, "Authorization");
            // The source, discovery-server, preset-save, network and route writes forward args
            // unchanged as the request body.
            if (op == DeviceOperation.AddSource) return Post("/api/v1/source/streams/add", args, auth, "Authorization");
            if (op == DeviceOperation.UpdateSource) return Post("/api/v1/source/streams/modify", args, auth, "Authorization");
            if (op == DeviceOperation.DeleteSource) return Post("/api/v1/source/streams/remove", args, auth, "Authorization");
            if (op == DeviceOperation.DiscoverSources) return Get("/api/v1/discovery/sources", auth, "Authorization");
            if (op == DeviceOperation.GetDiscoveryServer) return Get("/api/v1/discovery/all", auth, "Authorization");
            if (op == DeviceOperation.SetDiscoveryServer) return Post("/api/v1/discovery/server/add", args, auth, "Authorization");
            if (op == DeviceOperation.GetPresets) return Get("/api/v1/preset/list", auth, "Authorization");
            if (op == DeviceOperation.SavePreset) return Post("/api/v1/preset/save", args, auth, "Authorization");
            // Only id is sent; expected_stream_id is checked locally in ValidateU4Command and
            // never reaches the device.
            if (op == DeviceOperation.RecallPreset) return Post("/api/v1/preset/load", JsonValue.Object().Set("id", Arg(args, "id")), auth, "Authorization");
            if (op == DeviceOperation.DeletePreset) return Post("/api/v1/preset/remove", args, auth, "Authorization");
            if (op == DeviceOperation.GetOutputs) return Get("/api/v1/output/interfaces/get?output_id=1", auth, "Authorization");
            // Split by the presence of a non-null "resolution" key. For example,
            // {"resolution":"1080p60"} becomes SetOutputResolution, while {"audio_enable":true}
            // becomes SetOutputAudio.
            if (op == DeviceOperation.SetOutput) return QsysOperations.Build(Family, args.Get("resolution").Kind != JsonKind.Null ? DeviceOperation.SetOutputResolution : DeviceOperation.SetOutputAudio, args, auth, LastState);
            if (op == DeviceOperation.GetFourKOwner) return Get("/api/v1/output/4k-mode/get", auth, "Authorization");
            if (op == DeviceOperation.SetFourKOwner) return Post("/api/v1/output/4k-mode/set", JsonValue.Object().Set("interface", Arg(args, "interface")), auth, "Authorization");
            // Reading PTZ state is refused even though PtzControl below is built.
            if (op == DeviceOperation.GetPtz) throw new NotSupportedException(op.ToString());
            // A fresh body is built with defaults of output "1", position 0, action "stop-all" and
            // speed 0, so empty args send a stop-all. The preset id is added only when supplied.
            if (op == DeviceOperation.PtzControl) { var b = JsonValue.Object().Set("output_id", JsonValue.From(Arg(args, "output_id").AsString("1"))).Set("pos_id", JsonValue.From(Arg(args, "pos_id").AsInt(0))).Set("action", JsonValue.From(Arg(args, "action").AsString("stop-all"))).Set("speed", JsonValue.From(Arg(args, "speed").AsInt(0))); if (Arg(args, "id").Kind != JsonKind.Null) b.Set("id", JsonValue.From(Arg(args, "id").AsInt(0))); return Post("/api/v1/ptz/control", b, auth, "Authorization"); }
            if (op == DeviceOperation.GetNetwork) return Get("/api/v1/network/list", auth, "Authorization");
            if (op == DeviceOperation.SetNetwork) return Post("/api/v1/network/modify", args, auth, "Authorization");
            if (op == DeviceOperation.GetRoutes) return Get("/api/v1/static-route/list", auth, "Authorization");
            if (op == DeviceOperation.AddRoute) return Post("/api/v1/static-route/add", args, auth, "Authorization");
            if (op == DeviceOperation.UpdateRoute) return Post("/api/v1/static-route/modify", args, auth, "Authorization");
            if (op == DeviceOperation.DeleteRoute) return Post("/api/v1/static-route/remove", args, auth, "Authorization");
            // GetSystemState sends the same request as GetDeviceInfo, and Apply handles both the
            // same way.
            if (op == DeviceOperation.GetSystemState) return Build(DeviceOperation.GetDeviceInfo, args, auth);
            if (op == DeviceOperation.GetMaintenance) return Get("/api/v1/maintenance/get", auth, "Authorization");
            if (op == DeviceOperation.SetMaintenance) return Post("/api/v1/maintenance/modify", args, auth, "Authorization");
            if (op == DeviceOperation.Reboot) return Post("/api/v1/system/reboot", JsonValue.Object(), auth, "Authorization");
            if (op == DeviceOperation.FactoryReset) return Post("/api/v1/system/factory-reset", JsonValue.Object(), auth, "Authorization");
            // Any operation before GetEncodingMode without a branch above ends up here.
            throw new NotSupportedException(op.ToString());
        }

        protected override AdapterResult ParseEnvelope(JsonValue root, int status)
        {
            // HTTP status is judged first: 401 or 403 means AuthFailed whatever the body says, and
            // any other non-2xx status is an ApiError.
            if (status == 401 || status == 403) return Failure(CanonicalError.AuthFailed, "Device rejected authentication.");
            if (status < 200 || status >= 300) return Failure(CanonicalError.ApiError, "HTTP " + status);
            JsonValue c = root.Get("code");
            // The business code must be an integral JSON number; a string "0" or 0.5 is a
            // ParseError.
            if (c.Kind != JsonKind.Number || c.NumberValue != Math.Truncate(c.NumberValue)) return Failure(CanonicalError.ParseError, "Missing or invalid U4 business code.");
            int code = c.AsInt(-1);
            // A top-level 0 can be overridden by data.err_code. For example, err_code 4011 becomes
            // CommandRejected.
            if (code == 0 && root.Path("data", "err_code").Kind == JsonKind.Number) code = root.Path("data", "err_code").AsInt(0);
            // A 0 code with data.result "error" becomes -1 and is reported as ApiError.
            if (code == 0 && root.Path("data", "result").AsString("") == "error") code = -1;
            // Every result except a success keeps the code in DeviceCode, and the message uses the
            // device's "msg" text or "Device error".
            switch (code)
            {
                // On success the payload is the "data" member when present, otherwise the whole
                // root.
                case 0: AdapterResult ok = Success(root.Get("data").Kind != JsonKind.Null ? root.Get("data") : root); ok.DeviceCode = code.ToString(CultureInfo.InvariantCulture); return ok;
                // Both the HTTP-style 401 and the 40101 code map to AuthFailed.
                case 401: case 40101: AdapterResult auth = Failure(CanonicalError.AuthFailed, "U4 business code " + code + ": " + root.Get("msg").AsString("Device error")); auth.DeviceCode = code.ToString(CultureInfo.InvariantCulture); return auth;
                case 403: case 4011:
                    // 4011 gets a fixed message about 4K ownership, while 403 uses the device's
                    // own text.
                    AdapterResult f = Failure(CanonicalError.CommandRejected, code == 4011 ? "Selected interface does not own 4K output (4011)." : "U4 business code " + code + ": " + root.Get("msg").AsString("Device error"));
                    f.DeviceCode = code.ToString(CultureInfo.InvariantCulture);
                    return f;
                case 429: AdapterResult busy = Failure(CanonicalError.DeviceBusy, "U4 business code 429: " + root.Get("msg").AsString("Device error")); busy.DeviceCode = code.ToString(CultureInfo.InvariantCulture); return busy;
                case 400: AdapterResult bad = Failure(CanonicalError.InvalidParameter, "U4 business code 400: " + root.Get("msg").AsString("Device error")); bad.DeviceCode = code.ToString(CultureInfo.InvariantCulture); return bad;
                // Anything unlisted, including the -1 produced from result "error", becomes
                // ApiError.
                default: AdapterResult dev = Failure(CanonicalError.ApiError, "U4 business code " + code + ": " + root.Get("msg").AsString("Device error")); dev.DeviceCode = code.ToString(CultureInfo.InvariantCulture); return dev;
            }
        }

        protected override void ParseAuthentication(JsonValue data, AuthContext auth, AdapterResult result)
        {
            string token = data.Get("token").AsString(null);
            // A missing or empty token turns the result into a ParseError in place and leaves auth
            // unchanged.
            if (string.IsNullOrEmpty(token)) { result.Success = false; result.Error = CanonicalError.ParseError; result.Message = "Login response did not include a token."; return; }
            auth.Token = token;
            auth.ExpiresAtUnixSeconds = (long)data.Get("expires_at").NumberValue;
        }

        protected override void ApplyDeviceInfo(JsonValue data, DeviceInfo info)
        {
            JsonValue version = data.Get("version");
            // Manufacturer is fixed. Model falls back to "U4", and each other field keeps its
            // previous value when the version object lacks its key.
            info.Manufacturer = "Torsaren";
            info.Model = FirstString(version, "U4", "product");
            info.Firmware = FirstString(version, info.Firmware, "software_version");
            info.HardwareVersion = FirstString(version, info.HardwareVersion, "hardware_version");
            info.SerialNumber = FirstString(version, info.SerialNumber, "serial_number");
            // Uptime is looked up under the "uptime" key inside the "uptime" member, keeping the
            // old value as the fallback.
            info.UptimeSeconds = FirstNumber(data.Get("uptime"), info.UptimeSeconds, "uptime");
        }

        protected override WorkMode ReadMode(JsonValue data)
        {
            // The mode is fixed for this adapter, whatever the response holds.
            return WorkMode.DecoderOnly;
        }

        /// <summary>
        /// Preset rows are parsed by the shared list reader in N50N60Adapter.
        /// </summary>
        protected override void ReplacePresets(JsonValue data, System.Collections.Generic.IList<PresetInfo> presets) { N50N60Adapter.ReplacePresetList(data, presets); }
        protected override void ReplaceOutputs(JsonValue data, System.Collections.Generic.IList<OutputInfo> outputs)
        {
            // Cleared first, so the list mirrors only the latest response.
            outputs.Clear();
            JsonValue rows = NormalizeArray(data);
            for (int i = 0; i < rows.ArrayValue.Count; i++)
            {
                JsonValue row = rows.ArrayValue[i];
                // A row without an id takes its 1-based position; for example, the third row
                // becomes "3". Type copies the id.
                string id = FirstString(row, (i + 1).ToString(CultureInfo.InvariantCulture), "id");
                // A boolean "connected" wins when present. Otherwise only a "USB" row with a
                // usb_port above 0 counts as connected. Enabled is always true, and missing fields
                // become "" or 0.
                outputs.Add(new OutputInfo { Id = id, Type = id, Connected = row.Get("connected").AsBoolean(id == "USB" && row.Get("usb_port").AsInt(0) > 0), Enabled = true, ConfiguredResolution = FirstString(row, "", "resolution"), ActualResolution = FirstString(row, "", "actual_resolution"), Codec = FirstString(row, "", "codec"), ColorSampling = FirstString(row, "", "color_sampling"), AudioEnabled = row.Get("audio_enable").AsBoolean(false), AudioChannels = row.Get("audio_channels").AsInt(0), AudioSampling = row.Get("audio_sampling").AsInt(0) });
            }
        }

        /// <summary>
        /// No auth context is passed, so the probe can be sent before any login.
        /// </summary>
        public ApiRequest BuildAuthenticationPolicy() { return Get("/api/v1/auth/get-auth-enabled", null, null); }

        public AdapterResult ParseAuthenticationPolicy(TransportResponse response, AuthContext auth)
        {
            // Reuses the base envelope parsing, then insists that data.enabled is a JSON boolean;
            // a number or string there is a ParseError.
            AdapterResult r = base.Parse(DeviceOperation.GetWorkMode, response, auth);
            if (r.Success && r.Data.Get("enabled").Kind != JsonKind.Boolean) return Failure(CanonicalError.ParseError, "Missing U4 authentication enabled flag.");
            return r;
        }

        public override AdapterResult Parse(DeviceOperation operation, TransportResponse response, AuthContext auth)
        {
            AdapterResult envelope = base.Parse(operation, response, auth);
            // Envelope failures pass through unchanged; the shape checks below run only on
            // success.
            if (!envelope.Success) return envelope;
            if (operation == DeviceOperation.GetOutputs || operation == DeviceOperation.GetOutputSummary || operation == DeviceOperation.GetOutputAudio || operation == DeviceOperation.GetOutputResolutions || operation == DeviceOperation.GetPresets)
            {
                // List operations need data to be an array, and a single non-object row fails the
                // whole response.
                if (envelope.Data.Kind != JsonKind.Array) return Failure(CanonicalError.ParseError, "U4 list response is missing its data array.");
                foreach (JsonValue row in envelope.Data.ArrayValue) if (row.Kind != JsonKind.Object) return Failure(CanonicalError.ParseError, "Invalid U4 list record.");
            }
            if (operation == DeviceOperation.GetDecoderStatus)
            {
                // The decoder status must contain window "1" with an array "position", or the
                // response is rejected.
                JsonValue output = QsysProjection.Window(envelope.Data);
                if (output.Get("id").AsString("") != "1" || output.Get("position").Kind != JsonKind.Array) return Failure(CanonicalError.ParseError, "U4 output window 1 is missing.");
            }
            // Only the exact, case-sensitive values "HDMI" and "DP" are accepted.
            if (operation == DeviceOperation.GetFourKOwner && envelope.Data.Get("interface").AsString("") != "HDMI" && envelope.Data.Get("interface").AsString("") != "DP") return Failure(CanonicalError.ParseError, "Invalid U4 4K owner response.");
            if (operation == DeviceOperation.GetDeviceInfo)
            {
                string product = envelope.Data.Path("version", "product").AsString("");
                // Compared case-insensitively and refreshed on each successful GetDeviceInfo.
                // GetSystemState shares the request but does not touch the flag.
                _identityMismatch = !string.Equals(product, "U4", StringComparison.OrdinalIgnoreCase);
                if (_identityMismatch) return Failure(CanonicalError.Unsupported, "Device identity does not match the U4 adapter; commands disabled.");
            }
            return envelope;
        }

        private void ValidateU4Command(DeviceOperation op, JsonValue a)
        {
            // Write gate keyed on enum names: once a mismatch is seen, any operation not named
            // "Get..." is refused, except Authenticate and DiscoverSources. For example, Reboot is
            // blocked and GetPresets is allowed.
            if (!op.ToString().StartsWith("Get", StringComparison.Ordinal) && op != DeviceOperation.Authenticate && op != DeviceOperation.DiscoverSources && _identityMismatch) throw new NotSupportedException("Device identity does not match U4.");
            // Any output_id that does not read as "1" is rejected for every operation.
            if (a.Get("output_id").Kind != JsonKind.Null && a.Get("output_id").AsString("") != "1") throw new ArgumentException("U4 has only output window 1.");
            if (op == DeviceOperation.RecallPreset || op == DeviceOperation.DeletePreset)
            {
                JsonValue id = a.Get("id");
                // For example, 5 passes, while 0, 101, 5.5 and the string "5" are rejected.
                if (id.Kind != JsonKind.Number || id.NumberValue != Math.Truncate(id.NumberValue) || id.NumberValue < 1 || id.NumberValue > 100) throw new ArgumentException("Preset ID must be an integer from 1 to 100.");
                // When a cached state exists, recall also checks the cached presets. If several
                // share the id, the last one wins, and an entry with an empty SourceId counts as
                // gone.
                if (op == DeviceOperation.RecallPreset && LastState != null)
                {
                    PresetInfo preset = null; foreach (PresetInfo p in LastState.Presets) if (p.Id == id.AsInt(0)) preset = p;
                    if (preset == null || String.IsNullOrEmpty(preset.SourceId)) throw new ArgumentException("Preset no longer exists; refresh the preset list.");
                    // expected_stream_id is optional: when absent it defaults to the cached
                    // SourceId, so the check passes.
                    if (a.Get("expected_stream_id").AsString(preset.SourceId) != preset.SourceId) throw new ArgumentException("Preset source changed; refresh and select it again.");
                }
            }
            // stream_id must be present, and any pos_id given must be 0.
            if (op == DeviceOperation.SelectSource) { RequiredString(a, "stream_id"); if (a.Get("pos_id").Kind != JsonKind.Null && a.Get("pos_id").NumberValue != 0) throw new ArgumentException("U4 uses position 0."); }
            // The match is case-sensitive, as in Parse, so "hdmi" is refused.
            if (op == DeviceOperation.SetFourKOwner && a.Get("interface").AsString("") != "HDMI" && a.Get("interface").AsString("") != "DP") throw new ArgumentException("4K interface must be HDMI or DP.");
        }

        public override void Apply(DeviceOperation operation, AdapterResult result, CanonicalState state)
        {
            // The base projection always runs first; the U4 additions below apply only to
            // successful results.
            base.Apply(operation, result, state);
            if (!result.Success) return;
            // SourceUrl is redacted after the base fills it in. Online is true only when the
            // decoder source reports status 2.
            if (operation == DeviceOperation.GetDecoderStatus) { state.Decoder.SourceUrl = JsonRedactor.Redact(JsonValue.From(state.Decoder.SourceUrl)).AsString(""); state.Decoder.Online = QsysProjection.DecoderSource(result.Data).Get("status").AsInt(0) == 2; }
            if (operation == DeviceOperation.GetOutputs || operation == DeviceOperation.GetOutputSummary || operation == DeviceOperation.GetOutputAudio || operation == DeviceOperation.GetOutputResolutions)
            {
                ReplaceOutputs(result.Data, state.Outputs);
                // The same redacted payload is stored under all four keys, whichever of the four
                // output operations ran.
                foreach (string key in new[] { "outputs", "outputSummary", "outputAudio", "outputResolutions" }) state.Qsys.Set(key, JsonRedactor.Redact(result.Data));
            }
            if (operation == DeviceOperation.GetDeviceInfo || operation == DeviceOperation.GetDeviceRuntime || operation == DeviceOperation.GetSystemState)
            {
                // All three operations are projected as GetDeviceRuntime because they share one
                // payload.
                QsysProjection.Apply(Family, DeviceOperation.GetDeviceRuntime, result.Data, state);
                state.Device.NdiSdkVersion = result.Data.Path("version", "ndi_version").AsString(state.Device.NdiSdkVersion);
                double disk = result.Data.Path("disk", "percent").NumberValue;
                // Disk usage is overwritten only when the value is numeric; otherwise the previous
                // reading stays.
                if (result.Data.Path("disk", "percent").Kind == JsonKind.Number) state.System.DiskPercent = disk;
                // Takes the leading Celsius figure. For example, "45.5°C/113°F" gives 45.5 and "-3
                // C" gives -3, while "113F" does not match and leaves the old value.
                Match m = Regex.Match(result.Data.Get("temperature").AsString(""), @"^\s*(-?\d+(?:\.\d+)?)\s*°?C(?:/|$)", RegexOptions.IgnoreCase);
                double t;
                // A parsed value is also written into the deviceRuntime JSON object, with
                // temperature_reported set to true.
                if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out t)) { state.System.TemperatureCelsius = t; state.Qsys.Get("deviceRuntime").Set("temperature_c", JsonValue.From(t)).Set("temperature_reported", JsonValue.From(true)); }
            }
        }
    }
}
