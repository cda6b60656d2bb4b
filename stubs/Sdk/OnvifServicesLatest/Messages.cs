// Stand-in for the vendor's OnvifServicesLatest library: the request and response messages of the
// device, media and PTZ services that the driver sends and reads. The SOAP client serializes them
// in their service's namespace.
using System.Xml.Serialization;

namespace OnvifServicesLatest.Device
{
    public class GetCapabilities
    {
        [XmlElement("Category")]
        public CapabilityCategory[] Category { get; set; }
    }

    public class GetCapabilitiesResponse
    {
        public Capabilities Capabilities { get; set; }
    }

    public class GetNetworkInterfaces
    {
    }

    public class GetNetworkInterfacesResponse
    {
        [XmlElement("NetworkInterfaces")]
        public NetworkInterface[] NetworkInterfaces { get; set; }
    }

    public class SetNetworkInterfaces
    {
        public string InterfaceToken { get; set; }

        public NetworkInterfaceSetConfiguration NetworkInterface { get; set; }
    }

    public class SetNetworkInterfacesResponse
    {
        public bool RebootNeeded { get; set; }
    }

    public class GetNetworkDefaultGateway
    {
    }

    public class GetNetworkDefaultGatewayResponse
    {
        public NetworkGateway NetworkGateway { get; set; }
    }

    public class SetNetworkDefaultGateway
    {
        [XmlElement("IPv4Address")]
        public string[] IPv4Address { get; set; }

        [XmlElement("IPv6Address")]
        public string[] IPv6Address { get; set; }
    }

    public class SetNetworkDefaultGatewayResponse
    {
    }

    public class GetDeviceInformation
    {
    }

    /// <summary>
    /// This stub reads only manufacturer, model and firmware version. ONVIF's response also has
    /// required SerialNumber and HardwareId elements, which this class does not keep.
    /// </summary>
    public class GetDeviceInformationResponse
    {
        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string FirmwareVersion { get; set; }
    }

    public class GetSystemDateAndTime
    {
    }

    public class GetSystemDateAndTimeResponse
    {
        public SystemDateTime SystemDateAndTime { get; set; }
    }

    public class SystemReboot
    {
    }

    public class SystemRebootResponse
    {
        public string Message { get; set; }
    }
}

namespace OnvifServicesLatest.Media
{
    public class GetProfiles
    {
    }

    public class GetProfilesResponse
    {
        [XmlElement("Profiles")]
        public Profile[] Profiles { get; set; }
    }

    public class GetGuaranteedNumberOfVideoEncoderInstances
    {
        public string ConfigurationToken { get; set; }
    }

    /// <summary>
    /// This stub's response has an empty body, so any counts the camera returns are not kept. In
    /// the ONVIF media service, this response carries TotalNumber and optional per-encoding counts
    /// for JPEG, H264 and MPEG4.
    /// </summary>
    public class GetGuaranteedNumberOfVideoEncoderInstancesResponse
    {
    }

    public class GetVideoEncoderConfigurationOptions
    {
        public string ConfigurationToken { get; set; }
    }

    public class GetVideoEncoderConfigurationOptionsResponse
    {
        public VideoEncoderConfigurationOptions Options { get; set; }
    }

    public class SetVideoEncoderConfiguration
    {
        public VideoEncoderConfiguration Configuration { get; set; }
    }

    public class SetVideoEncoderConfigurationResponse
    {
    }

    public class GetStreamUri
    {
        public StreamSetup StreamSetup { get; set; }

        public string ProfileToken { get; set; }
    }

    public class GetStreamUriResponse
    {
        public MediaUri MediaUri { get; set; }
    }
}

namespace OnvifServicesLatest.PTZ
{
    public class GetNode
    {
        public string NodeToken { get; set; }
    }

    public class GetNodeResponse
    {
        public PTZNode PTZNode { get; set; }
    }

    public class GetPresets
    {
        public string ProfileToken { get; set; }
    }

    public class GetPresetsResponse
    {
        [XmlElement("Preset")]
        public PTZPreset[] Preset { get; set; }
    }

    public class ContinuousMove
    {
        public string ProfileToken { get; set; }

        public PTZSpeed Velocity { get; set; }
    }

    public class ContinuousMoveResponse
    {
    }

    public class Stop
    {
        public string ProfileToken { get; set; }

        public bool PanTilt { get; set; }

        [XmlIgnore]
        public bool PanTiltSpecified { get; set; }

        public bool Zoom { get; set; }

        [XmlIgnore]
        public bool ZoomSpecified { get; set; }
    }

    public class StopResponse
    {
    }

    public class SetPreset
    {
        public string ProfileToken { get; set; }

        public string PresetName { get; set; }

        public string PresetToken { get; set; }
    }

    public class SetPresetResponse
    {
        public string PresetToken { get; set; }
    }

    public class GotoPreset
    {
        public string ProfileToken { get; set; }

        public string PresetToken { get; set; }
    }

    public class GotoPresetResponse
    {
    }

    public class RemovePreset
    {
        public string ProfileToken { get; set; }

        public string PresetToken { get; set; }
    }

    public class RemovePresetResponse
    {
    }

    public class GotoHomePosition
    {
        public string ProfileToken { get; set; }
    }

    public class GotoHomePositionResponse
    {
    }
}
