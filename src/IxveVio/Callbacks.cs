/*
 * Declares the delegate signatures used to hand results out; each returns void and passes every
 * value as either a ushort or a string, so flags, counts, indexes and percentages travel as ushort
 * while text and JSON travel as string. The declarations hold no state and set no call order; they
 * only fix parameter order and types, which every handler method must match exactly.
 */
namespace IxveVio {
    /// <summary>
    /// The operation value here is the same kind of code that TorsarenDataCallback passes first, so
    /// handlers can match a data payload to its outcome.
    /// </summary>
    public delegate void TorsarenOperationCallback(ushort operation, ushort success, ushort errorCode, string errorMessage);
    public delegate void TorsarenDeviceCallback(string model, string hostname, string firmware, string hardware, string serialNumber, ushort mode, ushort revision);
    public delegate void TorsarenOutputCallback(ushort index, string id, string type, ushort connected, string configuredResolution, string actualResolution);
    public delegate void TorsarenPresetCallback(ushort index, ushort id, string name, ushort current);
    public delegate void TorsarenWindowCallback(ushort slot, ushort positionId, string sourceId, string sourceName, string resolution, ushort status);
    /// <summary>
    /// The JSON arrives as raw text, so any handler has to parse it itself.
    /// </summary>
    public delegate void TorsarenDataCallback(ushort operation, string sanitizedJson);
    public delegate void TorsarenDecoderCallback(string sourceId, string sourceName, string sourceUrl, ushort online, string sourceType, string resolution, string frameRate, string codec, ushort bitrate, ushort audioSampling, ushort audioChannels, string status, string warning);
    public delegate void TorsarenEncoderCallback(ushort inputSignal, string inputSource, string resolution, string frameRate, string codec, ushort bitrate, ushort hbActive, ushort hxActive, ushort connections, string status);
    /// <summary>
    /// Being ushort, these values cannot be negative or fractional and range from 0 to 65535.
    /// </summary>
    public delegate void TorsarenSystemCallback(ushort cpuPercent, ushort memoryPercent, ushort diskPercent, ushort temperatureC, ushort maintenanceEnabled);
    public delegate void TorsarenTallyCallback(ushort program, ushort preview);
    /// <summary>
    /// As a ushort, storageFreeMb tops out at 65535, roughly 64 GB.
    /// </summary>
    public delegate void TorsarenRecordCallback(ushort recording, ushort storageReady, ushort storageFreeMb, string status);
    /// <summary>
    /// Paged lists come as a page header delegate plus a row delegate; both begin with kind, so one
    /// handler pair can serve several list kinds.
    /// </summary>
    public delegate void TorsarenListPageCallback(ushort kind, ushort page, ushort pages, ushort count);
    public delegate void TorsarenListRowCallback(ushort kind, ushort slot, string id, string name, string detail, ushort loaded, ushort status);
    /// <summary>
    /// Same header and row pattern as the generic list pair, but without a kind parameter, so it
    /// serves only one list.
    /// </summary>
    public delegate void TorsarenCubeSourcePageHandler(ushort page, ushort pages, ushort count);
    public delegate void TorsarenCubeSourceRowHandler(ushort slot, ushort loaded, string name, string address, string group);
    public delegate void TorsarenCubeStorageHandler(ushort valid, ushort count, string selectedDisk, string sanitizedJson);
    public delegate void TorsarenCubeRecordHandler(ushort valid, ushort recording, ushort saving, ushort channelsValid, ushort count, ushort mode);
    public delegate void TorsarenCubeX1PanelHandler(ushort valid, ushort panelId, ushort inputs, ushort outputs, ushort presets, string name);
    /// <summary>
    /// Follows the kind-tagged header and row pattern of TorsarenListPageCallback and
    /// TorsarenListRowCallback.
    /// </summary>
    public delegate void TorsarenCubeX1PageHandler(ushort kind, ushort page, ushort pages, ushort count);
    public delegate void TorsarenCubeX1RowHandler(ushort kind, ushort slot, ushort loaded, ushort id, string name, ushort relatedId, ushort state, string detail);
    public delegate void TorsarenCubeX1StatusHandler(ushort valid, ushort prepareValid, ushort preparePull, ushort inputs, ushort outputs, ushort badInputs, ushort badOutputs);
    public delegate void TorsarenDockStatusCallback(string fourK, string gain, string uptime, string temperature, ushort anonymous);
    public delegate void TorsarenDockOutputCallback(ushort slot, string id, ushort present, ushort connected, ushort audio, string configured, string actual, string color, string codec, ushort usbPort, string sampleRate, string channels);
    public delegate void TorsarenDockResolutionCallback(ushort slot, string resolution, ushort allowed);
    /// <summary>
    /// The preset page header also carries the current preset, with currentValid as a separate flag
    /// beside currentId.
    /// </summary>
    public delegate void TorsarenPresetPageCallback(ushort page, ushort pages, ushort count, ushort currentId, ushort currentValid, string currentName);
    public delegate void TorsarenPresetSlotCallback(ushort slot, ushort id, string name, ushort loaded, ushort current);
    public delegate void TorsarenPresetPendingCallback(ushort id, ushort active);
    public delegate void TorsarenDockPresetStatusCallback(ushort slot, string status);
}
