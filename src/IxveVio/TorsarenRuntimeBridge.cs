/*
 * Wraps one TorsarenBridge device session for a control-system host. Host calls become
 * DeviceOperation requests with JSON arguments, and every change of the attached session's state
 * is spread over flat callbacks: connection, device, presets, outputs, encoder, decoder, tally,
 * record and system, plus paged views for dock, matrix, multiview and recorder. Attach has to come
 * before most calls; without a session, Execute and its helpers report Offline through
 * OperationCallback instead of queuing anything. Page numbers and the canvas target are kept in
 * fields, clamped each time the state is republished, and used to map a visible slot back to a
 * list item. String feedback getters read the session's Qsys JSON through dotted-path lookups that
 * try several candidate field names in order.
 */
using System;
using Torsaren.Crestron.Core;

namespace IxveVio
{
    /// <summary>
    /// Owns the inner TorsarenBridge and the event subscription on its session; Dispose releases
    /// both.
    /// </summary>
    public sealed class TorsarenRuntimeBridge : IDisposable
    {
        /// <summary>
        /// Created with the instance and disposed in Dispose; every device call goes through it.
        /// </summary>
        private readonly TorsarenBridge _bridge = new TorsarenBridge();
        /// <summary>
        /// Kept apart from _bridge.Session so that Unsubscribe detaches from the session that was
        /// actually hooked, even after _bridge.Attach has swapped in a different session.
        /// </summary>
        private DeviceSession _subscribedSession;
        /// <summary>
        /// Set when Configure throws and cleared when it succeeds. While it is set, Connect returns
        /// at once, so a failed Configure blocks connecting until a later Configure succeeds.
        /// </summary>
        private bool _configurationFailed;
        /// <summary>
        /// Always one of "USB", "HDMI" or "DP". SelectDockOutput sets it, ApplyDockOutput targets
        /// it, and PublishDock uses it to decide which resolution rows are available.
        /// </summary>
        private string _dockOutput = "USB";
        /// <summary>
        /// Panel id shown by PublishMatrix; CubeX1SetPanel refuses 0, so it stays positive.
        /// </summary>
        private ushort _matrixPanel = 1;
        /// <summary>
        /// One-based page per matrix list: index 0 panel inputs, 1 panel outputs, 2 panel
        /// templates, 3 panel list, matching the collections array in PublishMatrix.
        /// </summary>
        private readonly ushort[] _matrixPages = { 1, 1, 1, 1 };
        /// <summary>
        /// One-based page per multiview list: index 0 sources, 1 preview, 2 layouts, matching
        /// ListRows kinds 1 to 3.
        /// </summary>
        private readonly ushort[] _listPages = { 1, 1, 1 };
        /// <summary>
        /// Canvas output and window position that Target() puts into every canvas command and that
        /// PublishMultiview reads back.
        /// </summary>
        private string _canvasOutput = "1";
        private ushort _canvasPosition = 1;
        /// <summary>
        /// One-based page of ten preset ids, used by the quick preset slots and by the dock preset
        /// status rows.
        /// </summary>
        private ushort _presetPage = 1;
        /// <summary>
        /// One-based page of recorder sources; PublishRecorder clamps it to the page count.
        /// </summary>
        private ushort _cubePage = 1;
        /// <summary>
        /// The ten source rows PublishRecorder last showed, with null for an empty row.
        /// CubeSelectSource resolves a slot from this cache, so a selection matches what was
        /// displayed even if the state has moved on since.
        /// </summary>
        private readonly JsonValue[] _cubeRows = new JsonValue[10];
        /// <summary>
        /// Preset id of the newest RecallPreset request; it is 0 and _presetPending is false when
        /// nothing is outstanding.
        /// </summary>
        private ushort _pendingPresetId;
        private bool _presetPending;
        /// <summary>
        /// Incremented for every RecallPreset request. A completion clears the pending flag only
        /// when it carries the latest number, so an older request that finishes late does not end
        /// the newer one's pending state.
        /// </summary>
        private int _presetRequestSequence;
        /// <summary>
        /// Every callback is optional: publishers check each one for null before use, and a null
        /// property just skips that feed.
        /// </summary>
        public TorsarenConnectionCallback ConnectionCallback { get; set; }
        public TorsarenDeviceCallback DeviceCallback { get; set; }
        public TorsarenOperationCallback OperationCallback { get; set; }
        public TorsarenDataCallback DataCallback { get; set; }
        public TorsarenPresetCallback PresetCallback { get; set; }
        public TorsarenOutputCallback OutputCallback { get; set; }
        public TorsarenEncoderCallback EncoderCallback { get; set; }
        public TorsarenDecoderCallback DecoderCallback { get; set; }
        public TorsarenTallyCallback TallyCallback { get; set; }
        public TorsarenRecordCallback RecordCallback { get; set; }
        public TorsarenSystemCallback SystemCallback { get; set; }

        public TorsarenRuntimeBridge()
        {
            // Runs the runtime initialization each time a bridge is constructed; the _bridge field
            // initializer has already run by then.
            TorsarenRuntime.Initialize();
        }

        /// <summary>
        /// Detaches from any earlier session first so its state changes stop reaching the
        /// callbacks. It then hooks the new session and publishes its current state at once, so the
        /// host gets a full snapshot without waiting for a change. If _bridge.Attach throws, the
        /// old subscription is already gone and none is left.
        /// </summary>
        public void Attach(string sessionKey)
        {
            Unsubscribe();
            _bridge.Attach(sessionKey);
            _subscribedSession = _bridge.Session;
            _subscribedSession.StateChanged += OnStateChanged;
            OnStateChanged(_subscribedSession.State);
        }

        /// <summary>
        /// useHttps and allowSelfSigned arrive as ushort flags from the host. Exceptions are not
        /// rethrown: they are turned into a ConnectionCallback report with connection 0, not
        /// authenticated and adapter "Auto".
        /// </summary>
        public void Configure(string endpoint, string username, string password,
                              string language, ushort useHttps, ushort allowSelfSigned,
                              string adapterOverride)
        {
            try
            {
                _bridge.Configure(endpoint, username, password, language, useHttps, allowSelfSigned, adapterOverride);
                _configurationFailed = false;
            }
            catch (Exception ex)
            {
                _configurationFailed = true;
                // Only an exception whose message is exactly "SessionConflict" is reported as
                // SessionConflict; every other failure becomes InvalidParameter with a generic
                // settings message.
                CanonicalError error = ex.Message == "SessionConflict" ?
                    CanonicalError.SessionConflict : CanonicalError.InvalidParameter;
                var callback = ConnectionCallback;
                if (callback != null)
                {
                    callback(0, 0, "Auto", (ushort)error,
                             error == CanonicalError.SessionConflict ?
                                 "This Session_Key is already configured for another device or account." :
                                 "Attach a session and provide valid device connection settings.");
                }
            }
        }

        /// <summary>
        /// Does nothing after a failed Configure, which has already reported its error. Any
        /// exception from the inner Connect is reported as InvalidParameter on ConnectionCallback.
        /// </summary>
        public void Connect()
        {
            if (_configurationFailed) return;
            try
            {
                _bridge.Connect();
            }
            catch (Exception)
            {
                var callback = ConnectionCallback;
                if (callback != null)
                    callback(0, 0, "Auto", (ushort)CanonicalError.InvalidParameter,
                             "Configure the device connection before connecting.");
            }
        }
        public void Disconnect() { _bridge.Disconnect(); }
        public void Refresh() { _bridge.Refresh(); }
        public void SetPollingInterval(ushort seconds) { _bridge.SetPollingInterval(seconds); }
        /// <summary>
        /// Returns 1 or 0 so the host gets a digital value; with no session every capability reads
        /// 0.
        /// </summary>
        public ushort Supports(string capability) { return _bridge.Session != null && _bridge.Session.State.Capabilities.Supports(capability) ? (ushort)1 : (ushort)0; }
        /// <summary>
        /// Counts are clamped to ushort.MaxValue before the cast so a huge list cannot wrap: 70000
        /// presets would report 65535.
        /// </summary>
        public ushort PresetCount() { return _bridge.Session == null ? (ushort)0 : (ushort)Math.Min(ushort.MaxValue, _bridge.Session.State.Presets.Count); }
        public ushort OutputCount() { return _bridge.Session == null ? (ushort)0 : (ushort)Math.Min(ushort.MaxValue, _bridge.Session.State.Outputs.Count); }
        /// <summary>
        /// Empty without a session; otherwise the 4K owner id, cut to 255 characters by Safe.
        /// </summary>
        public string FourKOwner() { return _bridge.Session == null ? string.Empty : Safe(_bridge.Session.State.FourKOutputId); }
        /// <summary>
        /// Builds the JSON by concatenation, which is well formed because a ushort prints as plain
        /// digits: id 7 gives {"id":7}. It then goes through Execute, so the pending-preset
        /// tracking applies.
        /// </summary>
        public void RecallPreset(ushort id) { Execute((ushort)DeviceOperation.RecallPreset, "{\"id\":" + id.ToString() + "}"); }
        public void SetMode(string mode)
        {
            Execute((ushort)DeviceOperation.SetWorkMode, JsonValue.Object().Set("mode", JsonValue.From(mode)).ToString());
        }
        /// <summary>
        /// Central path for every device command. Checks run in order: a session is attached, the
        /// number is a defined DeviceOperation, and the arguments parse to a JSON object. The first
        /// failure is reported on OperationCallback with success 0 and nothing is queued.
        /// </summary>
        public void Execute(ushort operation, string argumentsJson)
        {
            // The cast is done before validation; Enum.IsDefined below is what rejects numbers
            // outside the enum.
            DeviceOperation op = (DeviceOperation)operation;
            if (_bridge.Session == null)
            {
                ReportOperationFailure(operation, CanonicalError.Offline, "Attach a session first.");
                return;
            }
            if (!Enum.IsDefined(typeof(DeviceOperation), op))
            {
                ReportOperationFailure(operation, CanonicalError.Unsupported, "Unknown device operation.");
                return;
            }
            JsonValue request;
            // Null or empty arguments count as an empty object, so callers can pass "" for
            // commands without parameters.
            try { request = string.IsNullOrEmpty(argumentsJson) ? JsonValue.Object() : JsonValue.Parse(argumentsJson); }
            catch (Exception) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Arguments_JSON must be a valid JSON object."); return; }
            // Valid JSON that is not an object, such as an array or a number, is rejected as well.
            if (request.Kind != JsonKind.Object) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Arguments_JSON must be a JSON object."); return; }
            // Starts preset tracking only after validation has passed, so a rejected request never
            // shows a preset as pending. The sequence it returns is captured by the completion
            // delegate below.
            int presetSequence = op == DeviceOperation.RecallPreset ? BeginPresetRequest(request) : 0;
            // On dock-capable sessions, adds expected_stream_id with the SourceId of the loaded
            // preset whose id matches. A missing or non-numeric id reads as -1, and if several
            // presets share the id the last one wins.
            if (op == DeviceOperation.RecallPreset && _bridge.Session.State.Capabilities.Supports("SingleWindowDock"))
            {
                foreach (PresetInfo preset in _bridge.Session.State.Presets)
                    if (preset.Id == request.Get("id").AsInt(-1))
                        request.Set("expected_stream_id", JsonValue.From(preset.SourceId));
            }
            // The coalescing key is "simpl:" plus the operation name. For the three output
            // operations the target is appended, using id and falling back to interface, so
            // SetOutput for "HDMI" gets "simpl:SetOutput:HDMI" and a different key from "DP".
            string coalescing = "simpl:" + op;
            if (op == DeviceOperation.SetOutput || op == DeviceOperation.SetOutputAudio ||
                op == DeviceOperation.SetOutputResolution)
                coalescing += ":" + request.Get("id").AsString(request.Get("interface").AsString(""));
            // Queued at High priority. On sessions with Matrix, Multiview or RecorderChannels
            // support the key is null, so those requests carry no coalescing key at all.
            _bridge.Session.Execute(
                op,
                request,
                QueuePriority.High,
                _bridge.Session.State.Capabilities.Supports("Matrix") ||
                _bridge.Session.State.Capabilities.Supports("Multiview") ||
                _bridge.Session.State.Capabilities.Supports("RecorderChannels") ? null : coalescing,
                delegate (DeviceOperation completed, AdapterResult result)
                {
                    // Clears the pending preset only when this completion belongs to the newest
                    // recall; see CompletePresetRequest.
                    if (op == DeviceOperation.RecallPreset) CompletePresetRequest(presetSequence);
                    var callback = OperationCallback;
                    if (callback != null)
                        callback((ushort)completed, (ushort)(result.Success ? 1 : 0),
                                 (ushort)result.Error, Safe(result.Message));
                    // Result data is sent only for successful operations, redacted first and cut
                    // to 8192 characters.
                    var data = DataCallback;
                    if (data != null && result.Success)
                        data((ushort)completed, SafeLong(JsonRedactor.Redact(result.Data).ToString()));
                });
        }

