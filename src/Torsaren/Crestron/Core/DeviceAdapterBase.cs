/*
 * Base class for device adapters that turns HTTP responses from a device into a shared
 * CanonicalState. Parse screens a TransportResponse for transport failures, rejected
 * authentication and bad JSON, then hands the parsed body to the subclass's ParseEnvelope. Apply
 * takes that AdapterResult and writes it into the state for the given operation, runs
 * QsysProjection, re-derives which preset is current and increments Revision. Subclasses build
 * requests and read each family's fields, using the static helpers here for GET/POST requests with
 * token headers, loose JSON reads and sanitized error messages.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.Crestron.Core {
    public abstract class DeviceAdapterBase : IDeviceAdapter {
        /// <summary>
        /// Set to the state passed into every Apply call, whether or not that call succeeds.
        /// </summary>
        protected CanonicalState LastState;
        public abstract AdapterFamily Family { get; }
        public abstract CapabilitySet CreateCapabilities(string model);

        public abstract ApiRequest Build(DeviceOperation operation, JsonValue arguments, AuthContext auth);
        protected abstract AdapterResult ParseEnvelope(JsonValue root, int statusCode);
        protected abstract void ParseAuthentication(JsonValue data, AuthContext auth, AdapterResult result);
        protected abstract void ApplyDeviceInfo(JsonValue data, DeviceInfo info);
        protected abstract WorkMode ReadMode(JsonValue data);
        protected abstract void ReplacePresets(JsonValue data, IList<PresetInfo> presets);
        protected abstract void ReplaceOutputs(JsonValue data, IList<OutputInfo> outputs);

        /// <summary>
        /// The checks run in a fixed order: a missing response, then timeout, TLS failure,
        /// transport error text and finally HTTP status. A response that both timed out and carries
        /// ErrorMessage reports NetworkTimeout, not Offline.
        /// </summary>
        public virtual AdapterResult Parse(DeviceOperation operation, TransportResponse response, AuthContext auth) {
            if (response == null) {
                return Failure(CanonicalError.UnknownError, "No transport response.");
            }

            if (response.TimedOut) {
                return Failure(CanonicalError.NetworkTimeout, "Device request timed out.");
            }

            if (response.TlsFailure) {
                return Failure(CanonicalError.TlsError, "TLS validation or negotiation failed.");
            }

            if (!string.IsNullOrEmpty(response.ErrorMessage)) {
                return Failure(CanonicalError.Offline, response.ErrorMessage);
            }

            // auth is dereferenced without a null check, so callers must pass a non-null
            // AuthContext whenever a 401/403 can arrive or the operation is Authenticate.
            if (response.StatusCode == 401 || response.StatusCode == 403) {
                auth.Clear();
                return Failure(CanonicalError.AuthFailed, "Device rejected authentication.");
            }

            JsonValue root;
            try {
                // An empty or null body is parsed as the JSON literal null, so ParseEnvelope
                // receives a Null value instead of a parse exception.
                root = JsonValue.Parse(string.IsNullOrEmpty(response.Body) ? "null" : response.Body);
            } catch (Exception ex) {
                return Failure(CanonicalError.ParseError, "Invalid JSON response: " + ex.Message);
            }

            // Any failure from the subclass envelope is returned unchanged, so ParseAuthentication
            // only ever sees successful envelopes.
            AdapterResult result = ParseEnvelope(root, response.StatusCode);
            if (!result.Success) {
                return result;
            }

            if (operation == DeviceOperation.Authenticate) {
                ParseAuthentication(result.Data, auth, result);
            }

            return result;
        }

        /// <summary>
        /// On failure, only the error fields and Revision change; device data, Adapter and
        /// Capabilities keep their previous values. On success, the error is cleared, one
        /// operation-specific step runs, and then projection, preset reconciliation, capability
        /// rebuild and a single Revision increment follow.
        /// </summary>
        public virtual void Apply(DeviceOperation operation, AdapterResult result, CanonicalState state) {
            LastState = state;
            if (!result.Success) {
                state.Error = result.Error;
                state.ErrorMessage = result.Message;
                state.Revision++;
                return;
            }

            state.Error = CanonicalError.None;
            state.ErrorMessage = string.Empty;
            if (operation == DeviceOperation.Authenticate) {
                state.Authenticated = true;
                state.Connection = ConnectionPhase.Online;
            } else if (operation == DeviceOperation.GetDeviceInfo) {
                ApplyDeviceInfo(result.Data, state.Device);
            } else if (operation == DeviceOperation.GetFirmware) {
                ApplyFirmware(result.Data, state.Device);
            } else if (operation == DeviceOperation.GetHostname) {
                state.Device.Hostname = ReadHostname(result.Data, state.Device.Hostname);
            } else if (operation == DeviceOperation.GetWorkMode || operation == DeviceOperation.GetModeReady) {
                state.Mode = ReadMode(result.Data);
            } else if (operation == DeviceOperation.GetEncoderStatus && Family != AdapterFamily.N50N60) {
                ApplyEncoderState(result.Data, state.Encoder);
            } else if (operation == DeviceOperation.GetDecoderStatus) {
                ApplyDecoderState(result.Data, state.Decoder);
            } else if (operation == DeviceOperation.GetPresets) {
                ReplacePresets(result.Data, state.Presets);
            } else if (operation == DeviceOperation.GetOutputs) {
                ReplaceOutputs(result.Data, state.Outputs);
            } else if (operation == DeviceOperation.GetFourKOwner) {
                state.FourKOutputId = FirstString(result.Data, state.FourKOutputId, "interface", "output_id", "id");
            } else if (operation == DeviceOperation.GetTally) {
                ApplyTallyState(result.Data, state.Tally);
            } else if (operation == DeviceOperation.GetRecordState) {
                ApplyRecordState(result.Data, state.Record);
            } else if (operation == DeviceOperation.GetSystemState) {
                ApplySystemState(result.Data, state.System);
            }

            // The projection runs after every successful operation, including ones with no branch
            // above, and after the family-specific step has updated the state.
            QsysProjection.Apply(Family, operation, result.Data, state);
            // Reconciliation compares presets against state.Decoder, so it must run after either
            // list has been refreshed by the step above.
            if (operation == DeviceOperation.GetPresets || operation == DeviceOperation.GetDecoderStatus) {
                ReconcileCurrentPreset(state, operation, result.Data);
            }

            state.Adapter = Family;
            // Capabilities are rebuilt from the model on every success, so a model learned through
            // GetDeviceInfo takes effect immediately.
            state.Capabilities = CreateCapabilities(state.Device.Model);
            state.Revision++;
        }

        protected virtual void ApplyFirmware(JsonValue data, DeviceInfo info) {
        }

        /// <summary>
        /// Most fields keep their previous value when none of their keys are present.
        /// InputSignalKnown, InputSignal and both NDI flags are recomputed on every call.
        /// </summary>
        protected virtual void ApplyEncoderState(JsonValue data, EncoderState state) {
            state.InputSource = FirstString(data, state.InputSource, "video_source", "input_source", "source");
            state.SourceResolution = FirstString(data, state.SourceResolution, "source_resolution", "resolution");
            state.FrameRate = FirstString(data, state.FrameRate, "frame_rate", "framerate");
            state.Codec = FirstString(data, state.Codec, "codec", "video_format", "type");
            state.Bitrate = data.Get("bitrate").AsInt(state.Bitrate);
            state.Connections = data.Get("connections").AsInt(state.Connections);
            state.Status = FirstString(data, state.Status, "status", "stream_status");
            state.InputSignalKnown = data.Get("input_signal").Kind != JsonKind.Null
                || data.Get("signal").Kind != JsonKind.Null || data.Get("video_signal").Kind != JsonKind.Null;
            // The precedence is input_signal, then video_signal, then signal, and false when none
            // gives a value.
            state.InputSignal = ReadFlexibleBoolean(data.Get("input_signal"), ReadFlexibleBoolean(data.Get("video_signal"), ReadFlexibleBoolean(data.Get("signal"), false)));
            // The mode text is matched by substring, ignoring case. For example, "NDI_HX" sets
            // NdiHxActive and leaves NdiHighBandwidthActive false, while "full" sets only the
            // high-bandwidth flag.
            string encodeMode = FirstString(data, string.Empty, "encode_mode", "type", "codec");
            state.NdiHighBandwidthActive = encodeMode.IndexOf("full", StringComparison.OrdinalIgnoreCase) >= 0 || encodeMode.IndexOf("hb", StringComparison.OrdinalIgnoreCase) >= 0;
            state.NdiHxActive = encodeMode.IndexOf("hx", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Unlike the encoder, every decoder field is reset to empty or 0 when its keys are absent,
        /// so each status response fully replaces the previous decoder state.
        /// </summary>
        protected virtual void ApplyDecoderState(JsonValue data, DecoderState state) {
            JsonValue source = QsysProjection.DecoderSource(data);
            state.SourceId = FirstString(source, string.Empty, "stream_id", "source_id", "id", "serial_number");
            state.SourceName = FirstString(source, string.Empty, "stream_name", "source_name", "name", "channel_name");
            state.SourceUrl = FirstString(source, string.Empty, "stream_url", "url", "address");
            // The precedence is online, then connected. Failing both, a numeric status of 2 counts
            // as online; {"status":2} gives true and {"status":1} gives false.
            state.Online = ReadFlexibleBoolean(source.Get("online"), ReadFlexibleBoolean(source.Get("connected"), source.Get("status").AsInt(0) == 2));
            state.SourceType = FirstString(source, string.Empty, "source_type", "type", "codec");
            state.Resolution = FirstString(source, string.Empty, "resolution", "actual_resolution");
            state.FrameRate = FirstString(source, string.Empty, "frame_rate", "framerate");
            state.Codec = FirstString(source, string.Empty, "codec", "video_format");
            state.Bitrate = source.Get("bitrate").AsInt(0);
            state.AudioSampling = source.Get("audio_sampling").AsInt(0);
            state.AudioChannels = source.Get("audio_channels").AsInt(0);
            state.Status = FirstString(source, string.Empty, "status", "decode_status", "online");
            state.Warning = FirstString(source, string.Empty, "warning", "msg");
        }

        protected virtual void ApplyTallyState(JsonValue data, TallyState state) {
            // Long keys win over the short aliases, and the previous value survives when neither
            // is present.
            state.Program = ReadFlexibleBoolean(data.Get("program"), ReadFlexibleBoolean(data.Get("pgm"), state.Program));
            state.Preview = ReadFlexibleBoolean(data.Get("preview"), ReadFlexibleBoolean(data.Get("pvw"), state.Preview));
        }

        protected virtual void ApplyRecordState(JsonValue data, RecordState state) {
            // Recording is computed first because the default for Status is derived from it: with
            // no status key, a recording device reports "recording".
            state.Recording = ReadFlexibleBoolean(data.Get("recording_status"), ReadFlexibleBoolean(data.Get("recording"), state.Recording));
            state.StorageReady = ReadFlexibleBoolean(data.Get("storage_ready"), state.StorageReady);
            state.StorageFreeMegabytes = data.Get("storage_free_mb").AsInt(state.StorageFreeMegabytes);
            state.Status = FirstString(data, state.Recording ? "recording" : "stopped", "status", "record_status");
        }

        /// <summary>
        /// CPU is read from the top level, while memory, disk and temperature are read from nested
        /// objects. Only JSON numbers are accepted, so a numeric string keeps the old value.
        /// </summary>
        protected virtual void ApplySystemState(JsonValue data, SystemState state) {
            state.CpuPercent = FirstNumber(data, state.CpuPercent, "cpu_percent", "cpuUsage", "usage");
            state.MemoryPercent = FirstNumber(data.Get("memory"), state.MemoryPercent, "percent", "usage", "used_percent");
            state.DiskPercent = FirstNumber(data.Get("disk"), state.DiskPercent, "percent", "usage", "used_percent");
            state.TemperatureCelsius = FirstNumber(data.Get("temperature"), state.TemperatureCelsius, "value", "temperature");
            state.MaintenanceEnabled = ReadFlexibleBoolean(data.Get("enable"), state.MaintenanceEnabled);
        }

        /// <summary>
        /// Decides which single preset is flagged Current. An explicit preset_id wins, taken from
        /// the top level or from the decoder source. Failing that, a preset that the adapter itself
        /// flagged as current is kept, but only if there is exactly one. Failing that, the decoder
        /// source is used if it matches exactly one preset. Otherwise no preset is marked.
        /// </summary>
        private static void ReconcileCurrentPreset(CanonicalState state, DeviceOperation operation, JsonValue data) {
            int currentId = data.Get("preset_id").AsInt(-1);
            if (currentId < 0) {
                currentId = QsysProjection.DecoderSource(data).Get("preset_id").AsInt(-1);
            }

            PresetInfo reportedCurrent = null;
            int reportedCount = 0;
            foreach (PresetInfo item in state.Presets) {
                // For decoder status, a reported-current preset counts only if it also matches the
                // decoder source. For GetPresets, any reported flag counts.
                if (item.CurrentReported && item.Current && (operation == DeviceOperation.GetPresets || PresetSourceMatches(item, state.Decoder))) {
                    reportedCurrent = item;
                    reportedCount++;
                }
            }

            // The reported flags must be captured in the loop above before this loop clears every
            // Current flag.
            int sourceCandidateCount = 0;
            PresetInfo sourceCandidate = null;
            for (int i = 0; i < state.Presets.Count; i++) {
                PresetInfo item = state.Presets[i];
                if (PresetSourceMatches(item, state.Decoder)) {
                    sourceCandidateCount++;
                    sourceCandidate = item;
                }
                item.Current = false;
            }

            // Only the first preset with that Id is marked. If no preset has it, every preset
            // stays not current even when reported or source matches exist.
            if (currentId >= 0) {
                foreach (PresetInfo item in state.Presets) {
                    if (item.Id == currentId) {
                        item.Current = true;
                        break;
                    }
                }
            } else if (reportedCount == 1) {
                // Preserve an adapter-reported current preset when no stream ID is exposed.
                reportedCurrent.Current = true;
            } else if (reportedCount == 0 && sourceCandidateCount == 1) {
                // Only infer a preset when the current source matches exactly one preset.
                // Repeated source URLs are common and must not mark an arbitrary preset active.
                sourceCandidate.Current = true;
            }
        }

        /// <summary>
        /// When the preset has a SourceId and the decoder exposes an id or URL, the SourceId is
        /// compared with both, ignoring case, so "abc" matches a decoder URL of "ABC". Otherwise
        /// the match falls back to comparing preset name with decoder source name.
        /// </summary>
        private static bool PresetSourceMatches(PresetInfo preset, DecoderState decoder) {
            if (!string.IsNullOrEmpty(preset.SourceId) && (!string.IsNullOrEmpty(decoder.SourceId)
                || !string.IsNullOrEmpty(decoder.SourceUrl))) {
                return string.Equals(preset.SourceId, decoder.SourceId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(preset.SourceId, decoder.SourceUrl, StringComparison.OrdinalIgnoreCase);
            }
            return !string.IsNullOrEmpty(preset.Name) && !string.IsNullOrEmpty(decoder.SourceName)
                && string.Equals(preset.Name, decoder.SourceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Booleans are returned as-is, and any non-zero number is true. The strings true, locked,
        /// on, online (any case) and "1" are true. Any other non-empty string, such as "off", is
        /// false. Null or empty text returns the fallback, which lets calls be nested to express
        /// key precedence.
        /// </summary>
        protected static bool ReadFlexibleBoolean(JsonValue value, bool fallback) {
            if (value.Kind == JsonKind.Boolean) {
                return value.BooleanValue;
            }
            if (value.Kind == JsonKind.Number) {
                return value.NumberValue != 0;
            }
            string text = value.AsString(null);
            if (string.IsNullOrEmpty(text)) {
                return fallback;
            }
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "locked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "online", StringComparison.OrdinalIgnoreCase)
                || text == "1";
        }

        /// <summary>
        /// Keys are tried in order, and only values of JSON number kind are accepted.
        /// </summary>
        protected static double FirstNumber(JsonValue value, double fallback, params string[] names) {
            for (int i = 0; i < names.Length; i++) {
                JsonValue candidate = value.Get(names[i]);
                if (candidate.Kind == JsonKind.Number) {
                    return candidate.NumberValue;
                }
            }
            return fallback;
        }

        protected virtual string ReadHostname(JsonValue data, string fallback) {
            return data.Get("hostname").AsString(fallback);
        }

        protected static ApiRequest Get(string path, AuthContext auth, string headerName) {
            ApiRequest request = new ApiRequest();
            request.Method = "GET";
            request.Path = path;
            AddAuth(request, auth, headerName);
            return request;
        }

        /// <summary>
        /// A null body is sent as an empty JSON object "{}".
        /// </summary>
        protected static ApiRequest Post(string path, JsonValue body, AuthContext auth, string headerName) {
            ApiRequest request = new ApiRequest();
            request.Method = "POST";
            request.Path = path;
            request.Body = body == null ? "{}" : body.ToString();
            AddAuth(request, auth, headerName);
            return request;
        }

        /// <summary>
        /// Nothing is added unless there is a token and a header name. A Cookie header gets
        /// "token=" before the value, while any other header carries the raw token.
        /// </summary>
        protected static void AddAuth(ApiRequest request, AuthContext auth, string headerName) {
            if (auth == null || string.IsNullOrEmpty(auth.Token) || string.IsNullOrEmpty(headerName)) {
                return;
            }
            if (string.Equals(headerName, "Cookie", StringComparison.OrdinalIgnoreCase)) {
                request.Headers[headerName] = "token=" + auth.Token;
            } else {
                request.Headers[headerName] = auth.Token;
            }
        }

        protected static JsonValue Arg(JsonValue arguments, string name) {
            return arguments == null ? JsonValue.Null() : arguments.Get(name);
        }

        protected static string RequiredString(JsonValue arguments, string name) {
            string value = Arg(arguments, name).AsString(null);
            if (string.IsNullOrEmpty(value)) {
                throw new ArgumentException("Missing argument: " + name);
            }
            return value;
        }

        protected static int RequiredInt(JsonValue arguments, string name) {
            // int.MinValue is the missing-value sentinel, so an argument equal to int.MinValue is
            // rejected as missing.
            int value = Arg(arguments, name).AsInt(int.MinValue);
            if (value == int.MinValue) {
                throw new ArgumentException("Missing argument: " + name);
            }
            return value;
        }

        protected static AdapterResult Success(JsonValue data) {
            return new AdapterResult { Success = true, Error = CanonicalError.None, Data = data == null ? JsonValue.Null() : data, Message = string.Empty };
        }

        /// <summary>
        /// Data is set to a Null JsonValue, never null, and the message passes through Sanitize.
        /// </summary>
        protected static AdapterResult Failure(CanonicalError error, string message) {
            return new AdapterResult { Success = false, Error = error, Message = Sanitize(message), Data = JsonValue.Null() };
        }

        /// <summary>
        /// For each marker, the message is cut at its first occurrence and "****" is appended,
        /// dropping all text after the marker. For example, "Bad Cookie: token=abc" becomes "Bad
        /// Cookie:****", after which later markers no longer match. The result is then capped at
        /// 512 characters.
        /// </summary>
        protected static string Sanitize(string message) {
            if (string.IsNullOrEmpty(message)) {
                return string.Empty;
            }
            string safe = message;
            string[] secretMarkers = new string[] { "Authorization:", "Cookie:", "token=", "\"token\":", "\"password\":" };
            for (int i = 0; i < secretMarkers.Length; i++) {
                int index = safe.IndexOf(secretMarkers[i], StringComparison.OrdinalIgnoreCase);
                if (index >= 0) {
                    safe = safe.Substring(0, index) + secretMarkers[i] + "****";
                }
            }
            return safe.Length <= 512 ? safe : safe.Substring(0, 512);
        }

        /// <summary>
        /// Keys are tried in order, and empty strings are skipped like missing keys.
        /// </summary>
        protected static string FirstString(JsonValue value, string fallback, params string[] names) {
            for (int i = 0; i < names.Length; i++) {
                string candidate = value.Get(names[i]).AsString(null);
                if (!string.IsNullOrEmpty(candidate)) {
                    return candidate;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Accepts either a bare array or an object whose "position" member is an array. Anything
        /// else yields an empty array, so callers can iterate without further checks.
        /// </summary>
        protected static JsonValue NormalizeArray(JsonValue data) {
            if (data.Kind == JsonKind.Array) {
                return data;
            }
            if (data.Kind == JsonKind.Object) {
                JsonValue position = data.Get("position");
                if (position.Kind == JsonKind.Array) {
                    return position;
                }
            }
            return JsonValue.Array();
        }
    }
}
