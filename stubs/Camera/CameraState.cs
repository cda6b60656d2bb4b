// Stand-in for an ONVIF camera (a device): the camera file, i.e. the state it answers from. It
// reuses the OnvifServicesLatest types and is read with XmlSerializer in the ONVIF schema namespace.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using OnvifServicesLatest;

namespace Camera
{
    [XmlRoot("Camera")]
    public class CameraState
    {
        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>
        /// The UsernameToken is checked only when a password is set.
        /// </summary>
        public string Username { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The camera clock less UTC, in seconds.
        /// </summary>
        public int ClockOffsetSeconds { get; set; }

        [XmlElement("NetworkInterface")]
        public NetworkInterface[] NetworkInterfaces { get; set; }

        public NetworkGateway Gateway { get; set; }

        public RealTimeStreamingCapabilities StreamingCapabilities { get; set; }

        [XmlElement("Profile")]
        public Profile[] Profiles { get; set; }

        [XmlElement("EncoderOptions")]
        public List<EncoderOptions> EncoderOptions { get; set; } = new List<EncoderOptions>();

        /// <summary>
        /// No node: no PTZ service in the capabilities.
        /// </summary>
        public PTZNode PTZNode { get; set; }

        [XmlElement("Preset")]
        public List<PTZPreset> Presets { get; set; } = new List<PTZPreset>();

        public string MulticastAddress { get; set; }

        public static CameraState Load(string file)
        {
            using (var reader = File.OpenText(file))
            {
                return (CameraState)new XmlSerializer(typeof(CameraState), OnvifNamespaces.Schema).Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// The options the camera answers for one video encoder configuration token.
    /// </summary>
    public class EncoderOptions
    {
        [XmlAttribute]
        public string ConfigurationToken { get; set; }

        public VideoEncoderConfigurationOptions Options { get; set; }
    }
}