        /// <summary>
        /// Reports a failure without queuing anything: success is 0 and the operation number is
        /// passed back unchanged, even when it is not a defined operation.
        /// </summary>
        private void ReportOperationFailure(ushort operation, CanonicalError error, string message)
        {
            var callback = OperationCallback;
            if (callback != null)
                callback(operation, 0, (ushort)error, message);
        }

        /// <summary>
        /// Republishes everything on each state change, including the paged dock, matrix,
        /// multiview, recorder and preset views, which also clamp their stored page numbers here.
        /// Attach calls it directly once, so the first snapshot goes out before any event fires.
        /// </summary>
        private void OnStateChanged(CanonicalState state)
        {
            var callback = ConnectionCallback;
            if (callback != null)
                callback((ushort)state.Connection, (ushort)(state.Authenticated ? 1 : 0), state.Adapter.ToString(),
                         (ushort)state.Error, Safe(state.ErrorMessage));
            var device = DeviceCallback;
            if (device != null)
                device(Safe(state.Device.Model), Safe(state.Device.Hostname), Safe(state.Device.Firmware),
                       Safe(state.Device.HardwareVersion), Safe(state.Device.SerialNumber),
                       (ushort)state.Mode, (ushort)(state.Revision & 0xffffL));
            var presets = PresetCallback;
            if (presets != null)
            {
                // A call with index 0 and empty values comes first as a reset marker, then rows
                // from 1; at most 100 presets are sent, in the state's list order.
                presets(0, 0, string.Empty, 0);
                int count = state.Presets.Count > 100 ? 100 : state.Presets.Count;
                for (int i = 0; i < count; i++)
                {
                    PresetInfo preset = state.Presets[i];
                    presets((ushort)(i + 1), (ushort)preset.Id, Safe(preset.Name), (ushort)(preset.Current ? 1 : 0));
                }
            }
            var outputs = OutputCallback;
            if (outputs != null)
            {
                // Same pattern as presets: a row 0 reset, then at most 16 outputs numbered from 1.
                outputs(0, string.Empty, string.Empty, 0, string.Empty, string.Empty);
                int count = state.Outputs.Count > 16 ? 16 : state.Outputs.Count;
                for (int i = 0; i < count; i++)
                {
                    OutputInfo output = state.Outputs[i];
                    outputs((ushort)(i + 1), Safe(output.Id), Safe(output.Type),
                            (ushort)(output.Connected ? 1 : 0), Safe(output.ConfiguredResolution),
                            Safe(output.ActualResolution));
                }
            }
            // Navigation and paged views are published whether or not their callbacks are set,
            // because these methods also keep the page fields and the recorder row cache in step
            // with the state.
            PublishPresetNavigation(state);
            PublishMultiview(state);
            PublishDock(state);
            PublishRecorder(state);
            PublishMatrix(state);
            EncoderState encoder = state.Encoder;
            var encoderCallback = EncoderCallback;
            if (encoderCallback != null)
                encoderCallback(Flag(encoder.InputSignal), Safe(encoder.InputSource), Safe(encoder.SourceResolution),
                                Safe(encoder.FrameRate), Safe(encoder.Codec), Word(encoder.Bitrate),
                                Flag(encoder.NdiHighBandwidthActive), Flag(encoder.NdiHxActive),
                                Word(encoder.Connections), Safe(encoder.Status));
            var decoder = state.Decoder;
            var decoderCallback = DecoderCallback;
            if (decoderCallback != null)
                decoderCallback(Safe(decoder.SourceId), Safe(decoder.SourceName), Safe(decoder.SourceUrl),
                                Flag(decoder.Online), Safe(decoder.SourceType), Safe(decoder.Resolution),
                                Safe(decoder.FrameRate), Safe(decoder.Codec), Word(decoder.Bitrate),
                                Word(decoder.AudioSampling), Word(decoder.AudioChannels), Safe(decoder.Status),
                                Safe(decoder.Warning));
            var tally = TallyCallback;
            if (tally != null) tally(Flag(state.Tally.Program), Flag(state.Tally.Preview));
            var record = RecordCallback;
            if (record != null)
                record(Flag(state.Record.Recording), Flag(state.Record.StorageReady),
                       Word(state.Record.StorageFreeMegabytes), Safe(state.Record.Status));
            var system = SystemCallback;
            if (system != null)
                system(Word(state.System.CpuPercent), Word(state.System.MemoryPercent), Word(state.System.DiskPercent),
                       Word(state.System.TemperatureCelsius), Flag(state.System.MaintenanceEnabled));
        }

        /// <summary>
        /// Null or empty becomes ""; longer text is cut to its first 255 characters, the limit for
        /// the short string outputs.
        /// </summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= 255 ? value : value.Substring(0, 255);
        }
        /// <summary>
        /// Same as Safe but with an 8192-character limit, used for JSON payloads.
        /// </summary>
        private static string SafeLong(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= 8192 ? value : value.Substring(0, 8192);
        }

        private static ushort Flag(bool value) { return (ushort)(value ? 1 : 0); }
        /// <summary>
        /// Clamps a number into the ushort range and drops the fraction: -3 gives 0, 12.9 gives 12
        /// and 70000 gives 65535.
        /// </summary>
        private static ushort Word(double value) { return value <= 0 ? (ushort)0 : value >= ushort.MaxValue ? ushort.MaxValue : (ushort)value; }
        /// <summary>
        /// Safe to call repeatedly; once the handler has been removed the field is null and later
        /// calls do nothing.
        /// </summary>
        private void Unsubscribe()
        {
            if (_subscribedSession != null) _subscribedSession.StateChanged -= OnStateChanged;
            _subscribedSession = null;
        }
        /// <summary>
        /// Detaches from the session before disposing the bridge that owns it.
        /// </summary>
        public void Dispose() { Unsubscribe(); _bridge.Dispose(); }

        public TorsarenDockOutputCallback DockOutputCallback { get; set; }
        public TorsarenDockStatusCallback DockStatusCallback { get; set; }
        public TorsarenDockResolutionCallback DockResolutionCallback { get; set; }
        public TorsarenDockPresetStatusCallback DockPresetStatusCallback { get; set; }

        /// <summary>
        /// Changes only the local dock target: 1 is USB, 2 is HDMI, 3 is DP. No device command is
        /// sent. The dock is republished because resolution availability depends on which output is
        /// selected.
        /// </summary>
        public void SelectDockOutput(ushort slot)
        {
            if (slot < 1 || slot > 3)
            {
                ReportOperationFailure((ushort)DeviceOperation.SetOutput, CanonicalError.InvalidParameter, "Output selection must be 1=USB, 2=HDMI or 3=DP.");
                return;
            }
            _dockOutput = new[] { "USB", "HDMI", "DP" }[slot - 1];
            if (_bridge.Session != null) PublishDock(_bridge.Session.State);
        }
        /// <summary>
        /// USB requests carry only id and audio_enable. HDMI and DP also send resolution, and
        /// color_sampling when a color is given; an empty color leaves the device's current
        /// sampling alone.
        /// </summary>
        public void ApplyDockOutput(string resolution, ushort audio, string color)
        {
            if (!DockReady((ushort)DeviceOperation.SetOutput)) return;
            var request = JsonValue.Object().Set("id", JsonValue.From(_dockOutput)).Set("audio_enable", JsonValue.From(audio != 0));
            if (_dockOutput != "USB")
            {
                request.Set("resolution", JsonValue.From(resolution));
                if (!string.IsNullOrEmpty(color)) request.Set("color_sampling", JsonValue.From(color));
            }
            Execute((ushort)DeviceOperation.SetOutput, request.ToString());
        }
        /// <summary>
        /// Parses with the invariant culture, so "1.5" is read the same on every host locale. NaN,
        /// infinity and anything outside -40 to 20 dB is rejected; both ends of the range are
        /// allowed.
        /// </summary>
        public void SetDockGain(string gain)
        {
            if (!DockReady((ushort)DeviceOperation.SetOutputGain)) return;
            double value;
            if (!double.TryParse(gain, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value) || value < -40 || value > 20)
            {
                ReportOperationFailure((ushort)DeviceOperation.SetOutputGain, CanonicalError.InvalidParameter, "Gain must be a number from -40 to +20 dB.");
                return;
            }
            Execute((ushort)DeviceOperation.SetOutputGain, JsonValue.Object().Set("gain", JsonValue.From(value)).ToString());
        }
        /// <summary>
        /// A null target is sent as an empty string, and the interface name is upper-cased, so
        /// "hdmi" is sent as "HDMI".
        /// </summary>
        public void SetDockFourK(string target)
        {
            if (DockReady((ushort)DeviceOperation.SetFourKOwner))
                Execute((ushort)DeviceOperation.SetFourKOwner, JsonValue.Object().Set("interface", JsonValue.From((target ?? "").ToUpperInvariant())).ToString());
        }
        /// <summary>
        /// Slot is a one-based row of the reported resolutionChoices. Slot 2 applies the second
        /// choice's id to the current dock output, using the given audio and color. USB is refused
        /// because its resolution is set by the host side.
        /// </summary>
        public void ApplyDockResolutionSlot(ushort slot, ushort audio, string color)
        {
            if (!DockReady((ushort)DeviceOperation.SetOutput)) return;
            if (_dockOutput == "USB")
            {
                ReportOperationFailure((ushort)DeviceOperation.SetOutput, CanonicalError.Unsupported, "USB resolution is negotiated by the host.");
                return;
            }
            JsonValue choices = _bridge.Session.State.Qsys.Get("resolutionChoices");
            if (slot < 1 || slot > choices.ArrayValue.Count)
            {
                ReportOperationFailure((ushort)DeviceOperation.SetOutput, CanonicalError.InvalidParameter, "Select a reported resolution row.");
                return;
            }
            // Goes through ApplyDockOutput, so DockReady is checked a second time before the
            // request is built.
            ApplyDockOutput(choices.ArrayValue[slot - 1].Get("id").AsString(""), audio, color);
        }
        /// <summary>
        /// Requires an attached, online session that supports the single-window dock. A failure is
        /// reported under the caller's operation number, so the host sees which command was
        /// refused.
        /// </summary>
        private bool DockReady(ushort operation)
        {
            if (_bridge.Session == null || _bridge.Session.State.Connection != ConnectionPhase.Online)
            {
                ReportOperationFailure(operation, CanonicalError.Offline, "Connect the device first."); return false;
            }
            if (!_bridge.Session.State.Capabilities.Supports("SingleWindowDock"))
            {
                ReportOperationFailure(operation, CanonicalError.Unsupported, "This session does not support a single-window dock."); return false;
            }
            return true;
        }
        private void PublishDock(CanonicalState state)
        {
            // Nothing is computed when none of the four dock feeds has a callback.
            if (DockOutputCallback == null && DockStatusCallback == null && DockResolutionCallback == null && DockPresetStatusCallback == null) return;
            // Offline or non-dock sessions still publish every row, but with empty or zero values,
            // so the panel is cleared rather than left stale.
            bool online = state.Connection == ConnectionPhase.Online && state.Capabilities.Supports("SingleWindowDock");
            string[] ids = { "USB", "HDMI", "DP" };
            if (DockOutputCallback != null)
            {
                // Always three rows in the fixed order USB, HDMI, DP. Each looks up the matching
                // entry in the Qsys outputs list; if several match, the last one wins.
                for (int slot = 1; slot <= ids.Length; slot++)
                {
                    JsonValue value = JsonValue.Null();
                    if (online)
                        foreach (JsonValue candidate in state.Qsys.Get("outputs").ArrayValue)
                            if (candidate.Get("id").AsString("") == ids[slot - 1]) value = candidate;
                    bool configured = value.Kind == JsonKind.Object;
                    // Configured means a matching object was found. The connected flag for USB is
                    // a usb_port above 0; HDMI and DP use their own connected field. Codec is sent
                    // only for the USB row.
                    DockOutputCallback((ushort)slot, ids[slot - 1], Flag(configured),
                        Flag(slot == 1 ? value.Get("usb_port").AsInt(0) > 0 : value.Get("connected").AsBoolean(false)),
                        Flag(value.Get("audio_enable").AsBoolean(false)),
                        Safe(value.Get("resolution").AsString("")), Safe(value.Get("actual_resolution").AsString("")),
                        Safe(value.Get("color_sampling").AsString("")), slot == 1 ? Safe(value.Get("codec").AsString("")) : "",
                        Word(value.Get("usb_port").AsInt(0)), value.Get("audio_sampling").AsString(""), value.Get("audio_channels").AsString(""));
                }
            }
            // FourK owner, gain, uptime and temperature are blank when the dock is not online. The
            // && means AuthenticationDisabled is read from the session only when online.
            if (DockStatusCallback != null)
                DockStatusCallback(online ? Safe(state.FourKOutputId) : "", online ? GetFeedback("OutputGain") : "",
                    online ? GetFeedback("UptimeSeconds") : "", online ? GetFeedback("Temperature") : "",
                    Flag(online && _bridge.Session.AuthenticationDisabled));
            if (DockResolutionCallback != null)
            {
                // Always eight rows. A row is available only when the current dock output is
                // listed in state.Outputs, that output is not USB, the choice exists, and any
                // choice that requires the 4K owner sees the current output as owner. With HDMI
                // selected and DP owning 4K, such rows read unavailable.
                JsonValue choices = state.Qsys.Get("resolutionChoices");
                bool declared = false;
                if (online)
                    foreach (OutputInfo output in state.Outputs)
                        if (output.Id == _dockOutput) declared = true;
                for (int row = 1; row <= 8; row++)
                {
                    JsonValue choice = online && row <= choices.ArrayValue.Count ? choices.ArrayValue[row - 1] : JsonValue.Null();
                    bool available = declared && _dockOutput != "USB" && choice.Kind == JsonKind.Object &&
                                     (!choice.Get("requires_4k_owner").AsBoolean(false) || state.FourKOutputId == _dockOutput);
                    DockResolutionCallback((ushort)row, choice.Get("id").AsString(""), Flag(available));
                }
            }
            if (DockPresetStatusCallback != null)
            {
                // Ten status rows for the current preset page, looked up by id (page - 1) * 10 +
                // slot: slot 3 on page 2 reads preset 13.
                for (int slot = 1; slot <= 10; slot++)
                {
                    PresetInfo preset = online ? FindPreset(state, (_presetPage - 1) * 10 + slot) : null;
                    DockPresetStatusCallback((ushort)slot, preset == null ? "" : preset.Status);
                }
            }
        }

