/*
 * Checks the capability tree the driver reads from a connected test camera. Each test builds a Rig
 * from the shipped camera.xml, optionally edits the camera state before the server starts, then
 * connects and reads capabilities. It then inspects the parameter pairs on the unit and its
 * sub-entities. The first test pins down the whole tree of the unchanged camera; each other test
 * alters one camera feature and checks only the entries that feature controls.
 */
using System.Linq;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using OnvifServicesLatest;

namespace OnvifProfileSUnitDriver.Tests
{
    public class CapabilitiesTests
    {
        /// <summary>
        /// Gives null rather than throwing when the entity has no pair of that type, so Assert.Null
        /// can check that a parameter is absent.
        /// </summary>
        private static string Value(EntityCaps entity, ParameterType type)
        {
            return entity.Capabilities.GetPairOfType(type)?.Value;
        }

        [Fact]
        public void ReadCapabilities_BuildsTheUnitTreeFromTheCamera()
        {
            using var rig = Rig.Connected();
            EntityCaps unit = rig.Caps;

            // DHCP is off in the shipped camera, so address, mask and gateway are the manually set
            // ones, with the mask expected in dotted notation.
            Assert.Equal("false", Value(unit, ParameterType.NetworkEnableDhcp));
            Assert.Equal("192.0.2.64", Value(unit, ParameterType.NetworkIpAddress));
            Assert.Equal("255.255.255.0", Value(unit, ParameterType.NetworkSubnetMask));
            Assert.Equal("192.0.2.1", Value(unit, ParameterType.NetworkDefaultGateway));
            Assert.Equal("Stand-in Cameras", Value(unit, ParameterType.SystemManufacturer));
            Assert.Equal("SC-200 PTZ", Value(unit, ParameterType.SystemModelName));
            Assert.Equal("2.4.1", Value(unit, ParameterType.Firmware));

            // One encoder per video source: H264 for the first, MPEG4 for the second (it has no H264).
            EntityCaps[] encoders = unit.SubEntitiesCaps.Where(e => e.Type == EntityType.VideoEncoder).ToArray();
            Assert.Equal(2, encoders.Length);
            // Each encoder needs its own Guid, since later requests address an entity by its Guid.
            Assert.NotEqual(encoders[0].Guid, encoders[1].Guid);
            EntityCaps h264 = Assert.Single(encoders[0].SubEntitiesCaps);
            EntityCaps mpeg4 = Assert.Single(encoders[1].SubEntitiesCaps);

            // Highest bitrate first, then the largest size: 4096 at 1920x1080 before 4096 at 1280x720.
            Assert.Equal("H264_Main", h264.InternalParams[ParameterType.InternalProfileSToken].Value);
            Assert.Equal("1", Value(h264, ParameterType.StreamId));
            Assert.Equal("1920x1080", Value(h264, ParameterType.StreamResolution));
            Assert.Equal("25", Value(h264, ParameterType.StreamFrameRate));
            Assert.Equal("4096", Value(h264, ParameterType.StreamBitRateMax));
            Assert.Equal("75", Value(h264, ParameterType.StreamQuality));
            Assert.Equal("50", Value(h264, ParameterType.VtiStreamKeyFrameInterval));
            Assert.Equal("MPEG4_2", mpeg4.InternalParams[ParameterType.InternalProfileSToken].Value);
            Assert.Equal("mpeg4", Value(mpeg4, ParameterType.StreamEncoding));
            // An H264 or MPEG4 block keeps quality control; only a stream with neither loses it.
            Assert.Null(Value(h264, ParameterType.StreamSupportsQualityControl));
            Assert.Null(Value(mpeg4, ParameterType.StreamSupportsQualityControl));

            // Audio appears as one AudioEncoder entity with AAC at 64000 bit/s and 16000 Hz. Its
            // connection types include multicast_udp because the shipped camera allows RTP
            // multicast; compare the multicast test below.
            EntityCaps audio = Assert.Single(unit.SubEntitiesCaps, e => e.Type == EntityType.AudioEncoder);
            Assert.Equal("aac", Value(audio, ParameterType.DltInputEncodingType));
            Assert.Equal("64000", Value(audio, ParameterType.DltInputBitrate));
            Assert.Equal("16000", Value(audio, ParameterType.DltInputSamplingRate));
            Assert.Equal("unicast_udp,multicast_udp,rtsp_tcp,rtsp_http", Value(audio, ParameterType.ConnectionTypes));

            // The PTZ flags come from the camera's PTZ node, and four is the preset limit the
            // shipped camera reports.
            EntityCaps ptz = Assert.Single(unit.SubEntitiesCaps, e => e.Type == EntityType.Ptz);
            Assert.Equal("true", Value(ptz, ParameterType.PtzHasContinuousPanTilt));
            Assert.Equal("true", Value(ptz, ParameterType.PtzHasContinuousZoom));
            Assert.Equal("true", Value(ptz, ParameterType.PtzHasHomePosition));
            Assert.Equal("4", Value(ptz, ParameterType.PtzMaximumPresetCount));
            Assert.Equal("true", Value(ptz, ParameterType.PtzHasPresets));
        }

