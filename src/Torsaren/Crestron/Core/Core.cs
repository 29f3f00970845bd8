/*
 * Turns device API responses into fields of a shared CanonicalState, normalizes realtime codec
 * messages, and keeps reference-counted device sessions behind a bridge object. It also declares
 * the enums, interfaces and delegates those pieces use. QsysProjection.Apply stores a redacted
 * copy of each read response under a named section of state.Qsys, then derives typed Encoder,
 * Device and System values, choosing JSON keys per adapter family. ReadField reads those sections
 * back by path. SessionRegistry must be initialized before any Attach. TorsarenBridge holds one
 * session key at a time and sends its commands as high-priority operations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Torsaren.Crestron.Core
{
    public static class QsysProjection
    {
        /// <summary>
        /// Walks a dotted or indexed path inside one Qsys section. Brackets are turned into dots,
        /// so "outputs[1].name" becomes the parts outputs, 1 and name. A numeric part indexes an
        /// array, and any other part reads an object member. Object and array results come back as
        /// JSON text and scalars as strings. A missing value yields an empty string, and so does a
        /// null state, a null Qsys or an empty section.
        /// </summary>
        public static string ReadField(CanonicalState state, string section, string field)
        {
            if (state == null || state.Qsys == null || string.IsNullOrEmpty(section)) return string.Empty;
            JsonValue value = state.Qsys.Get(section);
            if (!string.IsNullOrEmpty(field))
                foreach (string part in field.Replace("[", ".").Replace("]", "").Split(new char[] { '.' }))
                {
                    // Empty parts come from doubled dots or a leading bracket, for example "[0]"
                    // becomes ".0"; they are skipped.
                    if (part.Length == 0) continue;
                    int index;
                    // NumberStyles.None rejects signs and spaces, so "-1" is never treated as an
                    // index. An index past the end gives Null instead of throwing.
                    if (value.Kind == JsonKind.Array && int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out index))
                        value = index >= 0 && index < value.ArrayValue.Count ? value.ArrayValue[index] : JsonValue.Null();
                    else value = value.Get(part);
                }
            return value.Kind == JsonKind.Object || value.Kind == JsonKind.Array ? value.ToString() : value.AsString(string.Empty);
        }

        /// <summary>
        /// Maps read operations to the Qsys section key that Apply stores their data under.
        /// GetEncoderStatus and GetEncodingMode share "encodingMode". Every other operation,
        /// including all Set operations, gets null and stores no section.
        /// </summary>
        public static string SectionName(DeviceOperation op)
        {
            switch (op)
            {
                case DeviceOperation.GetDeviceInfo: return "deviceInfo";
                case DeviceOperation.GetIdentityLinks: return "identityLinks";
                case DeviceOperation.GetIdentitySerial: return "identitySerial";
                case DeviceOperation.GetEncoderStatus:
                case DeviceOperation.GetEncodingMode: return "encodingMode";
                case DeviceOperation.GetEncodingModes: return "encodingModes";
                case DeviceOperation.GetEncoderCapture: return "capture";
                case DeviceOperation.GetNdiHbConfig: return "hb";
                case DeviceOperation.GetNdiHxConfig: return "hx";
                case DeviceOperation.GetNdiHbEncoder: return "hbEncoder";
                case DeviceOperation.GetNdiHxEncoder: return "hxEncoder";
                case DeviceOperation.GetNdiHbStatus: return "hbStatus";
                case DeviceOperation.GetNdiHxStatus: return "hxStatus";
                case DeviceOperation.GetNetEncoder: return "net";
                case DeviceOperation.GetInputAudio: return "inputAudio";
                case DeviceOperation.GetAudioEncoders: return "audioEncoders";
                case DeviceOperation.GetOutputResolutions: return "outputResolutions";
                case DeviceOperation.GetOutputAudio: return "outputAudio";
                case DeviceOperation.GetVideoInputs: return "videoInputs";
                case DeviceOperation.GetAudioInputs: return "audioInputs";
                case DeviceOperation.GetDeviceRuntime: return "deviceRuntime";
                case DeviceOperation.GetOutputSummary: return "outputSummary";
                case DeviceOperation.GetDecoderStatus: return "decoder";
                case DeviceOperation.GetOutputs: return "outputs";
                case DeviceOperation.GetPresets: return "presets";
                case DeviceOperation.GetStreams: return "streams";
            }
            return null;
        }

        /// <summary>
        /// The steps run in order. The section is stored first, so later blocks that call
        /// state.Qsys.Get(section) find the stored copy and can annotate it. Redaction runs on a
        /// freshly parsed copy, which leaves data itself for the field derivations below.
        /// </summary>
        public static void Apply(AdapterFamily family, DeviceOperation op, JsonValue data, CanonicalState state)
        {
            string section = SectionName(op);
            // For N5N6, encoder status is filed under hxStatus. The capture block below then
            // parses it as signal data instead of an encoding mode.
            if (op == DeviceOperation.GetEncoderStatus && family == AdapterFamily.N5N6) section = "hxStatus";
            if (section != null)
            {
                // A missing or non-object Qsys is replaced by an empty object, which discards any
                // previous non-object value.
                if (state.Qsys == null || state.Qsys.Kind != JsonKind.Object) state.Qsys = JsonValue.Object();
                JsonValue copy = JsonValue.Parse(data.ToString());
                state.Qsys.Set(section, JsonRedactor.Redact(copy));
            }
            // GetOutputResolutions, and for U4 also GetOutputs, rebuild resolutionChoices from
            // scratch on every call. Both operations have sections, so Qsys is already an object
            // here.
            if (op == DeviceOperation.GetOutputResolutions || (family == AdapterFamily.U4 && op == DeviceOperation.GetOutputs))
            {
                JsonValue choices = JsonValue.Array();
                // Only N5N6 uses the device's own list, tagged origin "device", and drops entries
                // with an empty id or label. The label comes from name, falling back to value. U4
                // and every other family get a fixed list tagged origin "product". In that list
                // "auto" is labeled "Auto", and U4 ids starting 3840 or 2560, such as
                // "2560x1440p60", set requires_4k_owner.
                if (family == AdapterFamily.N5N6)
                {
                    foreach (JsonValue option in data.ArrayValue)
                    {
                        string id = option.Get("id").AsString(""), label = option.Get("name").AsString(option.Get("value").AsString(""));
                        if (id.Length > 0 && label.Length > 0) choices.Add(JsonValue.Object().Set("id", JsonValue.From(id)).Set("name", JsonValue.From(label)).Set("origin", JsonValue.From("device")));
                    }
                }
                else
                    foreach (string id in (family == AdapterFamily.U4 ? new string[] { "auto", "3840x2160p60", "3840x2160p50", "2560x1440p60", "1920x1080p60", "1920x1080p50", "1280x720p60", "1280x720p50" } :
                        new string[] { "auto", "1280x720", "1920x1080", "3840x2160", "4096x2160" }))
                        choices.Add(JsonValue.Object().Set("id", JsonValue.From(id)).Set("name", JsonValue.From(id == "auto" ? "Auto" : id))
                            .Set("origin", JsonValue.From("product"))
                            .Set("requires_4k_owner", JsonValue.From(family == AdapterFamily.U4 && (id.StartsWith("3840", StringComparison.Ordinal) || id.StartsWith("2560", StringComparison.Ordinal)))));
                state.Qsys.Set("resolutionChoices", choices);
            }
            // The identity object is created the first time any of these three operations arrives,
            // and later calls update it in place.
            if (op == DeviceOperation.GetDeviceInfo || op == DeviceOperation.GetIdentityLinks || op == DeviceOperation.GetIdentitySerial)
            {
                JsonValue identity = state.Qsys.Get("identity");
                if (identity.Kind != JsonKind.Object) { identity = JsonValue.Object(); state.Qsys.Set("identity", identity); }
                if (op == DeviceOperation.GetIdentityLinks)
                {
                    // The MAC comes from the eth0 object or the first array element (see
                    // IdentityLink). An empty MAC sets mac_available false, and mac_error is
                    // always cleared.
                    state.Device.MacAddress = IdentityLink(data).Get("mac").AsString(string.Empty);
                    identity.Set("mac", JsonValue.From(state.Device.MacAddress)).Set("mac_available", JsonValue.From(!string.IsNullOrEmpty(state.Device.MacAddress))).Set("mac_error", JsonValue.From(string.Empty));
                }
                else if (op == DeviceOperation.GetIdentitySerial)
                {
                    state.Device.SerialNumber = data.Get("serial").AsString(string.Empty);
                    identity.Set("serial", JsonValue.From(state.Device.SerialNumber)).Set("serial_available", JsonValue.From(!string.IsNullOrEmpty(state.Device.SerialNumber))).Set("serial_error", JsonValue.From(string.Empty));
                }
                else
                {
                    // GetDeviceInfo does not parse model or firmware from data here. It copies
                    // whatever state.Device currently holds into the identity entry.
                    identity.Set("model", JsonValue.From(state.Device.Model)).Set("firmware", JsonValue.From(state.Device.Firmware))
                        .Set("hardware", JsonValue.From(state.Device.HardwareVersion)).Set("ndi_sdk_version", JsonValue.From(state.Device.NdiSdkVersion));
                    string serial = ReportedSerial(data);
                    // When the payload reports a usable serial, the entry is marked available and
                    // takes its value from state.Device.SerialNumber.
                    if (!string.IsNullOrEmpty(serial)) identity.Set("serial", JsonValue.From(state.Device.SerialNumber)).Set("serial_available", JsonValue.From(true)).Set("serial_error", JsonValue.From(string.Empty));
                }
            }
            EncoderState enc = state.Encoder;
            // N50N60 reads encode_mode as text and tests for the substrings "hb" and "hx", so a
            // mode containing both sets both flags. Other families read a "select" code: "0" means
            // HB only, "1" means HX only and "2" means both. When the key is absent, data itself
            // is read as a string.
            if (op == DeviceOperation.GetEncodingMode || (op == DeviceOperation.GetEncoderStatus && family == AdapterFamily.N50N60))
            {
                string mode = data.Get(family == AdapterFamily.N50N60 ? "encode_mode" : "select").AsString(data.AsString(""));
                enc.EncodingMode = mode;
                enc.NdiHighBandwidthActive = family == AdapterFamily.N50N60 ? mode.IndexOf("hb", StringComparison.Ordinal) >= 0 : mode == "0" || mode == "2";
                enc.NdiHxActive = family == AdapterFamily.N50N60 ? mode.IndexOf("hx", StringComparison.Ordinal) >= 0 : mode == "1" || mode == "2";
            }
            if (op == DeviceOperation.GetEncoderCapture || (family == AdapterFamily.N5N6 && (op == DeviceOperation.GetEncoderStatus || op == DeviceOperation.GetNdiHbStatus || op == DeviceOperation.GetNdiHxStatus)))
            {
                // video_signal takes precedence over signal. InputSignalKnown is false only when
                // both are absent. Bool accepts true, 1, locked or on, ignoring case.
                JsonValue signalValue = data.Get("video_signal").Kind == JsonKind.Null ? data.Get("signal") : data.Get("video_signal");
                enc.InputSignalKnown = signalValue.Kind != JsonKind.Null;
                enc.InputSignal = Bool(signalValue);
                enc.InputSource = First(data, "source", "video_source");
                // Without a signal, resolution, frame rate and colour fields are cleared to empty.
                // With a signal, width and height override the reported text, so a width of 1920
                // and height of 1080 give "1920x1080".
                enc.SourceResolution = enc.InputSignal ? First(data, "src_resolution", "resolution") : string.Empty;
                if (enc.InputSignal && data.Get("width").Kind != JsonKind.Null && data.Get("height").Kind != JsonKind.Null)
                    enc.SourceResolution = data.Get("width").AsString("") + "x" + data.Get("height").AsString("");
                enc.FrameRate = enc.InputSignal ? First(data, "real_fr", "src_frame_rate", "frame_rate", "framerate") : string.Empty;
                enc.InputColorFormat = enc.InputSignal ? First(data, "color_format", "color_sampling") : string.Empty;
                enc.InputColorDepth = enc.InputSignal ? First(data, "color_depth") : string.Empty;
                enc.InputColorSpace = enc.InputSignal ? First(data, "color_space") : string.Empty;
                enc.InputScan = enc.InputSignal ? (Bool(data.Get("interlaced")) ? "Interlaced" : "Progressive") : string.Empty;
                // HDR is read regardless of signal. It is empty when hdr_status is absent,
                // otherwise "HDR" or "SDR".
                enc.InputHdr = data.Get("hdr_status").Kind == JsonKind.Null ? string.Empty : (Bool(data.Get("hdr_status")) ? "HDR" : "SDR");
                // The section is "capture", or hxStatus/hbStatus for the N5N6 status operations.
                // It is annotated only when the stored copy is an object.
                JsonValue qsysRoot = state.Qsys.Get(section);
                if (qsysRoot.Kind == JsonKind.Object)
                {
                    qsysRoot.Set("input_signal_known", JsonValue.From(enc.InputSignalKnown)).Set("input_signal", JsonValue.From(enc.InputSignal));
                    qsysRoot.Set("input_resolution", JsonValue.From(enc.SourceResolution)).Set("input_frame_rate", JsonValue.From(enc.FrameRate));
                }
            }
            if (op == DeviceOperation.GetNdiHbStatus || op == DeviceOperation.GetNdiHxStatus || (family == AdapterFamily.N5N6 && op == DeviceOperation.GetEncoderCapture))
            {
                JsonValue statusRoot = state.Qsys.Get(section);
                // bitrate takes precedence over real_bitrate and is scaled by 1000, so 8000
                // becomes 8000000 in bitrate_bps. Non-numeric values write nothing. For N5N6,
                // GetEncoderCapture runs both this block and the signal block above.
                JsonValue bitrateValue = data.Get("bitrate").Kind == JsonKind.Null ? data.Get("real_bitrate") : data.Get("bitrate");
                double bitrate;
                if (statusRoot.Kind == JsonKind.Object && TryNumber(bitrateValue, out bitrate)) statusRoot.Set("bitrate_bps", JsonValue.From(bitrate * 1000d));
            }
            if (op == DeviceOperation.GetInputAudio)
            {
                // First returns the first key that is present, even when its value is empty. The
                // sample rate prefers samplerate, then audio_sampling, then 0. InputAudioGain
                // keeps its old value when volume is not numeric.
                enc.InputAudioSource = First(data, "source", "signal");
                enc.InputAudioSampling = data.Get("samplerate").AsInt(data.Get("audio_sampling").AsInt(0));
                enc.InputAudioChannels = data.Get("channels").AsInt(0);
                double gain;
                if (TryNumber(data.Get("volume"), out gain)) enc.InputAudioGain = gain;
            }
            if (op == DeviceOperation.GetDeviceRuntime)
            {
                // CPU is the first number found among cpu.precent, cpu.percent, cpu.usage,
                // cpu_payload, cpu_usage and cpu. NaN means none was found, and the stored value
                // is then left unchanged.
                double cpu = Number(data.Path("cpu", "precent"), Number(data.Path("cpu", "percent"), Number(data.Path("cpu", "usage"),
                    Number(data.Get("cpu_payload"), Number(data.Get("cpu_usage"), Number(data.Get("cpu"), double.NaN))))));
                JsonValue memoryValue = data.Get("mem").Kind == JsonKind.Null ? data.Get("memory") : data.Get("mem");
                double memory = Number(memoryValue.Get("precent"), Number(memoryValue.Get("percent"), Number(memoryValue.Get("usage"),
                    Number(data.Get("memory_usage"), Number(data.Get("memory_percent"), Number(data.Get("mem_percent"), double.NaN))))));
                double memoryTotal = Number(data.Get("mem_total"), 0d), memoryUsed = Number(data.Get("mem_used"), double.NaN);
                // An absolute pair overrides any percentage: mem_used 512 of mem_total 2048 gives
                // 25. Requiring a total above zero avoids dividing by zero.
                if (memoryTotal > 0d && !double.IsNaN(memoryUsed)) memory = (memoryUsed / memoryTotal) * 100d;
                double temperature = Number(data.Path("temperature", "value"), Number(data.Get("temperature"), Number(data.Get("cpu_temperature"),
                    Number(data.Get("cpu_temp"), double.NaN))));
                // deviceRuntime was stored at the top of Apply, so this is the redacted copy being
                // annotated.
                JsonValue runtime = state.Qsys.Get(section);
                if (!double.IsNaN(cpu)) { state.System.CpuPercent = cpu; runtime.Set("cpu_percent", JsonValue.From(cpu)); }
                if (!double.IsNaN(memory)) { state.System.MemoryPercent = memory; runtime.Set("memory_percent", JsonValue.From(memory)); }
                if (!double.IsNaN(temperature)) { state.System.TemperatureCelsius = temperature; runtime.Set("temperature_c", JsonValue.From(temperature)); }
                // Always written, so a missing temperature reads as false even when an older
                // temperature_c remains.
                runtime.Set("temperature_reported", JsonValue.From(!double.IsNaN(temperature)));
                // Each fallback ends in the current uptime, so a response without any uptime key
                // keeps the previous reading.
                state.Device.UptimeSeconds = Number(data.Path("uptime", "uptime"), Number(data.Path("persisTime", "uptime"),
                    Number(data.Get("uptime"), Number(data.Get("persis"), state.Device.UptimeSeconds))));
            }
        }

        /// <summary>
        /// For an array, returns the window whose id is "1", or Null when there is none. Any
        /// non-array value is returned unchanged.
        /// </summary>
        public static JsonValue Window(JsonValue data)
        {
            if (data.Kind == JsonKind.Array)
            {
                foreach (JsonValue window in data.ArrayValue) if (window.Get("id").AsString("") == "1") return window;
                return JsonValue.Null();
            }
            return data;
        }

        /// <summary>
        /// Prefers an "eth0" object, then the first element of a non-empty array, otherwise the
        /// value itself.
        /// </summary>
        public static JsonValue IdentityLink(JsonValue data)
        {
            if (data.Get("eth0").Kind == JsonKind.Object) return data.Get("eth0");
            return data.Kind == JsonKind.Array && data.ArrayValue.Count > 0 ? data.ArrayValue[0] : data;
        }

        /// <summary>
        /// Checks the nested "version" object before the root, and tries the keys in the listed
        /// order within each. Placeholder texts such as "Unknown" are skipped. Returns empty when
        /// nothing usable is found.
        /// </summary>
        public static string ReportedSerial(JsonValue data)
        {
            JsonValue version = data.Get("version");
            foreach (JsonValue candidate in new JsonValue[] { version, data })
                foreach (string key in new string[] { "serialNumber", "serial_number", "sn" })
                {
                    string value = candidate.Get(key).AsString(null);
                    if (!string.IsNullOrEmpty(value) && value != "Not Reported" && value != "Unknown" && value != "Not Supported") return value;
                }
            return string.Empty;
        }

        /// <summary>
        /// Picks window 1 (see Window), then its position entry with pos_id 0. A single position
        /// without any pos_id also qualifies. Other position lists give Null, and a window with no
        /// position array is returned itself.
        /// </summary>
        public static JsonValue DecoderSource(JsonValue data)
        {
            JsonValue window = Window(data), positions = window.Get("position");
            if (positions.Kind != JsonKind.Array) return window;
            foreach (JsonValue candidate in positions.ArrayValue) if (candidate.Get("pos_id").AsInt(-1) == 0) return candidate;
            return positions.ArrayValue.Count == 1 && positions.ArrayValue[0].Get("pos_id").Kind == JsonKind.Null ? positions.ArrayValue[0] : JsonValue.Null();
        }

        /// <summary>
        /// Matches against the lower-cased string form; every other value, including a missing one,
        /// is false.
        /// </summary>
        private static bool Bool(JsonValue v) { string s = v.AsString("").ToLowerInvariant(); return s == "true" || s == "1" || s == "locked" || s == "on"; }
        private static string First(JsonValue v, params string[] keys) { foreach (string key in keys) if (v.Get(key).Kind != JsonKind.Null) return v.Get(key).AsString(""); return string.Empty; }
        /// <summary>
        /// Invariant culture makes "1.5" parse the same on any locale. Float style permits no
        /// thousands separators, so "1,500" fails.
        /// </summary>
        private static bool TryNumber(JsonValue v, out double n) { return double.TryParse(v.AsString(""), NumberStyles.Float, CultureInfo.InvariantCulture, out n); }
        private static double Number(JsonValue v, double fallback) { double n; return TryNumber(v, out n) ? n : fallback; }
    }

    public static class RealtimeCodecProjection
    {
        public const string N60CodecPath = "/api_event/codec/websocket/ws";
        public const string Heartbeat = "{\"heartbeat\":true}";
        public const int FreshnessSeconds = 45;
        public const int MaximumMessageCharacters = 262144;

        /// <summary>
        /// Rejects empty input, messages over MaximumMessageCharacters, unparseable text and
        /// non-object roots. Only scalar fields of the hb/hx/net video blocks and the pcm/aac/opus
        /// audio blocks are kept. It fails when none of those blocks is present, so the Heartbeat
        /// text {"heartbeat":true} returns false. On success the source summaries and receivedAt
        /// are added.
        /// </summary>
        public static bool TryNormalize(string message, long receivedAt, out JsonValue normalized)
        {
            normalized = JsonValue.Null();
            if (string.IsNullOrEmpty(message) || message.Length > MaximumMessageCharacters) return false;
            JsonValue root;
            try { root = JsonValue.Parse(message); } catch { return false; }
            if (root.Kind != JsonKind.Object) return false;
            JsonValue video = JsonValue.Object(), audio = JsonValue.Object();
            foreach (string path in new string[] { "hb", "hx", "net" })
            {
                JsonValue item = root.Get("video_encode").Get(path);
                if (item.Kind != JsonKind.Object) continue;
                JsonValue normalizedVideo = CopyScalars(item, "resolution", "encode_type", "color_format", "color_depth", "bitrate", "connection_num", "frame_rate");
                // Video bitrate is scaled by 1000 into bitrate_bps, while audio below uses a
                // factor of 1. The raw bitrate field is also kept as copied.
                CopyNumber(normalizedVideo, item, "bitrate", "bitrate_bps", 1000d);
                video.Set(path, normalizedVideo);
            }
            foreach (string path in new string[] { "pcm", "aac", "opus" })
            {
                JsonValue item = root.Get("audio_encode").Get(path);
                if (item.Kind != JsonKind.Object) continue;
                JsonValue normalizedAudio = CopyScalars(item, "samplerate", "channels", "bitrate", "gain", "mute");
                CopyNumber(normalizedAudio, item, "bitrate", "bitrate_bps", 1d);
                audio.Set(path, normalizedAudio);
            }
            if (video.ObjectValue.Count == 0 && audio.ObjectValue.Count == 0) return false;
            normalized = JsonValue.Object().Set("video_encode", video).Set("audio_encode", audio)
                .Set("video_source", CopyScalars(root.Get("video_source"), "source", "resolution", "color_format", "color_depth", "color_space", "frame_rate", "signal"))
                .Set("audio_source", CopyScalars(root.Get("audio_source"), "source", "samplerate", "channels", "signal"))
                .Set("received_at_unix", JsonValue.From(receivedAt));
            return true;
        }
        private static JsonValue CopyScalars(JsonValue source, params string[] fields)
        {
            JsonValue copy = JsonValue.Object();
            foreach (string field in fields)
            {
                JsonValue value = source.Get(field);
                // Only string, number and boolean values are copied; objects, arrays and nulls are
                // dropped.
                if (value.Kind == JsonKind.String || value.Kind == JsonKind.Number || value.Kind == JsonKind.Boolean) copy.Set(field, value);
            }
            return copy;
        }
        private static void CopyNumber(JsonValue target, JsonValue source, string from, string to, double factor)
        {
            double value;
            // Negative, NaN or non-numeric values, and products that overflow to infinity, leave
            // the target unchanged.
            if (double.TryParse(source.Get(from).AsString(string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0d && !double.IsNaN(value) && !double.IsInfinity(value * factor)) target.Set(to, JsonValue.From(value * factor));
        }
    }

    /// <summary>
    /// Shares one DeviceSession per session key across bridges and counts attachments. The session
    /// is disposed only when the last holder detaches. All access goes through the Sync lock.
    /// </summary>
    public static class SessionRegistry
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Entry> Sessions = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static TransportFactory _transportFactory;
        private static IClock _clock;
        private sealed class Entry { public DeviceSession Session; public int References; }

        public static void Initialize(TransportFactory transportFactory, IClock clock)
        {
            if (transportFactory == null) throw new ArgumentNullException("transportFactory");
            // Only the factory is checked; a null clock is passed on to new sessions as is.
            lock (Sync) { _transportFactory = transportFactory; _clock = clock; }
        }

        public static DeviceSession Attach(string sessionKey)
        {
            if (string.IsNullOrEmpty(sessionKey)) throw new ArgumentException("Session key is required.");
            lock (Sync)
            {
                if (_transportFactory == null) throw new InvalidOperationException("SessionRegistry is not initialized.");
                Entry entry;
                if (!Sessions.TryGetValue(sessionKey, out entry))
                {
                    // The first Attach for a key creates a session with a fresh transport from the
                    // factory. Later Attach calls for the same key return that same session.
                    entry = new Entry { Session = new DeviceSession(_transportFactory(), _clock), References = 0 };
                    Sessions.Add(sessionKey, entry);
                }
                entry.References++;
                return entry.Session;
            }
        }

        public static void Detach(string sessionKey)
        {
            if (string.IsNullOrEmpty(sessionKey)) return;
            lock (Sync)
            {
                Entry entry;
                if (!Sessions.TryGetValue(sessionKey, out entry)) return;
                entry.References--;
                // Unknown keys are ignored, so an extra Detach after removal does nothing. At zero
                // references the session is removed before it is disposed, so a concurrent Attach
                // creates a new one.
                if (entry.References <= 0) { Sessions.Remove(sessionKey); entry.Session.Dispose(); }
            }
        }

        public static int ActiveSessionCount { get { lock (Sync) return Sessions.Count; } }
    }

    /// <summary>
    /// Holds at most one registry reference and releases it on Dispose. Configure and the command
    /// methods throw without a session, while Connect, Disconnect, Refresh and SetPollingInterval
    /// silently do nothing.
    /// </summary>
    public sealed class TorsarenBridge : IDisposable
    {
        private string _sessionKey;
        private DeviceSession _session;

        public DeviceSession Session { get { return _session; } }

        public void Attach(string sessionKey)
        {
            // Re-attaching the current key does nothing. Otherwise the old reference is released
            // first. That means an empty key leaves the bridge detached, and then
            // SessionRegistry.Attach throws.
            if (string.Equals(_sessionKey, sessionKey, StringComparison.Ordinal)) return;
            Detach();
            _session = SessionRegistry.Attach(sessionKey);
            _sessionKey = sessionKey;
        }

        public void Configure(string endpoint, string username, string password, string language, ushort useHttps, ushort allowSelfSigned, string adapterOverride)
        {
            if (_session == null) throw new InvalidOperationException("Attach a session key first.");
            AdapterFamily adapter = ParseAdapterFamily(adapterOverride);
            // Nonzero ushort flags mean true. Any result other than None is thrown as
            // InvalidOperationException carrying the error name.
            CanonicalError error = _session.Configure(new SessionConfiguration
            {
                Endpoint = endpoint, Username = username, Password = password, Language = language,
                UseHttps = useHttps != 0, AllowSelfSignedCertificate = allowSelfSigned != 0, AdapterOverride = adapter
            });
            if (error != CanonicalError.None) throw new InvalidOperationException(error.ToString());
        }

        public void Connect() { if (_session != null) _session.Connect(); }
        public void Disconnect() { if (_session != null) _session.Disconnect(); }
        public void Refresh() { if (_session != null) _session.RefreshCore(); }
        public void SetPollingInterval(ushort seconds) { if (_session != null) _session.SetPollingInterval(seconds); }
        public void RecallPreset(ushort id) { Execute(DeviceOperation.RecallPreset, JsonValue.Object().Set("id", JsonValue.From(id)), "preset:recall"); }
        public void SetMode(string mode) { Execute(DeviceOperation.SetWorkMode, JsonValue.Object().Set("mode", JsonValue.From(mode)), "mode:set"); }
        /// <summary>
        /// The ushort is the DeviceOperation number, for example 19 for RecallPreset, which gives
        /// the key "command:RecallPreset". Empty JSON means an empty argument object.
        /// </summary>
        public void ExecuteJson(ushort operation, string argumentsJson)
        {
            DeviceOperation op = (DeviceOperation)operation;
            JsonValue args = string.IsNullOrEmpty(argumentsJson) ? JsonValue.Object() : JsonValue.Parse(argumentsJson);
            Execute(op, args, "command:" + op);
        }

        private void Execute(DeviceOperation operation, JsonValue args, string key)
        {
            if (_session == null) throw new InvalidOperationException("Attach a session key first.");
            _session.Execute(operation, args, QueuePriority.High, key, null);
        }
        private void Detach()
        {
            if (_session != null) SessionRegistry.Detach(_sessionKey);
            _session = null;
            _sessionKey = null;
        }
        public void Dispose() { Detach(); }
        private static AdapterFamily ParseAdapterFamily(string value)
        {
            // Strips "/" and "-" and upper-cases the text, so "N50/N60" maps to N50N60 and
            // "cube-x1" to CubeX1. Null or unmatched text gives Auto.
            string normalized = (value ?? "Auto").Replace("/", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
            if (normalized == "N50N60") return AdapterFamily.N50N60;
            if (normalized == "N5N6") return AdapterFamily.N5N6;
            if (normalized == "U4") return AdapterFamily.U4;
            if (normalized == "D350") return AdapterFamily.D350;
            if (normalized == "CUBEX1") return AdapterFamily.CubeX1;
            if (normalized == "CUBER1") return AdapterFamily.CubeR1;
            return AdapterFamily.Auto;
        }
    }

    public enum AdapterFamily
    {
        Auto = 0,
        N50N60 = 1,
        N5N6 = 2,
        U4 = 3,
        D350 = 4,
        CubeR1 = 5,
        CubeX1 = 6
    }

    /// <summary>
    /// Codes are grouped by hundreds: 10xx connectivity, 11xx authentication, 12xx parameters, 13xx
    /// commands, then support, device state, session, API and unknown.
    /// </summary>
    public enum CanonicalError
    {
        None = 0,
        Offline = 1001,
        NetworkTimeout = 1002,
        TlsError = 1003,
        AuthFailed = 1101,
        TokenExpired = 1102,
        InvalidParameter = 1201,
        CommandRejected = 1301,
        CommandTimeout = 1302,
        VerificationFailed = 1303,
        Unsupported = 1401,
        DeviceBusy = 1501,
        DeviceRebooting = 1502,
        SessionConflict = 1601,
        ApiError = 1701,
        ParseError = 1702,
        UnknownError = 1999
    }

    public enum ConnectionPhase
    {
        Offline = 0,
        Connecting = 1,
        Authenticating = 2,
        Online = 3,
        Reconnecting = 4,
        AuthFailed = 5
    }

    /// <summary>
    /// ExecuteJson receives these numbers as ushort, so the values must stay fixed. 97 to 99 are
    /// unassigned.
    /// </summary>
    public enum DeviceOperation
    {
        Authenticate = 0,
        GetDeviceInfo = 1,
        GetHostname = 2,
        GetWorkMode = 3,
        GetModeReady = 4,
        SetWorkMode = 5,
        GetEncoderStatus = 6,
        ConfigureEncoder = 7,
        GetDecoderStatus = 8,
        GetSources = 9,
        SelectSource = 10,
        AddSource = 11,
        UpdateSource = 12,
        DeleteSource = 13,
        DiscoverSources = 14,
        GetDiscoveryServer = 15,
        SetDiscoveryServer = 16,
        GetPresets = 17,
        SavePreset = 18,
        RecallPreset = 19,
        DeletePreset = 20,
        GetOutputs = 21,
        SetOutput = 22,
        GetFourKOwner = 23,
        SetFourKOwner = 24,
        GetStreams = 25,
        AddStream = 26,
        UpdateStream = 27,
        DeleteStream = 28,
        EnableStream = 29,
        GetPtz = 30,
        PtzControl = 31,
        GetNetwork = 32,
        SetNetwork = 33,
        GetRoutes = 34,
        AddRoute = 35,
        UpdateRoute = 36,
        DeleteRoute = 37,
        GetTally = 38,
        SetTally = 39,
        GetRecordState = 40,
        SetRecordConfig = 41,
        StartRecord = 42,
        StopRecord = 43,
        GetSystemState = 44,
        GetMaintenance = 45,
        SetMaintenance = 46,
        Reboot = 47,
        FactoryReset = 48,
        GetFirmware = 49,
        GetEncodingMode = 50,
        SetEncodingMode = 51,
        GetEncoderCapture = 52,
        GetNdiHbConfig = 53,
        SetNdiHbConfig = 54,
        GetNdiHxConfig = 55,
        SetNdiHxConfig = 56,
        GetNdiHbEncoder = 57,
        SetNdiHbEncoder = 58,
        GetNdiHxEncoder = 59,
        SetNdiHxEncoder = 60,
        GetNdiHbStatus = 61,
        GetNdiHxStatus = 62,
        GetNetEncoder = 63,
        SetNetEncoder = 64,
        GetInputAudio = 65,
        SetInputAudio = 66,
        GetAudioEncoders = 67,
        SetAudioEncoder = 68,
        SetVideoInput = 69,
        SetHostname = 70,
        GetOutputResolutions = 71,
        SetOutputResolution = 72,
        GetOutputAudio = 73,
        SetOutputAudio = 74,
        SetOutputGain = 75,
        GetEncodingModes = 76,
        GetVideoInputs = 77,
        GetAudioInputs = 78,
        GetDeviceRuntime = 79,
        GetOutputSummary = 80,
        GetIdentityLinks = 81,
        GetIdentitySerial = 82,
        GetLayouts = 83,
        SelectLayout = 84,
        GetCanvas = 85,
        SelectPreview = 86,
        AddPreview = 87,
        RemovePreview = 88,
        ClearWindow = 89,
        GetRecordChannels = 90,
        StartChannelRecord = 91,
        StopChannelRecord = 92,
        RenameRecordChannel = 93,
        GetRecordStorage = 94,
        GetRecordSettings = 95,
        GetRecordMode = 96,
        GetMatrixPanels = 100,
        GetMatrixPanel = 101,
        MatrixRoute = 102,
        MatrixLock = 103,
        MatrixPresetAdd = 104,
        MatrixPresetSave = 105,
        MatrixPresetRecall = 106,
        MatrixPresetSaveAs = 107,
        MatrixPresetDelete = 108,
        GetPreparePull = 109,
        SetPreparePull = 110,
        GetRedundancy = 111
    }

    public interface IAuthenticationPolicyAdapter
    {
        ApiRequest BuildAuthenticationPolicy();
        AdapterResult ParseAuthenticationPolicy(TransportResponse response, AuthContext auth);
    }

    public interface IClock
    {
        long UnixSeconds { get; }
        void Schedule(int milliseconds, Action callback);
    }

    public interface IDeviceAdapter
    {
        AdapterFamily Family { get; }
        CapabilitySet CreateCapabilities(string model);
        ApiRequest Build(DeviceOperation operation, JsonValue arguments, AuthContext auth);
        AdapterResult Parse(DeviceOperation operation, TransportResponse response, AuthContext auth);
        void Apply(DeviceOperation operation, AdapterResult result, CanonicalState state);
    }

    public interface IRealtimeTransport
    {
        void StartRealtime(RealtimeMessageHandler message, RealtimeStatusHandler status);
        void StopRealtime();
    }

    public interface ITransport : IDisposable
    {
        void Configure(string endpoint, bool useHttps, bool allowSelfSigned);
        void Send(ApiRequest request, TransportCallback callback);
        void Abort();
    }

    public enum JsonKind
    {
        Null = 0,
        Boolean = 1,
        Number = 2,
        String = 3,
        Array = 4,
        Object = 5
    }

    public delegate void OperationCompletedHandler(DeviceOperation operation, AdapterResult result);

    public enum QueuePriority
    {
        High = 0,
        Normal = 1,
        Low = 2
    }

    public delegate void RealtimeMessageHandler(string message);
    public delegate void RealtimeStatusHandler(bool connected, string status);
    public delegate void StateChangedHandler(CanonicalState state);
    public delegate void TransportCallback(TransportResponse response);
    /// <summary>
    /// SessionRegistry calls this once for each new session key.
    /// </summary>
    public delegate ITransport TransportFactory();

    public enum WorkMode
    {
        Unknown = 0,
        Encode = 1,
        Decode = 2,
        DecoderOnly = 3
    }
}