        public TorsarenCubeX1PanelHandler CubeX1PanelCallback { get; set; }
        public TorsarenCubeX1PageHandler CubeX1PageCallback { get; set; }
        public TorsarenCubeX1RowHandler CubeX1RowCallback { get; set; }
        public TorsarenCubeX1StatusHandler CubeX1StatusCallback { get; set; }
        /// <summary>
        /// The stored panel decides what PublishMatrix shows; zero is refused before anything
        /// changes.
        /// </summary>
        public void CubeX1SetPanel(ushort id)
        {
            if (id == 0) { ReportOperationFailure((ushort)DeviceOperation.GetMatrixPanel, CanonicalError.InvalidParameter, "Panel ID must be positive."); return; }
            _matrixPanel = id;
            // The panel is watched and republished before GetMatrixPanel is queued. The stored panel
            // id changes even without a session.
            if (_bridge.Session != null) { _bridge.Session.WatchMatrixPanel(id); PublishMatrix(_bridge.Session.State); }
            // Queued through Execute, which reports Offline instead when no session is attached.
            Execute((ushort)DeviceOperation.GetMatrixPanel, JsonValue.Object().Set("panel_id", JsonValue.From(id)).ToString());
        }
        /// <summary>
        /// Kinds outside 1 to 4 are ignored without a report. Page 0 becomes 1, and too high a page
        /// is pulled down when PublishMatrix runs.
        /// </summary>
        public void CubeX1SetPage(ushort kind, ushort page)
        {
            if (kind < 1 || kind > 4) return;
            _matrixPages[kind - 1] = page < 1 ? (ushort)1 : page;
            if (_bridge.Session != null) PublishMatrix(_bridge.Session.State);
        }
        /// <summary>
        /// Input 0 is sent as a JSON null input_id, the disconnect path that CubeX1SelectSource's
        /// error message sends users to.
        /// </summary>
        public void CubeX1Route(ushort panel, ushort output, ushort input)
        {
            Execute((ushort)DeviceOperation.MatrixRoute, JsonValue.Object().Set("panel_id", JsonValue.From(panel)).Set("output_id", JsonValue.From(output)).Set("input_id", input == 0 ? JsonValue.Null() : JsonValue.From(input)).ToString());
        }
        /// <summary>
        /// Refuses input 0 so a source selection never turns into a disconnect.
        /// </summary>
        public void CubeX1SelectSource(ushort panel, ushort output, ushort input)
        {
            if (input == 0) { ReportOperationFailure((ushort)DeviceOperation.MatrixRoute, CanonicalError.InvalidParameter, "Choose a positive source ID; use Clear Output to disconnect."); return; }
            CubeX1Route(panel, output, input);
        }
        /// <summary>
        /// Any nonzero locked value sends true.
        /// </summary>
        public void CubeX1Lock(ushort panel, ushort output, ushort locked)
        {
            Execute((ushort)DeviceOperation.MatrixLock, JsonValue.Object().Set("panel_id", JsonValue.From(panel)).Set("output_id", JsonValue.From(output)).Set("lock", JsonValue.From(locked != 0)).ToString());
        }
        /// <summary>
        /// A null name is sent as an empty string.
        /// </summary>
        public void CubeX1Preset(ushort panel, ushort preset, string name, ushort action)
        {
            if (action > 4) { ReportOperationFailure((ushort)DeviceOperation.MatrixPresetAdd, CanonicalError.InvalidParameter, "Invalid preset action."); return; }
            // The action is added to MatrixPresetAdd's numeric value. Action 0 sends
            // MatrixPresetAdd and 1–4 send the next four DeviceOperation values. Execute rejects
            // a sum that is not a defined operation.
            Execute((ushort)(DeviceOperation.MatrixPresetAdd + action), JsonValue.Object().Set("panel_id", JsonValue.From(panel)).Set("preset_id", JsonValue.From(preset)).Set("name", JsonValue.From(name ?? "")).ToString());
        }
        /// <summary>
        /// Any nonzero value enables prepare-pull.
        /// </summary>
        public void CubeX1PreparePull(ushort enabled) { Execute((ushort)DeviceOperation.SetPreparePull, JsonValue.Object().Set("prepare_pull", JsonValue.From(enabled != 0)).ToString()); }
        private void PublishMatrix(CanonicalState s)
        {
            // The matrix counts as online only when connected and the session supports Matrix;
            // otherwise every feed is sent empty.
            bool online = s.Connection == ConnectionPhase.Online && s.Capabilities.Supports("Matrix");
            // Uses the stored panel's data only when online and present; otherwise an empty
            // object, so the counts read 0 and the name reads empty.
            JsonValue panel; bool panelValid = online && s.Matrix.Panels.TryGetValue(_matrixPanel, out panel); panel = panelValid ? s.Matrix.Panels[_matrixPanel] : JsonValue.Object();
            if (CubeX1PanelCallback != null) CubeX1PanelCallback(Flag(panelValid), _matrixPanel, Word(panel.Get("panel_inputs").ArrayValue.Count), Word(panel.Get("panel_outputs").ArrayValue.Count), Word(panel.Get("panel_templates").ArrayValue.Count), Safe(panel.Get("name").AsString("")));
            // The four paged lists: panel inputs, panel outputs and panel templates come from the
            // panel, while the panel list comes from the matrix state and only when online.
            JsonValue[] collections = { panel.Get("panel_inputs"), panel.Get("panel_outputs"), panel.Get("panel_templates"), online ? s.Matrix.PanelList : JsonValue.Array() };
            for (int kind = 0; kind < 4; kind++)
            {
                // Pages is the number of tens rounded up, with at least 1: 23 items give (23 + 9)
                // / 10 = 3 pages, and 0 items give 1. The stored page is pulled down to fit, so a
                // page left at 5 becomes 3.
                int total = collections[kind].ArrayValue.Count; int pages = Math.Max(1, (total + 9) / 10); _matrixPages[kind] = (ushort)Math.Min(_matrixPages[kind], pages);
                if (CubeX1PageCallback != null) CubeX1PageCallback((ushort)(kind + 1), _matrixPages[kind], Word(pages), Word(total));
                for (int row = 0; row < 10; row++)
                {
                    // Zero-based index into the list: page 3, row 0 reads item 20.
                    int index = (_matrixPages[kind] - 1) * 10 + row;
                    JsonValue value = index < total ? collections[kind].ArrayValue[index] : JsonValue.Null();
                    // Detail text depends on the list: inputs give d_ip, outputs give a compact
                    // JSON object of six output fields, and templates and panels give "".
                    string detail = kind == 0 ? value.Get("d_ip").AsString("") : kind == 1 ? JsonValue.Object().Set("smooth", value.Get("smooth")).Set("router", value.Get("router")).Set("codec_k", value.Get("codec_k")).Set("link_num", value.Get("link_num")).Set("resolution", value.Get("resolution")).Set("r_id", value.Get("r_id")).ToString() : "";
                    // The label prefers alias and falls back to name. The flag field is available
                    // for inputs, lock for outputs, start for templates and enable for panels.
                    // Rows past the end are sent with the present flag 0.
                    if (CubeX1RowCallback != null) CubeX1RowCallback((ushort)(kind + 1), (ushort)(row + 1), Flag(index < total), Word(value.Get("id").AsInt(0)), Safe(value.Get("alias").AsString(value.Get("name").AsString(""))), Word(value.Get("input_id").AsInt(0)), Flag(value.Get(kind == 0 ? "available" : kind == 1 ? "lock" : kind == 2 ? "start" : "enable").AsBoolean(false)), Safe(detail));
                }
            }
            // System counts are used only when online and the state marks them valid; otherwise
            // all four counts read 0.
            JsonValue systemCounts = online && s.Matrix.SystemValid ? s.Matrix.System : JsonValue.Object();
            if (CubeX1StatusCallback != null) CubeX1StatusCallback(Flag(online && s.Matrix.SystemValid), Flag(online && s.Matrix.PreparePullValid), Flag(online && s.Matrix.PreparePullValid && s.Matrix.PreparePull), Word(systemCounts.Get("input_src_num").AsInt(0)), Word(systemCounts.Get("output_num").AsInt(0)), Word(systemCounts.Get("abnormal_input_src_num").AsInt(0)), Word(systemCounts.Get("abnormal_output_num").AsInt(0)));
        }