        [Fact]
        public void ReadCapabilities_OfACameraWithoutPtzOrAudio_LeavesThemOut()
        {
            // Removing the PTZ node and every profile's audio configuration must drop both
            // entities entirely while video streams are still listed.
            using var rig = Rig.Connected(camera =>
            {
                camera.PTZNode = null;
                foreach (Profile profile in camera.Profiles)
                {
                    profile.AudioEncoderConfiguration = null;
                }
            });

            // Rig.Entity searches the unit's sub-entities and their children, so these nulls mean
            // neither entity appears at either level.
            Assert.Null(rig.Entity(EntityType.Ptz));
            Assert.Null(rig.Entity(EntityType.AudioEncoder));
            Assert.NotNull(rig.Entity(EntityType.VideoStream));
        }

        [Fact]
        public void ReadCapabilities_OfACameraWithoutMulticast_DropsMulticastFromStreamsAndAudio()
        {
            // With RTP multicast off, only multicast_udp is removed from the video and audio
            // connection types; the other three keep their order.
            using var rig = Rig.Connected(camera => camera.StreamingCapabilities.RTPMulticast = false);

            Assert.Equal("unicast_udp,rtsp_tcp,rtsp_http", Value(rig.Entity(EntityType.VideoStream), ParameterType.ConnectionTypes));
            Assert.Equal("unicast_udp,rtsp_tcp,rtsp_http", Value(rig.Entity(EntityType.AudioEncoder), ParameterType.ConnectionTypes));
        }

        [Fact]
        public void ReadCapabilities_SkipsAStreamWhoseEncoderOptionsFault()
        {
            // Without options for VEC_MPEG4_2, the options request for that configuration faults
            // and the driver skips that stream. It was the second source's only stream, so the
            // whole second encoder disappears and one encoder with the H264 stream remains.
            using var rig = Rig.Connected(camera => camera.EncoderOptions.RemoveAll(o => o.ConfigurationToken == "VEC_MPEG4_2"));

            EntityCaps encoder = Assert.Single(rig.Caps.SubEntitiesCaps, e => e.Type == EntityType.VideoEncoder);
            Assert.Equal("H264_Main", Assert.Single(encoder.SubEntitiesCaps).InternalParams[ParameterType.InternalProfileSToken].Value);
        }

        [Fact]
        public void ReadCapabilities_WithoutAManualAddressOrAac_DisablesNetworkSettingsAndTakesG711()
        {
            using var rig = Rig.Connected(camera =>
            {
                // Without a manual IPv4 configuration the unit reports no address, and the
                // default-address and default-mask flags read false.
                camera.NetworkInterfaces[0].IPv4.Config.Manual = null;
                // Only the first profile loses its audio configuration, so the audio entity is
                // built from what remains, which the test expects to be G711 at 8000 Hz.
                camera.Profiles[0].AudioEncoderConfiguration = null;
            });

            Assert.Null(Value(rig.Caps, ParameterType.NetworkIpAddress));
            Assert.Equal("false", Value(rig.Caps, ParameterType.NetworkDefaultIpAddress));
            Assert.Equal("false", Value(rig.Caps, ParameterType.NetworkDefaultSubnetMask));
            EntityCaps audio = rig.Entity(EntityType.AudioEncoder);
            Assert.Equal("g711", Value(audio, ParameterType.DltInputEncodingType));
            Assert.Equal("8000", Value(audio, ParameterType.DltInputSamplingRate));
        }

        [Fact]
        public void ReadCapabilities_OfADhcpCamera_ShowsTheAddressFromDhcp()
        {
            using var rig = Rig.Connected(camera =>
            {
                camera.NetworkInterfaces[0].IPv4.Config.DHCP = true;
                camera.NetworkInterfaces[0].IPv4.Config.FromDHCP = new PrefixedIPv4Address() { Address = "198.51.100.7", PrefixLength = 16 };
            });

            Assert.Equal("true", Value(rig.Caps, ParameterType.NetworkEnableDhcp));
            Assert.Equal("198.51.100.7", Value(rig.Caps, ParameterType.NetworkIpAddress));
            Assert.Equal("255.255.0.0", Value(rig.Caps, ParameterType.NetworkSubnetMask));
        }
    }
}
