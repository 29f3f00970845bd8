/*
 * Turns device operations into HTTP requests for a D350 decoder, checks and reshapes its JSON
 * replies, and folds the results into a shared CanonicalState. A caller builds a request with
 * Build, sends it, passes the reply to Parse, then hands the parsed result to Apply. Parse first
 * defers to the base class parse, then reshapes or checks the data for each operation. State also
 * flows backwards: Apply remembers the state it last wrote as LastState, and Build reads the
 * canvases cached there to check window selections. Build stores the output id of a canvas read in
 * _readOutput, and Parse stamps that id onto the reply, so each canvas read must be parsed before
 * the next one is built. Verify compares re-read data with the original arguments to confirm that
 * a command took effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Torsaren.Crestron.Core
{
    public sealed class D350Adapter : DeviceAdapterBase
    {
        /// <summary>
        /// Output id of the most recent GetCanvas or GetDecoderStatus build. Parse copies it onto
        /// the reply as output_id, so a second read built before the first is parsed would file the
        /// first reply under the wrong output.
        /// </summary>
        private string _readOutput;
        public override AdapterFamily Family { get { return AdapterFamily.D350; } }

        /// <summary>
        /// Returns the same seven features for every model; the model argument is not consulted.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model)
        {
            CapabilitySet set = new CapabilitySet();
            string[] features = new string[] { "Decode", "Source", "Preview", "Multiview", "Output", "NetworkRead", "Reboot" };
            foreach (string feature in features) set.Set(feature, true);
            return set;
        }

        /// <summary>
        /// Operations without a case throw NotSupportedException carrying the operation name. Each
        /// case except Authenticate breaks out to the shared token-header step below.
        /// </summary>
        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            ApiRequest request;
            switch (op)
            {
                // Returns at once, so the login request never gets the app token header. Username
                // and password are copied from the arguments as given.
                case DeviceOperation.Authenticate: return Post("/api/users/login", JsonValue.Object().Set("username", a.Get("username")).Set("password", a.Get("password")), null, null);
                case DeviceOperation.GetDeviceInfo: case DeviceOperation.GetWorkMode: case DeviceOperation.GetSystemState:
                case DeviceOperation.GetDeviceRuntime: request = Get("/api/report/system_info", null, null); break;
                case DeviceOperation.GetHostname: request = Get("/api/sys/device/get", null, null); break;
                case DeviceOperation.GetSources: request = Post("/api/source/groups/list", JsonValue.Object(), null, null); break;
                case DeviceOperation.GetPresets: request = Get("/api/preview/get", null, null); break;
                case DeviceOperation.GetLayouts: request = Get("/api/layout/list", null, null); break;
                case DeviceOperation.GetOutputs: request = Get("/api/output/list", null, null); break;
                case DeviceOperation.GetDecoderStatus: case DeviceOperation.GetCanvas:
                    // The output id falls back to "1" when absent. Empty or "-1" is refused before
                    // any request is made, and the id is escaped into the query string.
                    _readOutput = a.Get("output_id").AsString("1"); if (string.IsNullOrEmpty(_readOutput) || _readOutput == "-1") throw new ArgumentException("Choose a valid output_id."); request = Get("/api/output/get?output_id=" + Uri.EscapeDataString(_readOutput), null, null); break;
                case DeviceOperation.SelectSource: case DeviceOperation.SelectPreview:
                    string output = RequiredString(a, "output_id"); int pos = Positive(a, "pos_id");
                    // The target window is checked against the canvas cached by an earlier canvas
                    // read, so this output's layout must have been read first. The layout_id sent
                    // with the request also comes from that cache, not from the arguments.
                    JsonValue canvas = LastState == null ? JsonValue.Null() : LastState.Multiview.Canvases.Get(output);
                    // Matching is by string form: pos 3 matches a position row whose id reads "3".
                    if (Find(canvas.Get("position"), "id", pos.ToString()).Kind == JsonKind.Null) throw new ArgumentException("Target window no longer exists; refresh the layout.");
                    string stream = RequiredString(a, "stream_id");
                    request = Post("/api/output/source/set",
                        JsonValue.Object().Set("to", JsonValue.Object().Set("output_id", JsonValue.From(output)).Set("pos_id", JsonValue.From(pos))
                            .Set("stream_id", JsonValue.From(stream)).Set("layout_id", canvas.Get("layout_id"))), null, null);
                    break;
                case DeviceOperation.SelectLayout: request = Post("/api/layout/select", JsonValue.Object().Set("output_id", JsonValue.From(RequiredString(a, "output_id"))).Set("layout_id", JsonValue.From(Positive(a, "layout_id"))), null, null); break;
                case DeviceOperation.ClearWindow: request = Post("/api/output/source/remove", JsonValue.Object().Set("output_id", JsonValue.From(RequiredString(a, "output_id"))).Set("pos_id", JsonValue.From(Positive(a, "pos_id"))), null, null); break;
                case DeviceOperation.AddPreview: request = Post("/api/preview/source/modify", JsonValue.Object().Set("to", JsonValue.Object().Set("stream_id", JsonValue.From(RequiredString(a, "stream_id")))), null, null); break;
                // The preview_id argument is sent to the device as pos_id.
                case DeviceOperation.RemovePreview: request = Post("/api/preview/source/remove", JsonValue.Object().Set("pos_id", JsonValue.From(Positive(a, "preview_id"))), null, null); break;
                case DeviceOperation.GetNetwork: request = Get("/api/network/get", null, null); break;
                case DeviceOperation.Reboot: request = Get("/api/sys/reboot", null, null); break;
                default: throw new NotSupportedException(op.ToString());
            }
            // The token is wrapped in a JSON object and serialized into the "app" header on every
            // post-login request.
            if (auth != null && auth.IsAuthenticated) request.Headers["app"] = JsonValue.Object().Set("token", JsonValue.From(auth.Token)).ToString();
            return request;
        }

        /// <summary>
        /// Accepts only integers of 1 or more. When the field is a JSON number, it must also equal
        /// the int RequiredInt returned, or it is rejected as invalid.
        /// </summary>
        private static int Positive(JsonValue a, string field)
        {
            int v = RequiredInt(a, field);
            if (v < 1 || (a.Get(field).Kind == JsonKind.Number && a.Get(field).NumberValue != v)) throw new ArgumentException("Invalid " + field);
            return v;
        }

        /// <summary>
        /// Linear scan that returns the first row whose key, read as a string, equals id. It
        /// returns JsonValue.Null when nothing matches, which callers detect through Kind.
        /// </summary>
        public static JsonValue Find(JsonValue rows, string key, string id)
        {
            foreach (JsonValue row in rows.ArrayValue) if (row.Get(key).AsString("") == id) return row;
            return JsonValue.Null();
        }

        protected override AdapterResult ParseEnvelope(JsonValue root, int status)
        {
            // A non-2xx status fails before the body is looked at.
            if (status < 200 || status >= 300) return Failure(CanonicalError.ApiError, "HTTP " + status);
            if (root.Get("result").AsString("") != "ok")
            {
                // "code" is preferred over "msg". Code "2" or result "auth-failed" counts as an
                // auth failure, and any other refusal as a rejected command. A code that is not
                // numeric is reported as "unknown".
                string code = root.Get("code").AsString(root.Get("msg").AsString(""));
                int n;
                return Failure(code == "2" || root.Get("result").AsString("") == "auth-failed" ? CanonicalError.AuthFailed : CanonicalError.CommandRejected,
                    "D350 rejected request (code " + (int.TryParse(code, out n) ? n.ToString() : "unknown") + ").");
            }
            // The payload is the "data" member when present, otherwise the whole root, so replies
            // without a data wrapper still succeed.
            return Success(root.Get("data").Kind == JsonKind.Null ? root : root.Get("data"));
        }

        protected override void ParseAuthentication(JsonValue data, AuthContext auth, AdapterResult result)
        {
            string token = data.Get("token").AsString("");
            // A missing or empty token turns an otherwise successful login into AuthFailed and
            // leaves auth.Token unchanged.
            if (token.Length == 0) { result.Success = false; result.Error = CanonicalError.AuthFailed; result.Message = "Login did not return a token."; return; }
            auth.Token = token;
        }

        public override AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            AdapterResult result = base.Parse(op, response, auth);
            if (!result.Success)
            {
                // For a login, TokenExpired and CommandRejected are both remapped to AuthFailed,
                // so bad credentials surface as one error kind.
                if (op == DeviceOperation.Authenticate && (result.Error == CanonicalError.TokenExpired || result.Error == CanonicalError.CommandRejected))
                    result.Error = CanonicalError.AuthFailed;
                return result;
            }
            if (op == DeviceOperation.GetCanvas || op == DeviceOperation.GetDecoderStatus)
            {
                if (result.Data.Get("position").Kind != JsonKind.Array) return Failure(CanonicalError.ParseError, "Output response has no position array.");
                // Stamps the output id stored by Build so that Apply can key the canvas cache by
                // it.
                result.Data.Set("output_id", JsonValue.From(_readOutput));
            }
            if (op == DeviceOperation.GetSources)
            {
                if (result.Data.Kind != JsonKind.Array) return Failure(CanonicalError.ParseError, "Source response has no group array.");
                // Flattens groups into one row per stream, each carrying its group's id and name.
                // Two groups with 3 and 2 streams yield 5 rows.
                JsonValue rows = JsonValue.Array();
                foreach (JsonValue group in result.Data.ArrayValue)
                    foreach (JsonValue stream in group.Get("streams").ArrayValue)
                        rows.Add(JsonValue.Object().Set("id", stream.Get("id")).Set("name", stream.Get("name")).Set("type", stream.Get("type"))
                            .Set("status", stream.Get("status")).Set("group_id", group.Get("id")).Set("group_name", group.Get("name")));
                result.Data = rows;
            }
            if (op == DeviceOperation.GetPresets)
            {
                if (result.Data.Get("position").Kind != JsonKind.Array) return Failure(CanonicalError.ParseError, "Preview response has no position array.");
                JsonValue rows = JsonValue.Array();
                foreach (JsonValue preview in result.Data.Get("position").ArrayValue)
                    rows.Add(JsonValue.Object().Set("id", preview.Get("id")).Set("stream_id", preview.Get("stream_id")).Set("stream_name", preview.Get("stream_name"))
                        .Set("status", preview.Get("status")).Set("type", preview.Get("type")).Set("resolution", preview.Get("resolution")));
                // Wrapped back under "position" so Apply reads the same shape as the raw reply.
                result.Data = JsonValue.Object().Set("position", rows);
            }
            // Layouts and outputs pass through unchanged but must be arrays.
            if ((op == DeviceOperation.GetLayouts || op == DeviceOperation.GetOutputs) && result.Data.Kind != JsonKind.Array) return Failure(CanonicalError.ParseError, "List response is not an array.");
            return result;
        }

        public override void Apply(DeviceOperation op, AdapterResult r, CanonicalState state)
        {
            // Stored even when the result failed; Build later reads canvases from this object.
            LastState = state;
            // A failure only records the error and bumps Revision, so the other fields keep their
            // previous values.
            if (!r.Success) { state.Error = r.Error; state.ErrorMessage = r.Message; state.Revision++; return; }
            // Each success clears the error and reasserts the family, the capabilities and
            // DecoderOnly mode.
            state.Error = CanonicalError.None; state.ErrorMessage = ""; state.Adapter = Family; state.Capabilities = CreateCapabilities(state.Device.Model); state.Mode = WorkMode.DecoderOnly;
            if (op == DeviceOperation.Authenticate) state.Authenticated = true;
            if (op == DeviceOperation.GetDeviceInfo || op == DeviceOperation.GetSystemState || op == DeviceOperation.GetWorkMode || op == DeviceOperation.GetDeviceRuntime)
            {
                // All four operations read the same system_info reply, so each one refreshes
                // device info and the usage figures.
                ApplyDeviceInfo(r.Data, state.Device); state.System.CpuPercent = r.Data.Path("cpu", "percent").NumberValue; state.System.MemoryPercent = r.Data.Path("mem", "percent").NumberValue;
                state.System.DiskPercent = r.Data.Path("disk", "percent").NumberValue; state.System.TemperatureCelsius = r.Data.Path("cpu", "temperature").NumberValue;
            }
            if (op == DeviceOperation.GetHostname) state.Device.Hostname = r.Data.Get("device_name").AsString("").Trim();
            if (op == DeviceOperation.GetSources) state.Multiview.Sources = r.Data;
            if (op == DeviceOperation.GetPresets) state.Multiview.Preview = r.Data.Get("position");
            if (op == DeviceOperation.GetLayouts) state.Multiview.Layouts = r.Data;
            if (op == DeviceOperation.GetOutputs)
            {
                state.Multiview.Outputs = JsonValue.Array();
                // Keeps only outputs with a positive id; a missing id reads as -1 and is dropped.
                foreach (JsonValue o in r.Data.ArrayValue) if (o.Get("id").AsInt(-1) > 0) state.Multiview.Outputs.Add(o);
                ReplaceOutputs(state.Multiview.Outputs, state.Outputs);
            }
            // Caches the canvas under the stamped output id, the key SelectSource and
            // SelectPreview look up in Build.
            if (op == DeviceOperation.GetCanvas || op == DeviceOperation.GetDecoderStatus) state.Multiview.Canvases.Set(r.Data.Get("output_id").AsString(""), r.Data);
            state.Revision++;
        }

        protected override void ApplyDeviceInfo(JsonValue data, DeviceInfo info)
        {
            // Manufacturer is fixed. The other fields are trimmed strings, mostly taken from the
            // nested version object.
            info.Manufacturer = "Torsaren"; info.Model = data.Path("version", "product").AsString("").Trim(); info.Hostname = data.Get("hostname").AsString("").Trim();
            info.Firmware = data.Path("version", "firmwareVersion").AsString("").Trim(); info.HardwareVersion = data.Path("version", "hardwareVersion").AsString("").Trim();
            info.SerialNumber = data.Path("version", "serialnumber").AsString("").Trim();
        }
        protected override WorkMode ReadMode(JsonValue data) { return WorkMode.DecoderOnly; }
        /// <summary>
        /// Presets are always cleared; this adapter produces none.
        /// </summary>
        protected override void ReplacePresets(JsonValue data, IList<PresetInfo> presets) { presets.Clear(); }
        protected override void ReplaceOutputs(JsonValue data, IList<OutputInfo> outputs)
        {
            outputs.Clear();
            // Every output is reported as an enabled CANVAS, with its resolution taken from
            // res_name.
            foreach (JsonValue o in data.ArrayValue) outputs.Add(new OutputInfo { Id = o.Get("id").AsString(""), Type = "CANVAS", Enabled = true, ConfiguredResolution = o.Get("res_name").AsString("") });
        }
        /// <summary>
        /// The preview operations inspect the preview position list. Every other operation first
        /// requires the data to belong to the same output_id as the arguments.
        /// </summary>
        public static bool Verify(DeviceOperation op, JsonValue args, JsonValue data)
        {
            if (op == DeviceOperation.AddPreview) return Find(data.Get("position"), "stream_id", args.Get("stream_id").AsString("")).Kind != JsonKind.Null;
            if (op == DeviceOperation.RemovePreview) return Find(data.Get("position"), "id", args.Get("preview_id").AsString("")).Kind == JsonKind.Null;
            if (data.Get("output_id").AsString("") != args.Get("output_id").AsString("")) return false;
            // The fallbacks differ (-1 and -2), so a layout_id missing from both sides never
            // counts as a match.
            if (op == DeviceOperation.SelectLayout) return data.Get("layout_id").AsInt(-1) == args.Get("layout_id").AsInt(-2);
            JsonValue row = Find(data.Get("position"), "id", args.Get("pos_id").AsString(""));
            if (row.Kind == JsonKind.Null) return false;
            // ClearWindow expects an empty stream_id in the window, while the selection operations
            // expect the requested stream. A row without stream_id reads as null and matches
            // neither.
            return row.Get("stream_id").AsString(null) == (op == DeviceOperation.ClearWindow ? "" : args.Get("stream_id").AsString(""));
        }
    }

}
