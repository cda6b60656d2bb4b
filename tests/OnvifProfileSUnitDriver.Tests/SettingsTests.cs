/*
 * Drives the unit driver's SetConfig through a connected Rig and checks what reaches the simulated
 * camera: encoder values brought into its ranges, the network address and mask sent together with
 * the gateway, and whether streams must restart. Each test builds its own Rig and disposes it.
 * Results are read back from rig.Camera.State and from the camera's text log in rig.CameraOutput.
 */
using System.Linq;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using OnvifServicesLatest;

namespace OnvifProfileSUnitDriver.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Single throws unless exactly one camera profile has the token, so a missing or
        /// duplicated profile fails the test here rather than in a later assertion.
        /// </summary>
        private static VideoEncoderConfiguration CameraEncoder(Rig rig, string profileToken)
        {
            return rig.Camera.State.Profiles.Single(p => p.token == profileToken).VideoEncoderConfiguration;
        }

        [Fact]
        public void SetConfig_OnAVideoStream_SendsTheSettingsBroughtIntoTheCameraRanges()
        {
            using var rig = Rig.Connected();

            // The assertions below expect 1300x700 to become 1280x720 and 60 fps to become 30. The
            // 3000 bit rate passes through unchanged, quality 50 arrives as 3, and key frame
            // interval 90 arrives as GovLength 60.
            OnSetConfigParams response = rig.SetConfig(rig.Entity(EntityType.VideoStream).Guid,
                (ParameterType.StreamResolution, "1300x700"), (ParameterType.StreamFrameRate, "60"), (ParameterType.StreamBitRateMax, "3000"),
                (ParameterType.StreamQuality, "50"), (ParameterType.VtiStreamKeyFrameInterval, "90"));

            Assert.Equal(StatusCode.Success, response.StatusCode);
            VideoEncoderConfiguration vec = CameraEncoder(rig, "H264_Main");
            Assert.Equal((1280, 720), (vec.Resolution.Width, vec.Resolution.Height));
            Assert.Equal(30, vec.RateControl.FrameRateLimit);
            Assert.Equal("3000", vec.RateControl.BitrateLimit);
            Assert.Equal(3f, vec.Quality);
            Assert.Equal(60, vec.H264.GovLength);
            // The log line ties the change to encoder VEC_H264_1080 of the H264_Main profile and
            // shows that the adjusted values, not the requested ones, were sent.
            Assert.Contains("SetVideoEncoderConfiguration: VEC_H264_1080 H264 1280x720 30 fps", rig.CameraOutput.ToString());
        }

        [Fact]
        public void SetConfig_OnTheUnit_SendsAddressAndMaskInOneCallAndTheGateway()
        {
            using var rig = Rig.Connected();

            OnSetConfigParams response = rig.SetConfig(rig.Caps.Guid, (ParameterType.NetworkEnableDhcp, "false"),
                (ParameterType.NetworkIpAddress, "192.0.2.70"), (ParameterType.NetworkSubnetMask, "255.255.0.0"), (ParameterType.NetworkDefaultGateway, "192.0.2.254"));

            Assert.Equal(StatusCode.Success, response.StatusCode);
            Assert.True(response.StreamNeedsToBeRestarted);
            PrefixedIPv4Address address = Assert.Single(rig.Camera.State.NetworkInterfaces[0].IPv4.Config.Manual);
            Assert.Equal(("192.0.2.70", 16), (address.Address, address.PrefixLength));
            Assert.Single(rig.CameraOutput.ToString().Split('\n'), line => line.StartsWith("SetNetworkInterfaces"));
            Assert.Equal(new[] { "192.0.2.254" }, rig.Camera.State.Gateway.IPv4Address);
            // The IPv6 gateway is expected to read 2001:db8::1 afterwards, so writing the IPv4
            // gateway must leave it in place.
            Assert.Equal(new[] { "2001:db8::1" }, rig.Camera.State.Gateway.IPv6Address);
        }

        [Fact]
        public void SetConfig_NetworkWithoutAReboot_DoesNotRestartStreams()
        {
            using var rig = Rig.Connected();

            OnSetConfigParams maskOnly = rig.SetConfig(rig.Caps.Guid, (ParameterType.NetworkSubnetMask, "255.255.255.128"));

            Assert.Equal(StatusCode.Success, maskOnly.StatusCode);
            Assert.False(maskOnly.StreamNeedsToBeRestarted);
            Assert.Equal(25, rig.Camera.State.NetworkInterfaces[0].IPv4.Config.Manual[0].PrefixLength);
        }
    }
}
