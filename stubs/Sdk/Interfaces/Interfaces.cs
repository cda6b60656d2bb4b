// Stand-in for the host's Genetec.DeviceIntegration.UnitDrivers.Interfaces: the COM interfaces the
// host calls and the enums of its requests.
using System.Runtime.InteropServices;

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces
{
    /// <summary>
    /// How the driver and its units reach the host. The COM adapter implements it.
    /// </summary>
    public interface IUnitDriverCallbacks
    {
    }
}

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.ComInterface
{
    /// <summary>
    /// What the host calls. Each method takes the unit's Guid as text and the request's XML, and
    /// returns the response's XML.
    /// </summary>
    [ComVisible(true)]
    public interface IUnitDriverComAdapter
    {
        string Connect(string connectParamsXml);

        string GetCapabilities(string unitGuid);

        string SetConfig(string unitGuid, string setConfigParamsXml);

        string SendCommand(string unitGuid, string commandXml);

        string Disconnect(string unitGuid);
    }

    /// <summary>
    /// The host's event sink.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUnitDriverEvents
    {
    }

    [ComVisible(true)]
    public interface IUnitDriverInfo
    {
        void GetDriverInfo(out string driverName, out string version, out string path);

        void GetDriverGuid(out string driverGuid);

        void GetDriverDiscoveryGuid(out string discoveryGuid);
    }
}

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums
{
    public enum StatusCode
    {
        Success,
        Fail,
        Retry,
        InvalidParameter,
        InvalidCallUnspecifiedError,
        UnitNotConnectableFromCurrentSystem,
        ReqDataNotAvailableNotSupported,
        ReqDataNotAvailableNotConfigured,
        FunctionNotSupportedNotEnabled,
    }

    public enum CommandType
    {
        GetStreamUri,
        Ping,
        RebootUnit,
        PtzContinousDirection,
        PtzContinousZoom,
        StopAction,
        StopZoomAction,
        RecallPresetPosition,
        ExecutePreset,
        DeletePreset,
        PtzAutoHome,
    }

    public enum EntityType
    {
        Unit,
        VideoEncoder,
        VideoStream,
        AudioEncoder,
        Ptz,
    }

    public enum ParameterType
    {
        // Unit
        SystemManufacturer,
        SystemModelName,
        Firmware,
        NetworkEnableDhcp,
        NetworkIpAddress,
        NetworkSubnetMask,
        NetworkDefaultGateway,
        NetworkDefaultIpAddress,
        NetworkDefaultSubnetMask,
        // Video stream
        StreamId,
        StreamEncoding,
        StreamResolution,
        StreamAvailableResolutions,
        StreamFrameRate,
        StreamBitRateMax,
        StreamQuality,
        StreamKeyframeRate,
        StreamSupportsFrameRateControl,
        StreamSupportsBitRateControl,
        StreamSupportsQualityControl,
        VtiStreamKeyFrameInterval,
        VdtStreamType,
        // Comma-separated connection types of a stream or an audio encoder
        ConnectionTypes,
        // Audio and stream URIs
        DltInputURI,
        DltInputEncodingType,
        DltInputBitrate,
        DltInputSamplingRate,
        // Internal parameters
        InternalProfileSToken,
        InternalSourceToken,
        InternalAudioEncoderToken,
        InternalAudioSourceToken,
        InternalMinQuality,
        InternalMaxQuality,
        // PTZ
        PtzHasContinuousPanTilt,
        PtzHasSilentContinuousPanTilt,
        PtzHasContinuousZoom,
        PtzHasSilentContinuousZoom,
        PtzHasHomePosition,
        PtzHasPresets,
        PtzHasSilentPresets,
        PtzCanSetPresets,
        PtzMaximumPresetCount,
        PtzNumberAuxiliary,
        PtzPresetsPausePatrolling,
        HorizontalAngularSpeed,
        VerticalAngularSpeed,
        ZoomDirection,
        Speed,
        PresetNumber,
    }
}
