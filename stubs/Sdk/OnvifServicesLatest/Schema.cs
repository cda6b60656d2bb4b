// Stand-in for the vendor's OnvifServicesLatest library: the ONVIF schema types (tt namespace) that
// the driver reads and sends, with only the members it uses, as plain XmlSerializer classes.
using System.Xml.Serialization;

namespace OnvifServicesLatest
{
    public static class OnvifNamespaces
    {
        public const string Schema = "http://www.onvif.org/ver10/schema";
        public const string Device = "http://www.onvif.org/ver10/device/wsdl";
        public const string Media = "http://www.onvif.org/ver10/media/wsdl";
        public const string PTZ = "http://www.onvif.org/ver20/ptz/wsdl";
    }

    public enum CapabilityCategory { All }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Capabilities
    {
        public MediaCapabilities Media { get; set; }

        public PTZCapabilities PTZ { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class MediaCapabilities
    {
        public string XAddr { get; set; }

        public RealTimeStreamingCapabilities StreamingCapabilities { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class PTZCapabilities
    {
        public string XAddr { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class RealTimeStreamingCapabilities
    {
        public bool RTPMulticast { get; set; }

        [XmlIgnore]
        public bool RTPMulticastSpecified { get; set; }

        public bool RTP_TCP { get; set; }

        [XmlIgnore]
        public bool RTP_TCPSpecified { get; set; }

        public bool RTP_RTSP_TCP { get; set; }

        [XmlIgnore]
        public bool RTP_RTSP_TCPSpecified { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class NetworkInterface
    {
        [XmlAttribute]
        public string token { get; set; }

        public bool Enabled { get; set; }

        public NetworkInterfaceInfo Info { get; set; }

        public IPv4NetworkInterface IPv4 { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class NetworkInterfaceInfo
    {
        public string HwAddress { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class IPv4NetworkInterface
    {
        public IPv4Configuration Config { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class IPv4Configuration
    {
        [XmlElement("Manual")]
        public PrefixedIPv4Address[] Manual { get; set; }

        public PrefixedIPv4Address FromDHCP { get; set; }

        public bool DHCP { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class PrefixedIPv4Address
    {
        public string Address { get; set; }

        public int PrefixLength { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class NetworkGateway
    {
        [XmlElement("IPv4Address")]
        public string[] IPv4Address { get; set; }

        [XmlElement("IPv6Address")]
        public string[] IPv6Address { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class NetworkInterfaceSetConfiguration
    {
        public bool Enabled { get; set; }

        public IPv4NetworkInterfaceSetConfiguration IPv4 { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class IPv4NetworkInterfaceSetConfiguration
    {
        public bool Enabled { get; set; }

        [XmlElement("Manual")]
        public PrefixedIPv4Address[] Manual { get; set; }

        public bool DHCP { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Profile
    {
        [XmlAttribute]
        public string token { get; set; }

        public VideoSourceConfiguration VideoSourceConfiguration { get; set; }

        public AudioSourceConfiguration AudioSourceConfiguration { get; set; }

        public VideoEncoderConfiguration VideoEncoderConfiguration { get; set; }

        public AudioEncoderConfiguration AudioEncoderConfiguration { get; set; }

        public PTZConfiguration PTZConfiguration { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class VideoSourceConfiguration
    {
        public string SourceToken { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class AudioSourceConfiguration
    {
        [XmlAttribute]
        public string token { get; set; }

        public string SourceToken { get; set; }
    }

    public enum VideoEncoding { JPEG, MPEG4, H264 }

    public enum AudioEncoding { G711, AAC }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class VideoEncoderConfiguration
    {
        [XmlAttribute]
        public string token { get; set; }

        public VideoEncoding Encoding { get; set; }

        public VideoResolution Resolution { get; set; }

        public float Quality { get; set; }

        public VideoRateControl RateControl { get; set; }

        public Mpeg4Configuration MPEG4 { get; set; }

        public H264Configuration H264 { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class VideoResolution
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }

    /// <summary>
    /// This stub declares BitrateLimit as a string, whereas ONVIF's tt:VideoRateControl types it as
    /// xs:int. The text is therefore serialized without any integer conversion or check.
    /// </summary>
    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class VideoRateControl
    {
        public int FrameRateLimit { get; set; }

        /// <summary>
        /// The bit rate limit in kbit/s, kept as the text the camera sent.
        /// </summary>
        public string BitrateLimit { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Mpeg4Configuration
    {
        public int GovLength { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class H264Configuration
    {
        public int GovLength { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class AudioEncoderConfiguration
    {
        [XmlAttribute]
        public string token { get; set; }

        public AudioEncoding Encoding { get; set; }

        public int Bitrate { get; set; }

        public int SampleRate { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class PTZConfiguration
    {
        public string NodeToken { get; set; }

        public string DefaultContinuousPanTiltVelocitySpace { get; set; }

        public string DefaultContinuousZoomVelocitySpace { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class VideoEncoderConfigurationOptions
    {
        public IntRange QualityRange { get; set; }

        public JpegOptions JPEG { get; set; }

        public Mpeg4Options MPEG4 { get; set; }

        public H264Options H264 { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class JpegOptions
    {
        [XmlElement("ResolutionsAvailable")]
        public VideoResolution[] ResolutionsAvailable { get; set; }

        public IntRange FrameRateRange { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Mpeg4Options : JpegOptions
    {
        public IntRange GovLengthRange { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class H264Options : Mpeg4Options
    {
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class IntRange
    {
        public int Min { get; set; }

        public int Max { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class FloatRange
    {
        public float Min { get; set; }

        public float Max { get; set; }
    }

    public enum StreamType
    {
        [XmlEnum("RTP-Unicast")]
        RTPUnicast,
        [XmlEnum("RTP-Multicast")]
        RTPMulticast,
    }

    public enum TransportProtocol { UDP, RTSP, HTTP }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class StreamSetup
    {
        public StreamType Stream { get; set; }

        public Transport Transport { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Transport
    {
        public TransportProtocol Protocol { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class MediaUri
    {
        public string Uri { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class SystemDateTime
    {
        public OnvifDateTime UTCDateTime { get; set; }
    }

    /// <summary>
    /// ONVIF's tt:DateTime, named apart from System.DateTime.
    /// </summary>
    [XmlType("DateTime", Namespace = OnvifNamespaces.Schema)]
    public class OnvifDateTime
    {
        public OnvifDate Date { get; set; }

        public OnvifTime Time { get; set; }
    }

    [XmlType("Date", Namespace = OnvifNamespaces.Schema)]
    public class OnvifDate
    {
        public int Year { get; set; }

        public int Month { get; set; }

        public int Day { get; set; }
    }

    [XmlType("Time", Namespace = OnvifNamespaces.Schema)]
    public class OnvifTime
    {
        public int Hour { get; set; }

        public int Minute { get; set; }

        public int Second { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class PTZNode
    {
        [XmlAttribute]
        public string token { get; set; }

        public PTZSpaces SupportedPTZSpaces { get; set; }

        public int MaximumNumberOfPresets { get; set; }

        public bool HomeSupported { get; set; }

        [XmlElement("AuxiliaryCommands")]
        public string[] AuxiliaryCommands { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class PTZSpaces
    {
        [XmlElement("ContinuousPanTiltVelocitySpace")]
        public Space2DDescription[] ContinuousPanTiltVelocitySpace { get; set; }

        [XmlElement("ContinuousZoomVelocitySpace")]
        public Space1DDescription[] ContinuousZoomVelocitySpace { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Space2DDescription
    {
        public string URI { get; set; }

        public FloatRange XRange { get; set; }

        public FloatRange YRange { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Space1DDescription
    {
        public string URI { get; set; }

        public FloatRange XRange { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class PTZPreset
    {
        [XmlAttribute]
        public string token { get; set; }

        public string Name { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class PTZSpeed
    {
        public Vector2D PanTilt { get; set; }

        public Vector1D Zoom { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Vector2D
    {
        [XmlAttribute]
        public float x { get; set; }

        [XmlAttribute]
        public float y { get; set; }
    }

    [XmlType(Namespace = OnvifNamespaces.Schema)]
    public class Vector1D
    {
        [XmlAttribute]
        public float x { get; set; }
    }
}