        public TorsarenListPageCallback ListPageCallback { get; set; }
        public TorsarenListRowCallback ListRowCallback { get; set; }
        public TorsarenCanvasCallback CanvasCallback { get; set; }
        public TorsarenWindowCallback WindowCallback { get; set; }
        /// <summary>
        /// Kinds outside 1 to 3 are ignored. Page 0 becomes 1, and too high a page is clamped when
        /// PublishMultiview runs.
        /// </summary>
        public void SetMultiviewPage(ushort kind, ushort page)
        {
            if (kind < 1 || kind > 3) return;
            _listPages[kind - 1] = page == 0 ? (ushort)1 : page;
            if (_bridge.Session != null) PublishMultiview(_bridge.Session.State);
        }
        /// <summary>
        /// Next is capped at 65535 by Word and Previous never goes below 1; PublishMultiview then
        /// clamps to the real page count.
        /// </summary>
        public void NextMultiviewPage(ushort kind) { if (kind >= 1 && kind <= 3) SetMultiviewPage(kind, Word(_listPages[kind - 1] + 1)); }
        public void PreviousMultiviewPage(ushort kind) { if (kind >= 1 && kind <= 3) SetMultiviewPage(kind, Word(Math.Max(1, _listPages[kind - 1] - 1))); }
        /// <summary>
        /// A null output id is stored as an empty string.
        /// </summary>
        public void SetCanvasTarget(string outputId, ushort positionId)
        {
            _canvasOutput = outputId ?? ""; _canvasPosition = positionId;
            // The local target always updates, but GetCanvas is queued only while the session
            // is online.
            if (_bridge.Session != null) { PublishMultiview(_bridge.Session.State); if (_bridge.Session.State.Connection == ConnectionPhase.Online) Execute((ushort)DeviceOperation.GetCanvas, Target().ToString()); }
        }
        /// <summary>
        /// Builds a fresh object on each call, so callers can add their own fields without
        /// affecting one another.
        /// </summary>
        private JsonValue Target()
        {
            return JsonValue.Object().Set("output_id", JsonValue.From(_canvasOutput)).Set("pos_id", JsonValue.From(_canvasPosition));
        }
        /// <summary>
        /// Canvas target plus the stream to place in that window.
        /// </summary>
        public void TakeSource(string streamId)
        {
            Execute((ushort)DeviceOperation.SelectSource, Target().Set("stream_id", JsonValue.From(streamId)).ToString());
        }
        public void TakePreview(ushort previewId)
        {
            Execute((ushort)DeviceOperation.SelectPreview, Target().Set("preview_id", JsonValue.From(previewId)).ToString());
        }
        public void ApplyLayout(ushort layoutId)
        {
            Execute((ushort)DeviceOperation.SelectLayout, Target().Set("layout_id", JsonValue.From(layoutId)).ToString());
        }
        public void ClearCanvasWindow() { Execute((ushort)DeviceOperation.ClearWindow, Target().ToString()); }
        /// <summary>
        /// Preview add and remove do not use the canvas target; they name only the stream or
        /// preview entry.
        /// </summary>
        public void AddSourceToPreview(string streamId) { Execute((ushort)DeviceOperation.AddPreview, JsonValue.Object().Set("stream_id", JsonValue.From(streamId)).ToString()); }
        public void RemovePreviewEntry(ushort previewId) { Execute((ushort)DeviceOperation.RemovePreview, JsonValue.Object().Set("preview_id", JsonValue.From(previewId)).ToString()); }
        public void SelectMultiviewRow(ushort kind, ushort slot)
        {
            // The operation is picked before validation so every failure is reported under the
            // operation the row would have used. A kind outside 1–3 maps to SelectLayout.
            ushort operation = kind == 1 ? (ushort)DeviceOperation.SelectSource : kind == 2 ? (ushort)DeviceOperation.SelectPreview : (ushort)DeviceOperation.SelectLayout;
            if (_bridge.Session == null) { ReportOperationFailure(operation, CanonicalError.Offline, "Attach a session first."); return; }
            if (!_bridge.Session.State.Capabilities.Supports("Multiview")) { ReportOperationFailure(operation, CanonicalError.Unsupported, "Multiview is unavailable."); return; }
            if (kind < 1 || kind > 3 || slot < 1 || slot > 10) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Choose a loaded list row."); return; }
            JsonValue rows = ListRows(_bridge.Session.State, kind);
            // Zero-based row in the full list: page 2, slot 4 is index 13. The rows are read from
            // the session's current state, not from what was last published.
            int index = (_listPages[kind - 1] - 1) * 10 + slot - 1;
            if (index >= rows.ArrayValue.Count) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "This list row is empty."); return; }
            JsonValue row = rows.ArrayValue[index];
            // Sources send the row id as the stream; preview rows copy their id and stream_id
            // values unchanged; layout rows send their layout_id.
            if (kind == 1) TakeSource(row.Get("id").AsString(""));
            else if (kind == 2) Execute((ushort)DeviceOperation.SelectPreview, Target().Set("preview_id", row.Get("id")).Set("stream_id", row.Get("stream_id")).ToString());
            else Execute((ushort)DeviceOperation.SelectLayout, Target().Set("layout_id", row.Get("layout_id")).ToString());
        }
        /// <summary>
        /// Kind 1 is sources, 2 is preview, and any other kind is layouts.
        /// </summary>
        private static JsonValue ListRows(CanonicalState state, int kind)
        {
            return kind == 1 ? state.Multiview.Sources : kind == 2 ? state.Multiview.Preview : state.Multiview.Layouts;
        }
        private void PublishMultiview(CanonicalState state)
        {
            // Unlike the matrix and dock views, multiview also requires an authenticated session
            // before any rows are shown.
            bool online = state.Connection == ConnectionPhase.Online && state.Authenticated && state.Capabilities.Supports("Multiview");
            for (int kind = 1; kind <= 3; kind++)
            {
                JsonValue rows = online ? ListRows(state, kind) : JsonValue.Array();
                // Same rounding as the matrix pages: 31 rows give 4 pages, and an empty list still
                // gives page 1.
                int pages = Math.Max(1, (rows.ArrayValue.Count + 9) / 10);
                _listPages[kind - 1] = Word(Math.Min(_listPages[kind - 1], pages));
                if (ListPageCallback != null) ListPageCallback((ushort)kind, _listPages[kind - 1], Word(pages), Word(rows.ArrayValue.Count));
                // Always ten rows per list; rows past the end carry empty text, a present flag of
                // 0 and status 0.
                if (ListRowCallback != null) for (int row = 1; row <= 10; row++)
                {
                    int index = (_listPages[kind - 1] - 1) * 10 + row - 1;
                    JsonValue value = index < rows.ArrayValue.Count ? rows.ArrayValue[index] : JsonValue.Null();
                    // Columns vary by kind: the id comes from layout_id for layouts; the name
                    // comes from stream_name for preview; the detail is "group_name / type" for
                    // sources, the resolution for preview and layout_count for layouts.
                    ListRowCallback((ushort)kind, (ushort)row, Safe(value.Get(kind == 3 ? "layout_id" : "id").AsString("")), Safe(value.Get(kind == 2 ? "stream_name" : "name").AsString("")), Safe(kind == 1 ? value.Get("group_name").AsString("") + " / " + value.Get("type").AsString("") : kind == 2 ? value.Get("resolution").AsString("") : value.Get("layout_count").AsString("")), Flag(value.Kind != JsonKind.Null), Word(value.Get("status").AsInt(0)));
                }
            }
            // Looks up the canvas of the selected output, then the window whose id text equals the
            // stored position number.
            JsonValue canvas = online ? state.Multiview.Canvases.Get(_canvasOutput) : JsonValue.Null();
            JsonValue position = D350Adapter.Find(canvas.Get("position"), "id", _canvasPosition.ToString());
            // A window counts as assigned only when it is enabled and has a non-empty stream id.
            bool assigned = position.Get("enable").AsBoolean(false) && position.Get("stream_id").AsString("").Length > 0;
            string resolution = position.Get("resolution").AsString("");
            // The last flag needs an assigned window with status 2 and a real resolution:
            // "1920x1080" passes, while "" or anything starting with "0x0" does not.
            if (CanvasCallback != null) CanvasCallback(_canvasOutput, Word(canvas.Get("layout_id").AsInt(0)), _canvasPosition,
                Safe(position.Get("stream_id").AsString("")), Safe(position.Get("stream_name").AsString("")),
                Safe(resolution), Flag(assigned), Flag(assigned && position.Get("status").AsInt(0) == 2 &&
                resolution.Length > 0 && !resolution.StartsWith("0x0", StringComparison.Ordinal)));
            if (WindowCallback != null)
            {
                // Sixteen window rows taken in array order from the canvas, whatever position is
                // selected; missing entries are sent as zeros and blanks.
                for (int i = 0; i < 16; i++)
                {
                    JsonValue item = i < canvas.Get("position").ArrayValue.Count ? canvas.Get("position").ArrayValue[i] : JsonValue.Null();
                    WindowCallback((ushort)(i + 1), Word(item.Get("id").AsInt(0)), Safe(item.Get("stream_id").AsString("")), Safe(item.Get("stream_name").AsString("")), Safe(item.Get("resolution").AsString("")), Word(item.Get("status").AsInt(0)));
                }
            }
        }

        public TorsarenPresetPageCallback PresetPageCallback { get; set; }
        public TorsarenPresetSlotCallback QuickPresetCallback { get; set; }
        public TorsarenPresetSlotCallback PresetPinCallback { get; set; }
        public TorsarenPresetPendingCallback PresetPendingCallback { get; set; }
        /// <summary>
        /// Page 0 becomes 1. The dock is republished too, because its preset status rows follow the
        /// same page.
        /// </summary>
        public void SetPresetPage(ushort page)
        {
            _presetPage = page == 0 ? (ushort)1 : page;
            if (_bridge.Session != null) { PublishPresetNavigation(_bridge.Session.State); PublishDock(_bridge.Session.State); }
        }
        public void PreviousPresetPage() { SetPresetPage(_presetPage > 1 ? (ushort)(_presetPage - 1) : (ushort)1); }
        /// <summary>
        /// Stops at ushort.MaxValue instead of wrapping to 0; PublishPresetNavigation later clamps
        /// to the real page count.
        /// </summary>
        public void NextPresetPage() { SetPresetPage(_presetPage < ushort.MaxValue ? (ushort)(_presetPage + 1) : _presetPage); }
        public void PreviousPreset() { RecallAdjacentPreset(-1); }
        public void NextPreset() { RecallAdjacentPreset(1); }
        /// <summary>
        /// Steps from the preset still pending if there is one, otherwise from the device's current
        /// preset, so repeated presses move on from the last request. It picks the nearest id in
        /// the given direction and wraps to the lowest id going up or the highest going down. With
        /// ids 1, 3 and 5 and 5 current, Next recalls 1; Previous from 1 recalls 5.
        /// </summary>
        private void RecallAdjacentPreset(int direction)
        {
            CanonicalState state = _bridge.Session == null ? null : _bridge.Session.State;
            if (state == null || state.Presets.Count == 0)
            {
                ReportOperationFailure((ushort)DeviceOperation.RecallPreset, state == null ? CanonicalError.Offline : CanonicalError.InvalidParameter, "Load the device preset list first.");
                return;
            }
            // With nothing pending and no current preset, original stays -1, next is never set,
            // and the wrap-around preset is used.
            int original = _presetPending ? _pendingPresetId : -1;
            if (!_presetPending)
                for (int i = 0; i < state.Presets.Count; i++)
                    if (state.Presets[i].Current) { original = state.Presets[i].Id; break; }
            PresetInfo next = null;
            PresetInfo fallback = null;
            for (int i = 0; i < state.Presets.Count; i++)
            {
                PresetInfo preset = state.Presets[i];
                if (fallback == null || (direction > 0 ? preset.Id < fallback.Id : preset.Id > fallback.Id)) fallback = preset;
                if (original >= 0 && (direction > 0 ? preset.Id > original : preset.Id < original) &&
                    (next == null || (direction > 0 ? preset.Id < next.Id : preset.Id > next.Id))) next = preset;
            }
            // The id goes through Word and RecallPreset, so it is clamped to the ushort range and
            // tracked as a new pending request.
            RecallPreset(Word((next ?? fallback).Id));
        }
        /// <summary>
        /// A missing or non-numeric id is recorded as 0. The pending state is published before the
        /// request is queued, so the host sees it at once.
        /// </summary>
        private int BeginPresetRequest(JsonValue arguments)
        {
            _presetRequestSequence++;
            _pendingPresetId = Word(arguments.Get("id").AsInt(0));
            _presetPending = true;
            PublishPresetPending();
            return _presetRequestSequence;
        }
        /// <summary>
        /// Completions of superseded requests are ignored. After recalls of 3 (sequence 1) and 4
        /// (sequence 2), sequence 1 finishing leaves 4 pending; only sequence 2 clears it.
        /// </summary>
        private void CompletePresetRequest(int sequence)
        {
            if (sequence != _presetRequestSequence) return;
            _presetPending = false; _pendingPresetId = 0; PublishPresetPending();
        }
        private void PublishPresetPending()
        {
            var callback = PresetPendingCallback;
            if (callback != null) callback(_pendingPresetId, Flag(_presetPending));
        }
        public void RecallQuickPreset(ushort slot) { RecallPresetPosition(slot, true); }
        public void RecallPresetPin(ushort slot) { RecallPresetPosition(slot, false); }
        /// <summary>
        /// Maps a host slot to a preset id, counted from the device's minimum. Quick slots add the
        /// page offset: minimum 1, page 2, slot 3 gives 1 + 10 + 2 = 13. Pinned slots do not: pin 3
        /// gives 3.
        /// </summary>
        private void RecallPresetPosition(ushort slot, bool quick)
        {
            if (_bridge.Session == null)
            {
                ReportOperationFailure((ushort)DeviceOperation.RecallPreset, CanonicalError.Offline, "Attach a session first.");
                return;
            }
            CanonicalState state = _bridge.Session.State;
            int id = state.Capabilities.PresetMinimum + (quick ? (_presetPage - 1) * 10 : 0) + slot - 1;
            // Refused when the slot is 0, above 10 for quick or 100 for pinned, above the device
            // maximum, or not among the loaded presets.
            if (slot == 0 || slot > (quick ? 10 : 100) || id > state.Capabilities.PresetMaximum || FindPreset(state, id) == null)
            {
                ReportOperationFailure((ushort)DeviceOperation.RecallPreset, CanonicalError.InvalidParameter, "This preset slot is empty or outside the device range.");
                return;
            }
            RecallPreset((ushort)id);
        }
        private void PublishPresetNavigation(CanonicalState state)
        {
            // Offline and AuthFailed states clear any pending recall, so the pending indicator
            // reads off when published just below.
            if (state.Connection == ConnectionPhase.Offline || state.Connection == ConnectionPhase.AuthFailed)
            {
                _presetPending = false; _pendingPresetId = 0;
            }
            PublishPresetPending();
            int minimum = state.Capabilities.PresetMinimum;
            int maximum = state.Capabilities.PresetMaximum;
            // Counts the ids in the capability range, and only when presets are supported: a
            // minimum of 1 and maximum of 128 give 128 ids, which is 13 pages.
            int total = state.Capabilities.Supports("Preset") && maximum >= minimum ? maximum - minimum + 1 : 0;
            // For dock-capable sessions the preset list is trusted only while online; other
            // sessions always use it.
            bool known = !state.Capabilities.Supports("SingleWindowDock") || state.Connection == ConnectionPhase.Online;
            int pages = Math.Max(1, (total + 9) / 10);
            // Pulls the stored page down to the last page, for example from 20 to 13; that last
            // page is always at least 1.
            if (_presetPage > pages) _presetPage = (ushort)pages;
            PresetInfo current = null;
            // The current preset is looked for only when the list is trusted, so an untrusted list
            // reports no current preset.
            for (int i = 0; known && i < state.Presets.Count; i++)
                if (state.Presets[i].Current) { current = state.Presets[i]; break; }
            var page = PresetPageCallback;
            if (page != null) page(_presetPage, (ushort)pages, known ? Word(state.Presets.Count) : (ushort)0,
                current == null ? (ushort)0 : Word(current.Id), Flag(current != null), current == null ? string.Empty : Safe(current.Name));
            var quick = QuickPresetCallback;
            // Ten quick slots for the current page and 100 pinned slots from the minimum; all are
            // published even when the range is empty.
            if (quick != null) for (int slot = 1; slot <= 10; slot++)
                PublishSlot(quick, state, slot, minimum + (_presetPage - 1) * 10 + slot - 1, total > 0 && known, maximum);
            var pinned = PresetPinCallback;
            if (pinned != null) for (int slot = 1; slot <= 100; slot++)
                PublishSlot(pinned, state, slot, minimum + slot - 1, total > 0 && known, maximum);
        }
        /// <summary>
        /// A slot outside the range reports id 0 and empty. With ids 1 to 16 on page 2, slots 7 to
        /// 10 map to 17 to 20 and read 0. An in-range id with no loaded preset keeps its id but
        /// reads not present.
        /// </summary>
        private static void PublishSlot(TorsarenPresetSlotCallback callback, CanonicalState state, int slot, int id, bool hasRange, int maximum)
        {
            bool inRange = hasRange && id >= 0 && id <= maximum;
            PresetInfo preset = inRange ? FindPreset(state, id) : null;
            callback((ushort)slot, inRange ? Word(id) : (ushort)0, preset == null ? string.Empty : Safe(preset.Name),
                Flag(preset != null), Flag(preset != null && preset.Current));
        }
        /// <summary>
        /// Linear search that returns the first preset with the id, or null.
        /// </summary>
        private static PresetInfo FindPreset(CanonicalState state, int id)
        {
            for (int i = 0; i < state.Presets.Count; i++) if (state.Presets[i].Id == id) return state.Presets[i];
            return null;
        }

        public string GetMetric(string section, string field)
        {
            // The field lookup itself is done by QsysProjection; the result is cut to 255
            // characters.
            return _bridge.Session == null ? string.Empty : Safe(QsysProjection.ReadField(_bridge.Session.State, section, field));
        }
        public string GetSection(string section)
        {
            // The section is redacted before it is serialized and then cut to 8192 characters;
            // with no session the result is "{}".
            return _bridge.Session == null ? "{}" : SafeLong(JsonRedactor.Redact(_bridge.Session.State.Qsys.Get(section)).ToString());
        }
        /// <summary>
        /// One-based position in the state's preset list, not a preset id; 0 or anything past the
        /// end gives "".
        /// </summary>
        public string PresetIdAt(ushort index)
        {
            if (_bridge.Session == null || index == 0 || index > _bridge.Session.State.Presets.Count) return string.Empty;
            return _bridge.Session.State.Presets[index - 1].Id.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }
        public string PresetNameAt(ushort index)
        {
            if (_bridge.Session == null || index == 0 || index > _bridge.Session.State.Presets.Count) return string.Empty;
            return Safe(_bridge.Session.State.Presets[index - 1].Name);
        }
        public void SetEncodingMode(string mode)
        {
            Execute((ushort)DeviceOperation.SetEncodingMode, JsonValue.Object().Set("mode", JsonValue.From(mode)).ToString());
        }
        public void SetDeviceName(string name)
        {
            Execute((ushort)DeviceOperation.SetHostname, JsonValue.Object().Set("name", JsonValue.From(name)).ToString());
        }
        public void SelectVideoInput(string source)
        {
            Execute((ushort)DeviceOperation.SetVideoInput, JsonValue.Object().Set("source", JsonValue.From(source)).ToString());
        }
        /// <summary>
        /// The host sends gain plus 40 so it fits an unsigned value: 0 becomes -40 dB, 40 becomes 0
        /// dB, 60 becomes 20 dB. The subtraction is done in int, so it does not wrap.
        /// </summary>
        public void SetAudioInput(string source, ushort gainOffset)
        {
            Execute((ushort)DeviceOperation.SetInputAudio,
                JsonValue.Object().Set("source", JsonValue.From(source)).Set("gain", JsonValue.From(gainOffset - 40)).ToString());
        }
        public void SetResolution(string interfaceId, string resolution)
        {
            Execute((ushort)DeviceOperation.SetOutputResolution,
                JsonValue.Object().Set("id", JsonValue.From(interfaceId)).Set("resolution", JsonValue.From(resolution)).ToString());
        }
        /// <summary>
        /// Targets output 1, position 0, with the same offset of 40 as the input gain.
        /// </summary>
        public void SetOutputGain(ushort gainOffset)
        {
            Execute((ushort)DeviceOperation.SetOutputGain,
                JsonValue.Object().Set("output_id", JsonValue.From(1)).Set("pos_id", JsonValue.From(0)).Set("gain", JsonValue.From(gainOffset - 40)).ToString());
        }
        public void RefreshQsys()
        {
            if (_bridge.Session != null) _bridge.Session.RefreshQsys();
        }

        /// <summary>
        /// hx 0 writes the HB NDI configuration; any other value writes the HX configuration.
        /// </summary>
        public void SetNdiIdentity(ushort hx, string channel, string group, string connection)
        {
            Execute(hx == 0 ? (ushort)DeviceOperation.SetNdiHbConfig : (ushort)DeviceOperation.SetNdiHxConfig,
                JsonValue.Object().Set("channel_name", JsonValue.From(channel)).
                Set("group", JsonValue.From(group)).Set("connection", JsonValue.From(connection)).ToString());
        }
        /// <summary>
        /// Index is a one-based row of the audioEncoders list. Gain uses the offset of 40, and a
        /// blank bitrate leaves the bitrate field out so the device keeps its current value.
        /// </summary>
        public void SetSelectedAudioEncoder(ushort index, ushort gainOffset, string bitrate)
        {
            string id = GetListField("audioEncoders", index, "id");
            var request = JsonValue.Object().Set("audio_id", JsonValue.From(id)).
                Set("gain", JsonValue.From(gainOffset - 40));
            if (!string.IsNullOrEmpty(bitrate))
            {
                double number;
                // The bitrate must parse with the invariant culture as a finite number above 0;
                // "0" and "-5" are refused.
                if (!double.TryParse(bitrate, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ||
                    double.IsNaN(number) || double.IsInfinity(number) || number <= 0)
                {
                    ReportOperationFailure((ushort)DeviceOperation.SetAudioEncoder, CanonicalError.InvalidParameter, "Audio bitrate must be a positive number, or blank to keep current.");
                    return;
                }
                request.Set("bitrate", JsonValue.From(number));
            }
            Execute((ushort)DeviceOperation.SetAudioEncoder, request.ToString());
        }
        /// <summary>
        /// Index is a one-based row of the streams list; a row without an id is refused before
        /// anything is sent.
        /// </summary>
        public void SetSelectedStream(ushort index, ushort enabled)
        {
            string id = GetListField("streams", index, "id");
            if (id.Length == 0) { ReportOperationFailure((ushort)DeviceOperation.EnableStream, CanonicalError.InvalidParameter, "Select an existing stream first."); return; }
            Execute((ushort)DeviceOperation.EnableStream, JsonValue.Object().Set("stream_id", JsonValue.From(id)).Set("stream_enable", JsonValue.From(enabled != 0)).ToString());
        }
        /// <summary>
        /// Uses the choice's id and falls back to its name when the id is empty.
        /// </summary>
        public void SetSelectedResolution(string outputInterface, ushort index)
        {
            string id = GetListField("resolutionChoices", index, "id");
            if (id.Length == 0) id = GetListField("resolutionChoices", index, "name");
            if (id.Length == 0) { ReportOperationFailure((ushort)DeviceOperation.SetOutputResolution, CanonicalError.InvalidParameter, "Select an existing resolution first."); return; }
            SetResolution(outputInterface, id);
        }
        /// <summary>
        /// N5N6 devices take a quality value through their NDI config operation; other families
        /// take target_bitrate through the encoder operation. With no session the encoder path is
        /// chosen, and Execute reports Offline.
        /// </summary>
        public void SetNdiQuality(ushort hx, string value)
        {
            bool n5n6 = _bridge.Session != null && _bridge.Session.State.Adapter == AdapterFamily.N5N6;
            ushort operation = n5n6 ? (hx == 0 ? (ushort)DeviceOperation.SetNdiHbConfig : (ushort)DeviceOperation.SetNdiHxConfig) :
                (hx == 0 ? (ushort)DeviceOperation.SetNdiHbEncoder : (ushort)DeviceOperation.SetNdiHxEncoder);
            SetScalarControl(operation, n5n6 ? "quality" : "target_bitrate", value, false, false);
        }
        /// <summary>
        /// Only N50N60 devices are accepted. color_depth and yuv are allowed for both HB and HX;
        /// mode_version and hx_version only for HX. yuv is sent as text and the others as integers.
        /// </summary>
        public void SetN60VideoField(ushort hx, string field, string value)
        {
            ushort operation = hx == 0 ? (ushort)DeviceOperation.SetNdiHbEncoder : (ushort)DeviceOperation.SetNdiHxEncoder;
            if (!ControlFamily(AdapterFamily.N50N60, operation)) return;
            if (field != "color_depth" && field != "yuv" &&
                (hx == 0 || (field != "mode_version" && field != "hx_version")))
            { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Unsupported video setting."); return; }
            SetScalarControl(operation, field, value, field == "yuv", false);
        }
        /// <summary>
        /// Only the listed fields are accepted; control_rate is sent as text and the rest must be
        /// whole numbers.
        /// </summary>
        public void SetNetField(string field, string value)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetNetEncoder)) return;
            switch (field)
            {
                case "mode": case "control_rate": case "target_bitrate":
                case "framerate_mode": case "target_bitrate_custom":
                case "max_bitrate": case "gop_length": case "framerate_custom":
                    SetScalarControl((ushort)DeviceOperation.SetNetEncoder, field, value, field == "control_rate", false); break;
                default: ReportOperationFailure((ushort)DeviceOperation.SetNetEncoder, CanonicalError.InvalidParameter, "Unsupported Net setting."); break;
            }
        }
        /// <summary>
        /// Every accepted N60 output field is sent as a whole number through SetOutputAudio.
        /// </summary>
        public void SetN60OutputField(string field, string value)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            if (field != "output_framerate" && field != "hdmi_channels" && field != "hdcp" &&
                field != "out_colorspace" && field != "output_bitdepth_mode")
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Unsupported N60 output setting."); return; }
            SetScalarControl((ushort)DeviceOperation.SetOutputAudio, field, value, false, false);
        }
        /// <summary>
        /// Builds a full eight-entry table: output channel 1 takes channel1's source, and so on up
        /// to 8.
        /// </summary>
        public void SetHdmiMapping(ushort channel1, ushort channel2, ushort channel3, ushort channel4,
                                   ushort channel5, ushort channel6, ushort channel7, ushort channel8)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            ushort[] values = { channel1, channel2, channel3, channel4, channel5, channel6, channel7, channel8 };
            var mapping = JsonValue.Array();
            for (int i = 0; i < values.Length; i++)
                mapping.ArrayValue.Add(JsonValue.Object().Set("output_channel", JsonValue.From(i + 1)).Set("source_channel", JsonValue.From(values[i])));
            Execute((ushort)DeviceOperation.SetOutputAudio, JsonValue.Object().Set("hdmi_channels_mapping", mapping).ToString());
        }
        /// <summary>
        /// Changes only the first two Line Out entries, keeping the other six from the state, so
        /// the state must already hold all eight. ControlFamily has confirmed a session before
        /// State is read.
        /// </summary>
        public void SetLineMapping(ushort left, ushort right)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            JsonValue existing = _bridge.Session.State.Qsys.Get("outputAudio").Get("line_out_channels_mapping");
            if (existing.Kind != JsonKind.Array || existing.ArrayValue.Count != 8)
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Refresh output audio before changing Line Out mapping."); return; }
            // Round-trips through text to get an independent copy, so setting the channels does
            // not alter the JSON held in the session state.
            JsonValue mapping = JsonValue.Parse(existing.ToString());
            mapping.ArrayValue[0].Set("source_channel", JsonValue.From(left));
            mapping.ArrayValue[1].Set("source_channel", JsonValue.From(right));
            Execute((ushort)DeviceOperation.SetOutputAudio, JsonValue.Object().Set("line_out_channels_mapping", mapping).ToString());
        }
        /// <summary>
        /// enable and mute are sent as booleans; samplerate, channels and gain must be whole
        /// numbers.
        /// </summary>
        public void SetN6AudioField(string field, string value)
        {
            if (!ControlFamily(AdapterFamily.N5N6, (ushort)DeviceOperation.SetOutputAudio)) return;
            if (field != "enable" && field != "mute" && field != "samplerate" && field != "channels" && field != "gain")
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Unsupported N6 audio setting."); return; }
            SetScalarControl((ushort)DeviceOperation.SetOutputAudio, field, value, false, field == "enable" || field == "mute");
        }
        public void SetU4Audio(string outputInterface, ushort enabled)
        {
            if (!ControlFamily(AdapterFamily.U4, (ushort)DeviceOperation.SetOutputAudio)) return;
            Execute((ushort)DeviceOperation.SetOutputAudio, JsonValue.Object().Set("id", JsonValue.From(outputInterface)).Set("audio_enable", JsonValue.From(enabled != 0)).ToString());
        }
        public void SetN6VideoEnabled(ushort enabled)
        {
            if (!ControlFamily(AdapterFamily.N5N6, (ushort)DeviceOperation.SetOutput)) return;
            Execute((ushort)DeviceOperation.SetOutput, JsonValue.Object().Set("output_id", JsonValue.From(1)).Set("type", JsonValue.From("video")).Set("enable", JsonValue.From(enabled != 0)).ToString());
        }
        /// <summary>
        /// No family check is made here, unlike the other specific setters; gain must be a whole
        /// number.
        /// </summary>
        public void SetExactOutputGain(string value)
        {
            SetScalarControl((ushort)DeviceOperation.SetOutputGain, "gain", value, false, false);
        }
        /// <summary>
        /// Reports Offline with no session and Unsupported for any other adapter family, both under
        /// the caller's operation number.
        /// </summary>
        private bool ControlFamily(AdapterFamily family, ushort operation)
        {
            if (_bridge.Session == null) { ReportOperationFailure(operation, CanonicalError.Offline, "Attach a device session first."); return false; }
            if (_bridge.Session.State.Adapter != family) { ReportOperationFailure(operation, CanonicalError.Unsupported, "This setting is not available for the selected device family."); return false; }
            return true;
        }
        /// <summary>
        /// Sends one field in three forms. text sends the value as a non-empty string and takes
        /// priority over boolean. boolean accepts exactly "0", "1", "true" or "false". Otherwise a
        /// finite whole number is required.
        /// </summary>
        private void SetScalarControl(ushort operation, string field, string value, bool text, bool boolean)
        {
            JsonValue parsed;
            if (text)
            {
                if (string.IsNullOrEmpty(value)) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Choose a value before applying."); return; }
                parsed = JsonValue.From(value);
            }
            else if (boolean)
            {
                if (value != "0" && value != "1" && value != "true" && value != "false")
                { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Boolean setting must be 0 or 1."); return; }
                parsed = JsonValue.From(value == "1" || value == "true");
            }
            else
            {
                double number;
                // Parsed with the invariant culture: "12.0" is sent as 12 and "1e3" as 1000, while
                // "12.5" and "NaN" are refused.
                if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ||
                    double.IsNaN(number) || double.IsInfinity(number) || Math.Truncate(number) != number)
                { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Setting must be a finite integer."); return; }
                parsed = JsonValue.From(number);
            }
            Execute(operation, JsonValue.Object().Set(field, parsed).ToString());
        }

        public TorsarenCubeRecordHandler CubeRecordCallback { get; set; }
        public TorsarenCubeChannelHandler CubeChannelCallback { get; set; }
        public TorsarenCubeSourcePageHandler CubeSourcePageCallback { get; set; }
        public TorsarenCubeSourceRowHandler CubeSourceRowCallback { get; set; }
        public TorsarenCubeStorageHandler CubeStorageCallback { get; set; }
        public void CubeSetPage(ushort page)
        {
            // Page 0 becomes 1; PublishRecorder pulls a page past the end back to the last page.
            _cubePage = page < 1 ? (ushort)1 : page;
            if (_bridge.Session != null) PublishRecorder(_bridge.Session.State);
        }
        public void CubeStepPage(ushort next)
        {
            // A nonzero value steps forward, capped at 65535; zero steps back, never below 1.
            CubeSetPage(next != 0 ? (ushort)Math.Min(ushort.MaxValue, _cubePage + 1) : (ushort)Math.Max(1, _cubePage - 1));
        }
        public void CubeSetLayout(ushort count)
        {
            // Sends the recorder layout as a window count, using the SelectLayout operation.
            Execute((ushort)DeviceOperation.SelectLayout, JsonValue.Object().Set("count", JsonValue.From(count)).ToString());
        }
        public void CubeRefreshRecord()
        {
            // Queues two separate reads, state then storage; each is checked and reported on its
            // own.
            Execute((ushort)DeviceOperation.GetRecordState, "{}");
            Execute((ushort)DeviceOperation.GetRecordStorage, "{}");
        }
        public void CubeRecordAll(ushort start)
        {
            Execute(start != 0 ? (ushort)DeviceOperation.StartRecord : (ushort)DeviceOperation.StopRecord, "{}");
        }
        public void CubeRecordChannel(ushort channel, ushort start)
        {
            CubeChannelCommand(start != 0 ? DeviceOperation.StartChannelRecord : DeviceOperation.StopChannelRecord, channel, JsonValue.Object());
        }
        /// <summary>
        /// Clearing a recorder channel reuses the ClearWindow operation with that channel's
        /// position.
        /// </summary>
        public void CubeClearChannel(ushort channel) { CubeChannelCommand(DeviceOperation.ClearWindow, channel, JsonValue.Object()); }
        public void CubeRenameChannel(ushort channel, string name)
        {
            CubeChannelCommand(DeviceOperation.RenameRecordChannel, channel, JsonValue.Object().Set("name", JsonValue.From(name)));
        }
        /// <summary>
        /// Selects from the cached rows of the last recorder publish. It sends a copy, so adding
        /// position does not change the cached row.
        /// </summary>
        public void CubeSelectSource(ushort channel, ushort slot)
        {
            if (slot < 1 || slot > 10 || _cubeRows[slot - 1] == null) {
                ReportOperationFailure((ushort)DeviceOperation.SelectSource, CanonicalError.InvalidParameter, "Choose a loaded source row (1-10).");
                return;
            }
            CubeChannelCommand(DeviceOperation.SelectSource, channel, JsonValue.Parse(_cubeRows[slot - 1].ToString()));
        }
        /// <summary>
        /// Confirms the cached row still has the name, ip and group the host displayed. Any
        /// difference means the list has shifted since, and the selection is refused rather than
        /// sent to a different source.
        /// </summary>
        public void CubeSelectSourceChecked(ushort channel, ushort slot, string name, string address, string group)
        {
            JsonValue row = slot >= 1 && slot <= 10 ? _cubeRows[slot - 1] : null;
            if (row == null || row.Get("name").AsString("") != name ||
                row.Get("ip").AsString("") != address || row.Get("disc_name").AsString("") != group)
            {
                ReportOperationFailure((ushort)DeviceOperation.SelectSource, CanonicalError.InvalidParameter,
                    "Source row changed; refresh and choose again.");
                return;
            }
            CubeChannelCommand(DeviceOperation.SelectSource, channel, JsonValue.Parse(row.ToString()));
        }
        /// <summary>
        /// Channels 1 to 9 map to zero-based positions: channel 1 is sent as position 0.
        /// </summary>
        private void CubeChannelCommand(DeviceOperation op, ushort channel, JsonValue args)
        {
            if (channel < 1 || channel > 9)
            {
                ReportOperationFailure((ushort)op, CanonicalError.InvalidParameter, "Choose channel 1-9.");
                return;
            }
            Execute((ushort)op, args.Set("position", JsonValue.From(channel - 1)).ToString());
        }
        private void PublishRecorder(CanonicalState s)
        {
            // The recorder counts as online only when connected and the session supports
            // RecorderChannels.
            bool online = s.Connection == ConnectionPhase.Online && s.Capabilities.Supports("RecorderChannels");
            RecorderState recorder = s.Recorder;
            bool statusValid = online && recorder.StatusValid;
            bool channelsValid = online && recorder.ChannelsValid;
            // A mode of ushort.MaxValue means unknown: offline or negative. Channel count and the
            // recording and saving flags read 0 unless their data is valid.
            if (CubeRecordCallback != null) CubeRecordCallback(Flag(statusValid), Flag(statusValid && s.Record.Recording),
                Flag(statusValid && recorder.Saving), Flag(channelsValid), channelsValid ? Word(recorder.ChannelCount) : (ushort)0,
                online && recorder.Mode >= 0 ? Word(recorder.Mode) : ushort.MaxValue);
            if (CubeChannelCallback != null) for (int i = 0; i < 9; i++)
            {
                // Nine channel rows; without valid channel data each row is sent as not present
                // with blank fields.
                JsonValue channel = channelsValid ? CubeR1Adapter.Channel(recorder.Channels, i) : JsonValue.Null();
                CubeChannelCallback((ushort)(i + 1), Flag(channel.Kind != JsonKind.Null),
                    Flag(CubeR1Adapter.Bit(channel.Get("isRecording"))), Safe(channel.Get("name").AsString("")),
                    Safe(channel.Get("stream_id").AsString("")), Safe(channel.Get("ip").AsString("")),
                    Safe(channel.Get("recordingDuration").AsString("")));
            }
            int total = online ? recorder.Sources.ArrayValue.Count : 0;
            int pages = Math.Max(1, (total + 9) / 10);
            // Clamps the source page to the page count, which is at least 1.
            _cubePage = (ushort)Math.Min(_cubePage, pages);
            if (CubeSourcePageCallback != null) CubeSourcePageCallback(_cubePage, Word(pages), Word(total));
            for (int row = 0; row < 10; row++)
            {
                int index = (_cubePage - 1) * 10 + row;
                JsonValue source = index < total ? recorder.Sources.ArrayValue[index] : null;
                // The cache is refreshed even when no row callback is set, because
                // CubeSelectSource and CubeSelectSourceChecked read it.
                _cubeRows[row] = source;
                if (CubeSourceRowCallback != null) CubeSourceRowCallback((ushort)(row + 1), Flag(source != null),
                    source == null ? "" : Safe(source.Get("name").AsString("")),
                    source == null ? "" : Safe(source.Get("ip").AsString("")),
                    source == null ? "" : Safe(source.Get("disc_name").AsString("")));
            }
            // Storage details are sent only when online and valid; otherwise zeros, blanks and
            // "{}".
            if (CubeStorageCallback != null)
                CubeStorageCallback(Flag(online && recorder.StorageValid),
                    online && recorder.StorageValid ? Word(recorder.Storage.Get("disk").ArrayValue.Count) : (ushort)0,
                    online && recorder.StorageValid ? Safe(recorder.Storage.Get("choose").AsString("")) : "",
                    online && recorder.StorageValid ? SafeLong(recorder.Storage.ToString()) : "{}");
        }

        public void SetRealtimeEnabled(ushort enabled)
        {
            if (_bridge.Session != null) _bridge.Session.SetRealtimeEnabled(enabled);
        }

        /// <summary>
        /// Names are matched case-insensitively. The order is: realtime keys, measurement
        /// suppression, no-signal blanking of input formats, live codec values, then the net, hb/hx
        /// and decode prefixes, then the fixed names. An unknown name returns "".
        /// </summary>
        public string GetFeedback(string name)
        {
            if (_bridge.Session == null || string.IsNullOrEmpty(name)) return string.Empty;
            CanonicalState state = _bridge.Session.State;
            // A missing Qsys projection is treated as an empty object, so every lookup below
            // returns empty.
            JsonValue data = state.Qsys ?? JsonValue.Object();
            JsonValue capture = data.Get("capture");
            JsonValue inputAudio = data.Get("inputAudio");
            JsonValue runtime = data.Get("deviceRuntime");
            string key = name.ToLowerInvariant();
            string result = string.Empty;
            if (key == "realtimefresh")
                return _bridge.Session.RealtimeFresh ? "1" : "0";
            if (key == "realtimestatus") return Safe(_bridge.Session.RealtimeStatus);
            // Encoder measurements that do not apply, because there is no signal or the encoder is
            // inactive, are blanked before any live or stored value is looked at.
            if (SuppressBusinessMeasurement(data, key)) return string.Empty;
            // Input resolution, color format and color depth are blanked as soon as the capture
            // signal reads "0", before the live values are consulted.
            if ((key == "inputresolution" || key == "inputcolorformat" || key == "inputcolordepth") &&
                BooleanText(FirstNode(capture, new[] { "video_signal", "signal", "input_signal" })) == "0")
                return string.Empty;
            // Live codecRuntime values are used only while the realtime feed is fresh; otherwise a
            // null node makes RealtimeFeedback return "".
            string live = RealtimeFeedback(_bridge.Session.RealtimeFresh ? data.Get("codecRuntime") : JsonValue.Null(), key);
            if (live.Length > 0) return Safe(live);
            // The prefix is removed before dispatch: "netcodec" reads field "codec", "hxcodec"
            // reads BusinessFeedback for "hx" with "codec", and "decodename" reads decoder field
            // "name".
            if (key.StartsWith("net", StringComparison.Ordinal))
                result = NetFeedback(data, key.Substring(3));
            else if (key.StartsWith("hb", StringComparison.Ordinal) || key.StartsWith("hx", StringComparison.Ordinal))
                result = BusinessFeedback(state, key.Substring(0, 2), key.Substring(2));
            else if (key.StartsWith("decode", StringComparison.Ordinal))
                result = DecoderFeedback(data.Get("decoder"), key.Substring(6));
            else switch (key)
            {
                case "encodingmode": result = FirstTelemetry(data.Get("encodingMode"), new[] { "encode_mode", "select" }); break;
                case "inputsignal": result = BooleanText(FirstNode(capture, new[] { "video_signal", "signal", "input_signal" })); break;
                // Input values are blanked only when the signal reads "0"; an unknown signal state
                // keeps them.
                case "inputresolution": result = SuppressWithoutSignal(capture, Resolution(capture, true)); break;
                case "inputframerate": result = SuppressWithoutSignal(capture, FirstTelemetry(capture, new[] { "real_fr", "src_frame_rate", "frame_rate", "framerate" })); break;
                case "inputsource": result = FirstTelemetry(capture, new[] { "source", "video_source" }); break;
                case "inputcolorformat": result = SuppressWithoutSignal(capture, FirstTelemetry(capture, new[] { "color_format", "color_sampling" })); break;
                case "inputcolordepth": result = SuppressWithoutSignal(capture, FirstTelemetry(capture, new[] { "color_depth" })); break;
                case "inputcolorspace": result = SuppressWithoutSignal(capture, FirstTelemetry(capture, new[] { "color_space" })); break;
                case "inputaspectratio": result = SuppressWithoutSignal(capture, FirstTelemetry(capture, new[] { "aspect_ratio" })); break;
                case "inputscan": result = SuppressWithoutSignal(capture, FlagLabel(capture.Get("interlaced"), "Interlaced", "Progressive")); break;
                case "inputhdr": result = SuppressWithoutSignal(capture, FlagLabel(capture.Get("hdr_status"), "HDR", "SDR")); break;
                case "inputaudiosource": result = FirstTelemetry(inputAudio, new[] { "source", "signal" }); break;
                // The sample rate is taken from the input audio section first and falls back to
                // the capture section.
                case "inputaudiosamplerate": result = FirstTelemetry(inputAudio, new[] { "samplerate", "audio_sampling" }); if (result.Length == 0) result = FirstTelemetry(capture, new[] { "audio_sampling", "sample_rate" }); break;
                case "inputaudiochannels": result = FirstTelemetry(inputAudio, new[] { "channels", "audio_channels" }); if (result.Length == 0) result = FirstTelemetry(capture, new[] { "audio_channels" }); break;
                case "inputaudiogain": result = FirstTelemetry(inputAudio, new[] { "volume", "gain" }); break;
                // Candidate paths are tried in order and the first scalar wins; dotted paths such
                // as cpu.percent go into nested objects.
                case "cpupercent": result = FirstTelemetry(runtime, new[] { "cpu.percent", "cpu.precent", "cpu.usage", "cpu_payload", "cpu_usage", "cpu" }); break;
                case "memorypercent":
                    result = FirstTelemetry(runtime, new[] { "mem.percent", "mem.precent", "memory.percent", "memory.precent", "memory.usage", "memory_usage", "memory_percent", "mem_percent" });
                    double used, total;
                    // When no percentage is reported, it is derived from used and total memory:
                    // 512 used of 2048 gives "25". A total of 0 leaves the result empty.
                    if (result.Length == 0 && TelemetryNumber(runtime.Get("mem_used"), out used) &&
                        TelemetryNumber(runtime.Get("mem_total"), out total) && total > 0)
                        result = (used / total * 100).ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "temperature":
                    result = FirstTelemetry(runtime, new[] { "cpu_temperature", "cpuTemperature", "cpu_temp", "system_temperature", "systemTemperature", "temperature.value", "temperature" });
                    break;
                case "uptimeseconds": result = FirstTelemetry(runtime, new[] { "uptime.uptime", "persisTime.uptime", "persisTime", "persis", "uptime", "uptime_seconds" }); break;
                case "outputgain":
                    // Output gain is read from the decoder window that QsysProjection selects.
                    result = FirstTelemetry(QsysProjection.Window(data.Get("decoder")), new[] { "output_audio_gain", "gain" });
                    break;
                default: break;
            }
            return Safe(result);
        }
        /// <summary>
        /// Applies only to hb, hx and net keys asking for resolution, bitrate, connections or audio
        /// bitrate. Resolution is blanked only when there is no signal. The measurements are also
        /// blanked when the encoding mode excludes that encoder, when no net stream is enabled and
        /// running, or when the encoder is disabled, not started or reads stopped.
        /// </summary>
        private static bool SuppressBusinessMeasurement(JsonValue data, string key)
        {
            string business = key.StartsWith("hb", StringComparison.Ordinal) ? "hb" :
                              key.StartsWith("hx", StringComparison.Ordinal) ? "hx" :
                              key.StartsWith("net", StringComparison.Ordinal) ? "net" : string.Empty;
            if (business.Length == 0) return false;
            string field = key.Substring(business.Length);
            bool output = field == "bitratebps" || field == "connections" || field == "audiobitratebps";
            if (!output && field != "resolution") return false;
            if (BooleanText(FirstNode(data.Get("capture"), new[] { "video_signal", "signal", "input_signal" })) == "0") return true;
            if (!output) return false;
            string mode = FirstTelemetry(data.Get("encodingMode"), new[] { "encode_mode", "select" });
            // Mode checks apply only when a mode is reported. Net needs "net" in the mode; HB
            // needs "hb" or mode 0 or 2; HX needs "hx" or mode 1 or 2. With mode "1", HB
            // measurements are blanked and HX are kept.
            if (business == "net" && mode.Length > 0 && mode.IndexOf("net", StringComparison.Ordinal) < 0) return true;
            if (business != "net" && mode.Length > 0 &&
                ((business == "hb" && mode.IndexOf("hb", StringComparison.Ordinal) < 0 && mode != "0" && mode != "2") ||
                 (business == "hx" && mode.IndexOf("hx", StringComparison.Ordinal) < 0 && mode != "1" && mode != "2")))
                return true;
            JsonValue encoder = data.Get(business == "net" ? "net" : business + "Encoder");
            // When the streams list exists, net activity is judged only from the streams;
            // otherwise it falls through to the "net" section's enable, started and status fields.
            if (business == "net" && data.Get("streams").Kind == JsonKind.Array)
            {
                foreach (JsonValue stream in data.Get("streams").ArrayValue)
                    if (BooleanText(stream.Get("enable")) == "1" && Running(stream.Get("status"))) return false;
                return true;
            }
            if (BooleanText(encoder.Get("enable")) == "0" || BooleanText(encoder.Get("started")) == "0") return true;
            string status = FirstTelemetry(encoder, new[] { "status" }).ToLowerInvariant();
            return status == "stopped" || status == "disabled" || status == "stop" || status == "0" || status == "false";
        }
        /// <summary>
        /// True when the value reads as boolean "1", which includes "on" and "locked", or is one of
        /// running, start, started or connected, in any case.
        /// </summary>
        private static bool Running(JsonValue value)
        {
            string text = value.AsString(string.Empty).ToLowerInvariant();
            return BooleanText(value) == "1" || text == "running" || text == "start" || text == "started" || text == "connected";
        }
        /// <summary>
        /// Net codec falls back from explicit codec fields to mode: "1" is H.264 and "2" is H.265.
        /// Connections add up the counts of enabled, running streams with numeric, non-negative
        /// values: 2 and 3 give "5", and no such stream gives "". Other fields return "".
        /// </summary>
        private static string NetFeedback(JsonValue data, string field)
        {
            JsonValue net = data.Get("net");
            if (field == "codec")
            {
                string codec = FirstTelemetry(net, new[] { "video_codec", "codec", "codec_name" });
                if (codec.Length > 0) return codec;
                string mode = FirstTelemetry(net, new[] { "mode_version", "mode" });
                return mode == "1" ? "H.264" : mode == "2" ? "H.265" : string.Empty;
            }
            if (field == "connections")
            {
                double total = 0; bool found = false;
                foreach (JsonValue stream in data.Get("streams").ArrayValue)
                {
                    double connections;
                    if (BooleanText(stream.Get("enable")) != "1" || !Running(stream.Get("status")) ||
                        !TelemetryNumber(FirstNode(stream, new[] { "connections", "connection_count" }), out connections) || connections < 0) continue;
                    total += connections; found = true;
                }
                return found ? total.ToString("G15", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the live codecRuntime tree. Video values are under video_encode, keyed by hb, hx
        /// or net; audio values are under audio_encode.pcm for HB and audio_encode.aac otherwise.
        /// Prefixed keys with an unknown field fall through to the input switch, which does not
        /// match them, and return "".
        /// </summary>
        private static string RealtimeFeedback(JsonValue live, string key)
        {
            if (live.Kind != JsonKind.Object) return string.Empty;
            string business = key.StartsWith("hb", StringComparison.Ordinal) ? "hb" :
                              key.StartsWith("hx", StringComparison.Ordinal) ? "hx" :
                              key.StartsWith("net", StringComparison.Ordinal) ? "net" : string.Empty;
            if (business.Length > 0)
            {
                string field = key.Substring(business.Length);
                JsonValue video = live.Get("video_encode").Get(business);
                JsonValue audio = live.Get("audio_encode").Get(business == "hb" ? "pcm" : "aac");
                switch (field)
                {
                    case "bitratebps": return FirstTelemetry(video, new[] { "bitrate_bps" });
                    case "connections": return FirstTelemetry(video, new[] { "connection_num", "connections", "connection_count" });
                    case "codec": return FirstTelemetry(video, new[] { "encode_type", "codec", "video_codec" });
                    case "resolution": return FirstTelemetry(video, new[] { "resolution" });
                    case "colorformat": return FirstTelemetry(video, new[] { "color_format" });
                    case "colordepth": return FirstTelemetry(video, new[] { "color_depth" });
                    case "audiobitratebps": return FirstTelemetry(audio, new[] { "bitrate_bps" });
                    case "audiosamplerate": return FirstTelemetry(audio, new[] { "samplerate", "sample_rate" });
                    case "audiochannels": return FirstTelemetry(audio, new[] { "channels" });
                    // The audio codec is named from which audio node exists, PCM for HB and AAC
                    // otherwise, not from a reported field.
                    case "audiocodec": return audio.Kind == JsonKind.Object ? (business == "hb" ? "PCM" : "AAC") : string.Empty;
                }
            }
            switch (key)
            {
                case "inputsource": return FirstTelemetry(live.Get("video_source"), new[] { "source" });
                case "inputresolution": return FirstTelemetry(live.Get("video_source"), new[] { "resolution" });
                case "inputcolorformat": return FirstTelemetry(live.Get("video_source"), new[] { "color_format" });
                case "inputcolordepth": return FirstTelemetry(live.Get("video_source"), new[] { "color_depth" });
                case "inputaudiosource": return FirstTelemetry(live.Get("audio_source"), new[] { "source" });
                case "inputaudiosamplerate": return FirstTelemetry(live.Get("audio_source"), new[] { "samplerate", "sample_rate" });
                case "inputaudiochannels": return FirstTelemetry(live.Get("audio_source"), new[] { "channels" });
            }
            return string.Empty;
        }
        /// <summary>
        /// Zero when the section is missing or holds no list.
        /// </summary>
        public ushort GetListCount(string section)
        {
            JsonValue value = TelemetryList(section);
            return value.Kind == JsonKind.Array ? Word(value.ArrayValue.Count) : (ushort)0;
        }
        /// <summary>
        /// One-based index; the field may be a dotted path. Objects and arrays come back as
        /// redacted JSON up to 8192 characters, scalars as redacted text up to 255.
        /// </summary>
        public string GetListField(string section, ushort index, string field)
        {
            JsonValue list = TelemetryList(section);
            if (list.Kind != JsonKind.Array || index == 0 || index > list.ArrayValue.Count) return string.Empty;
            JsonValue value = TelemetryNode(list.ArrayValue[index - 1], field);
            return value.Kind == JsonKind.Array || value.Kind == JsonKind.Object ?
                SafeLong(JsonRedactor.Redact(value).ToString()) : Safe(JsonRedactor.Redact(value).AsString(string.Empty));
        }
        /// <summary>
        /// The section path is read from the Qsys projection. If it points to an object, the first
        /// of the listed wrapper names that holds an array is used instead.
        /// </summary>
        private JsonValue TelemetryList(string section)
        {
            if (_bridge.Session == null || string.IsNullOrEmpty(section)) return JsonValue.Null();
            JsonValue value = TelemetryNode(_bridge.Session.State.Qsys, section);
            if (value.Kind == JsonKind.Array) return value;
            foreach (string name in new[] { "items", "list", "audio_encodes", "resolutions", "outputs" })
                if (value.Get(name).Kind == JsonKind.Array) return value.Get(name);
            return JsonValue.Null();
        }

        private static string BusinessFeedback(CanonicalState state, string business, string field)
        {
            JsonValue q = state.Qsys;
            // Three nodes per encoder: q[business] holds its configuration, q[business +
            // "Encoder"] its encoder settings and q[business + "Status"] its measured status.
            JsonValue config = q.Get(business), encoder = q.Get(business + "Encoder"), status = q.Get(business + "Status");
            if (field == "channel") return FirstTelemetry(config, new[] { "channel_name", "name" });
            if (field == "group") return FirstTelemetry(config, new[] { "group", "device_group" });
            if (field == "connection") return FirstTelemetry(config, new[] { "connection", "ndi_connection" });
            // Target bitrate falls back to the configuration's quality value when the encoder
            // reports none.
            if (field == "targetbitrate") { string value = FirstTelemetry(encoder, new[] { "target_bitrate" }); return value.Length > 0 ? value : FirstTelemetry(config, new[] { "quality" }); }
            if (field == "codec")
            {
                string value = FirstTelemetry(encoder, new[] { "video_codec", "codec", "codec_name" });
                if (value.Length == 0) value = FirstTelemetry(config, new[] { "codec" });
                // Only HX falls back from the mode to a codec name, with "1" as H.264 and "2" as
                // H.265.
                string mode = FirstTelemetry(encoder, new[] { "mode_version", "mode" });
                if (value.Length == 0 && business == "hx") value = mode == "1" ? "H.264" : mode == "2" ? "H.265" : string.Empty;
                return value;
            }
            if (field == "bitratebps" || field == "connections")
            {
                // GetFeedback has already blanked these fields by SuppressBusinessMeasurement's mode
                // and no-signal rules.
                if (field == "connections") return FirstTelemetry(status, new[] { "connections", "connection_count", "connection_num" });
                // bitrate_bps is returned as reported; otherwise a kilobit value is multiplied by
                // 1000, so a bitrate of 8000 gives "8000000".
                string bits = FirstTelemetry(status, new[] { "bitrate_bps" });
                if (bits.Length > 0) return bits;
                double value;
                return TelemetryNumber(FirstNode(status, new[] { "bitrate", "real_bitrate" }), out value) ?
                    (value * 1000).ToString("G15", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            }
            if (field.StartsWith("audio", StringComparison.Ordinal))
            {
                // Audio details come from the audio encoder bound by bind_audio and fall back to
                // the encoder's status fields when that encoder lacks the value.
                string binding = FirstTelemetry(config, new[] { "bind_audio" });
                JsonValue audio = FindBoundAudio(q, binding);
                if (field == "audiocodec") { string value = FirstTelemetry(audio, new[] { "codec", "name" }); return value.Length > 0 ? value : FirstTelemetry(status, new[] { "audio_format" }); }
                if (field == "audiosamplerate") { string value = FirstTelemetry(audio, new[] { "samplerate" }); return value.Length > 0 ? value : FirstTelemetry(status, new[] { "audio_sampling", "sample_rate" }); }
                if (field == "audiochannels") { string value = FirstTelemetry(audio, new[] { "channels" }); return value.Length > 0 ? value : FirstTelemetry(status, new[] { "audio_channels" }); }
            }
            return string.Empty;
        }
        /// <summary>
        /// Searches audioEncoders and then inputAudio.audio_encodes. The id must match exactly,
        /// while codec and name match ignoring case; the first hit wins and no binding gives a null
        /// node.
        /// </summary>
        private static JsonValue FindBoundAudio(JsonValue data, string binding)
        {
            if (string.IsNullOrEmpty(binding)) return JsonValue.Null();
            JsonValue[] sources = { data.Get("audioEncoders"), data.Get("inputAudio").Get("audio_encodes") };
            foreach (JsonValue source in sources)
                foreach (JsonValue audio in source.ArrayValue)
                    if (binding == audio.Get("id").AsString(null) ||
                        string.Equals(binding, audio.Get("codec").AsString(null), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(binding, audio.Get("name").AsString(null), StringComparison.OrdinalIgnoreCase)) return audio;
            return JsonValue.Null();
        }
        private static string DecoderFeedback(JsonValue data, string field)
        {
            // The source node is chosen by QsysProjection; every field below falls back through
            // its listed candidate names.
            JsonValue source = QsysProjection.DecoderSource(data);
            switch (field)
            {
                case "name": return FirstTelemetry(source, new[] { "stream_name", "source_name", "name", "channel_name" });
                case "ip": return FirstTelemetry(source, new[] { "stream_ip", "ip", "address" });
                case "protocol": return FirstTelemetry(source, new[] { "protocol", "ndi_connection", "type" });
                case "resolution": return Resolution(source, false);
                case "framerate": return FirstTelemetry(source, new[] { "frame_rate", "framerate" });
                case "bitratekbps": return FirstTelemetry(source, new[] { "video_bitrate", "bitrate" });
                case "audiosamplerate": return FirstTelemetry(source, new[] { "audio_sampling", "sample_rate" });
                case "audiochannels": return FirstTelemetry(source, new[] { "audio_channels" });
                case "audiocodec": return FirstTelemetry(source, new[] { "audio_codec", "audio_format", "audio" });
                case "colorformat": return FirstTelemetry(source, new[] { "color_sampling", "color_format" });
                case "colordepth": return FirstTelemetry(source, new[] { "color_depth" });
                case "colorspace": return FirstTelemetry(source, new[] { "color_space", "color_format" });
                case "aspectratio": return FirstTelemetry(source, new[] { "aspect_ratio" });
                // An explicit online field wins. Otherwise status 2 reads "1" and any other status
                // reads "0"; with neither field present the result is "".
                case "online": return source.Get("online").Kind != JsonKind.Null ? BooleanText(source.Get("online")) : source.Get("status").Kind == JsonKind.Null ? string.Empty : source.Get("status").AsInt(-1) == 2 ? "1" : "0";
                case "warning": return FirstTelemetry(source, new[] { "warning", "msg" });
                default: return string.Empty;
            }
        }
        /// <summary>
        /// Output resolution prefers a resolution string and otherwise joins xRes and yRes. Input
        /// resolution prefers a width and height pair, such as 1920 and 1080 giving "1920x1080",
        /// and otherwise falls back to resolution strings. Width and height are each picked from
        /// their own candidate list.
        /// </summary>
        private static string Resolution(JsonValue data, bool input)
        {
            if (!input)
            {
                string value = FirstTelemetry(data, new[] { "resolution", "actual_resolution" });
                if (value.Length > 0) return value;
                string width = FirstTelemetry(data, new[] { "xRes" }), height = FirstTelemetry(data, new[] { "yRes" });
                return width.Length > 0 && height.Length > 0 ? width + "x" + height : string.Empty;
            }
            string inputWidth = FirstTelemetry(data, new[] { "src_xRes", "width", "xRes" });
            string inputHeight = FirstTelemetry(data, new[] { "src_yRes", "height", "yRes" });
            if (inputWidth.Length > 0 && inputHeight.Length > 0) return inputWidth + "x" + inputHeight;
            return FirstTelemetry(data, new[] { "input_resolution", "src_resolution", "resolution" });
        }
        /// <summary>
        /// Blanks the value only when the signal explicitly reads "0"; a missing or unknown signal
        /// keeps it.
        /// </summary>
        private static string SuppressWithoutSignal(JsonValue input, string value)
        {
            return BooleanText(FirstNode(input, new[] { "video_signal", "signal", "input_signal" })) == "0" ? string.Empty : value;
        }
        private static string FlagLabel(JsonValue value, string yes, string no)
        {
            string flag = BooleanText(value);
            return flag == "1" ? yes : flag == "0" ? no : string.Empty;
        }
        /// <summary>
        /// Three-way result: "1" for true, 1, on or locked; "0" for false, 0, off, none or
        /// unlocked; "" for anything else, compared without case.
        /// </summary>
        private static string BooleanText(JsonValue value)
        {
            string text = value.AsString(string.Empty).ToLowerInvariant();
            if (text == "true" || text == "1" || text == "locked" || text == "on") return "1";
            if (text == "false" || text == "0" || text == "none" || text == "off" || text == "unlocked") return "0";
            return string.Empty;
        }
        /// <summary>
        /// Returns the first candidate that is a string, number or boolean; object and array nodes
        /// are skipped, so a later candidate can still match.
        /// </summary>
        private static string FirstTelemetry(JsonValue node, params string[] fields)
        {
            foreach (string field in fields)
            {
                JsonValue value = TelemetryNode(node, field);
                if (value.Kind == JsonKind.String || value.Kind == JsonKind.Number || value.Kind == JsonKind.Boolean)
                    return value.AsString(string.Empty);
            }
            return string.Empty;
        }
        /// <summary>
        /// Unlike FirstTelemetry, any non-null node counts, objects and arrays included.
        /// </summary>
        private static JsonValue FirstNode(JsonValue node, params string[] fields)
        {
            foreach (string field in fields)
            {
                JsonValue value = TelemetryNode(node, field);
                if (value.Kind != JsonKind.Null) return value;
            }
            return JsonValue.Null();
        }
        /// <summary>
        /// Brackets become dots, so "a.b[2].c" walks a, b, element 2, c. A numeric segment indexes
        /// only arrays and reads out-of-range indexes as null; on an object it is used as a key.
        /// Empty segments are skipped, and an empty path returns the node itself.
        /// </summary>
        private static JsonValue TelemetryNode(JsonValue node, string path)
        {
            if (node == null) return JsonValue.Null();
            if (string.IsNullOrEmpty(path)) return node;
            foreach (string raw in path.Replace("[", ".").Replace("]", "").Split(new[] { '.' }))
            {
                if (raw.Length == 0) continue;
                int index;
                node = node.Kind == JsonKind.Array && int.TryParse(raw, out index) ?
                    (index >= 0 && index < node.ArrayValue.Count ? node.ArrayValue[index] : JsonValue.Null()) : node.Get(raw);
            }
            return node;
        }
        /// <summary>
        /// Parses the value's text with the invariant culture and accepts only finite numbers, so
        /// "NaN" and "Infinity" fail.
        /// </summary>
        private static bool TelemetryNumber(JsonValue value, out double number)
        {
            return double.TryParse(value.AsString(string.Empty), System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out number) &&
                   !double.IsNaN(number) && !double.IsInfinity(number);
        }
    }
}
