/*
 * Plain data holders that together describe one device. CanonicalState owns one instance of each
 * sub-state plus the preset and output lists, and creates them all in its constructor, so adapters
 * can write into them without null checks. CapabilitySet keeps capability flags under
 * case-insensitive names, along with a preset ID range. AuthContext carries the session token.
 * AdapterResult carries the outcome of one parsed device response. Most members are settable
 * auto-properties with no validation of their own.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.Crestron.Core
{
    public sealed class CapabilitySet
    {
        /// <summary>
        /// Keys compare case-insensitively, so "ndihb" and "NDIHB" read and write the same entry.
        /// </summary>
        private readonly Dictionary<string, bool> _values = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Nothing here checks that PresetMinimum is at most PresetMaximum; the U4 adapter sets
        /// them to 1 and 100.
        /// </summary>
        public int PresetMinimum { get; set; }
        public int PresetMaximum { get; set; }
        /// <summary>
        /// Overwrites any earlier value for the same name, so the last call wins.
        /// </summary>
        public void Set(string capability, bool supported) { _values[capability] = supported; }
        /// <summary>
        /// An unknown name reports false, so a flag that was never set and one explicitly set to
        /// false look the same to callers.
        /// </summary>
        public bool Supports(string capability) { bool value; return _values.TryGetValue(capability, out value) && value; }
        /// <summary>
        /// Returns a new dictionary that keeps the case-insensitive comparer, so callers can read
        /// or change it without touching this set.
        /// </summary>
        public IDictionary<string, bool> Snapshot() { return new Dictionary<string, bool>(_values, StringComparer.OrdinalIgnoreCase); }
    }

    public sealed class DeviceInfo
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Hostname { get; set; }
        public string Firmware { get; set; }
        public string HardwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        public string NdiSdkVersion { get; set; }
        public double UptimeSeconds { get; set; }
    }

    public sealed class PresetInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SourceId { get; set; }
        public string Status { get; set; }
        public bool Current { get; set; }
        public bool CurrentReported { get; set; }
    }

    public sealed class OutputInfo
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public bool Connected { get; set; }
        public bool Enabled { get; set; }
        public string ConfiguredResolution { get; set; }
        public string ActualResolution { get; set; }
        public string Codec { get; set; }
        public string ColorSampling { get; set; }
        public bool AudioEnabled { get; set; }
        public int AudioChannels { get; set; }
        public int AudioSampling { get; set; }
    }

    public sealed class EncoderState
    {
        public bool InputSignal { get; set; }
        public string InputSource { get; set; }
        public string SourceResolution { get; set; }
        public string FrameRate { get; set; }
        public string Codec { get; set; }
        public int Bitrate { get; set; }
        public bool NdiHighBandwidthActive { get; set; }
        public bool NdiHxActive { get; set; }
        public int Connections { get; set; }
        public string Status { get; set; }
        public string EncodingMode { get; set; }
        public bool InputSignalKnown { get; set; }
        public string InputColorFormat { get; set; }
        public string InputColorDepth { get; set; }
        public string InputColorSpace { get; set; }
        public string InputScan { get; set; }
        public string InputHdr { get; set; }
        public string InputAudioSource { get; set; }
        public int InputAudioSampling { get; set; }
        public int InputAudioChannels { get; set; }
        public double InputAudioGain { get; set; }
    }

    public sealed class DecoderState
    {
        public string SourceId { get; set; }
        public string SourceName { get; set; }
        public string SourceUrl { get; set; }
        public bool Online { get; set; }
        public string SourceType { get; set; }
        public string Resolution { get; set; }
        public string FrameRate { get; set; }
        public string Codec { get; set; }
        public int Bitrate { get; set; }
        public int AudioSampling { get; set; }
        public int AudioChannels { get; set; }
        public string Status { get; set; }
        public string Warning { get; set; }
    }

    public sealed class TallyState
    {
        public bool Program { get; set; }
        public bool Preview { get; set; }
    }

    public sealed class RecordState
    {
        public bool Recording { get; set; }
        public bool StorageReady { get; set; }
        public int StorageFreeMegabytes { get; set; }
        public string Status { get; set; }
    }

    public sealed class SystemState
    {
        public double CpuPercent { get; set; }
        public double MemoryPercent { get; set; }
        public double DiskPercent { get; set; }
        public double TemperatureCelsius { get; set; }
        public bool MaintenanceEnabled { get; set; }
    }

    public sealed class CanonicalState
    {
        /// <summary>
        /// Every nested object is allocated here, so a fresh state can be written to at once, for
        /// example state.Encoder.Bitrate. Connection starts Offline and Mode starts Unknown until a
        /// device reports otherwise.
        /// </summary>
        public CanonicalState()
        {
            Device = new DeviceInfo();
            Capabilities = new CapabilitySet();
            Presets = new List<PresetInfo>();
            Outputs = new List<OutputInfo>();
            Encoder = new EncoderState();
            Decoder = new DecoderState();
            Tally = new TallyState();
            Record = new RecordState();
            System = new SystemState();
            // Qsys starts as an empty JSON object, and adapters add keys to it such as "outputs"
            // or "deviceRuntime".
            Qsys = JsonValue.Object();
            Multiview = new MultiviewState();
            Recorder = new RecorderState();
            Matrix = new MatrixState();
            Connection = ConnectionPhase.Offline;
            Mode = WorkMode.Unknown;
        }

        public long Revision { get; set; }
        public ConnectionPhase Connection { get; set; }
        public bool Authenticated { get; set; }
        public AdapterFamily Adapter { get; set; }
        public DeviceInfo Device { get; set; }
        public CapabilitySet Capabilities { get; set; }
        public WorkMode Mode { get; set; }
        public string FourKOutputId { get; set; }
        /// <summary>
        /// The private setters below keep each list and sub-state the same instance for the life of
        /// the state; adapters refill them in place, as the U4 ReplaceOutputs does with Clear and
        /// Add.
        /// </summary>
        public IList<PresetInfo> Presets { get; private set; }
        public IList<OutputInfo> Outputs { get; private set; }
        public EncoderState Encoder { get; private set; }
        public DecoderState Decoder { get; private set; }
        public TallyState Tally { get; private set; }
        public RecordState Record { get; private set; }
        public SystemState System { get; private set; }
        /// <summary>
        /// Unlike the sub-states around it, Qsys has a public setter, so the whole JSON object can
        /// be swapped out.
        /// </summary>
        public JsonValue Qsys { get; set; }
        public MultiviewState Multiview { get; private set; }
        public RecorderState Recorder { get; private set; }
        public MatrixState Matrix { get; private set; }
        public CanonicalError Error { get; set; }
        public string ErrorMessage { get; set; }
    }

    public sealed class AuthContext
    {
        public string Token { get; set; }
        public long ExpiresAtUnixSeconds { get; set; }
        public bool AuthenticationDisabled { get; set; }
        /// <summary>
        /// True when authentication is disabled or any non-empty token is held.
        /// ExpiresAtUnixSeconds is not consulted here.
        /// </summary>
        public bool IsAuthenticated { get { return AuthenticationDisabled || !String.IsNullOrEmpty(Token); } }
        /// <summary>
        /// Resets all three fields, AuthenticationDisabled included, so a cleared context reports
        /// not authenticated.
        /// </summary>
        public void Clear() { Token = null; ExpiresAtUnixSeconds = 0; AuthenticationDisabled = false; }
    }

    public sealed class AdapterResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// On failure, Error and Message say why; DeviceCode holds the device's own business code
        /// as text when the adapter sets it.
        /// </summary>
        public CanonicalError Error { get; set; }
        public string Message { get; set; }
        public string DeviceCode { get; set; }
        /// <summary>
        /// Data is the payload that Apply projects into CanonicalState.
        /// </summary>
        public JsonValue Data { get; set; }
        public bool RequiresReconnect { get; set; }
        public DeviceOperation? VerificationOperation { get; set; }
    }

    /// <summary>
    /// Mode starts at -1 rather than 0, and the JSON containers start as an empty array or object
    /// rather than null, so readers can index them before the first status arrives.
    /// </summary>
    public sealed class RecorderState { public bool StatusValid; public bool ChannelsValid; public bool StorageValid; public bool Saving; public int LayoutId; public int ChannelCount; public int Mode = -1; public JsonValue Channels = JsonValue.Array(); public JsonValue Sources = JsonValue.Array(); public JsonValue Storage = JsonValue.Object(); public JsonValue Settings = JsonValue.Object(); }
}
