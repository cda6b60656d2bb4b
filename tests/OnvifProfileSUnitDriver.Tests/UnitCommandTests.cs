/*
 * Sends unit commands through a connected Rig and checks the replies and the simulated camera's
 * log: stream URIs per transport, Ping after the camera clock moved or without credentials, and
 * reboot. DisconnectTests captures the process's standard error while the unit is disconnected, so
 * it can see the unit's ONVIF clients disposed. It then checks that the unit no longer answers
 * commands.
 */
using System;
using System.IO;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace OnvifProfileSUnitDriver.Tests
{
    public class UnitCommandTests
    {
        /// <summary>
        /// Asks for the URI of the unit's video stream, with streamType naming the transport, such
        /// as rtsp_tcp or multicast_udp.
        /// </summary>
        private static OnCommand StreamUri(Rig rig, string streamType)
        {
            return rig.Command(CommandType.GetStreamUri, rig.Entity(EntityType.VideoStream).Guid, (ParameterType.VdtStreamType, streamType));
        }

        [Fact]
        public void GetStreamUri_ForUnicast_NamesTheConnectAddress()
        {
            using var rig = Rig.Connected();

            OnCommand response = StreamUri(rig, "rtsp_tcp");

            Assert.Equal(StatusCode.Success, response.StatusCode);
            // Every unicast transport is expected to use the camera's loopback address, port 554
            // and the H264_Main path, differing only in the last segment: rtsp, http or udp.
            Assert.Equal("rtsp://127.0.0.1:554/H264_Main/rtsp", response.Params[ParameterType.DltInputURI].Value);
            Assert.Equal("rtsp://127.0.0.1:554/H264_Main/http", StreamUri(rig, "rtsp_http").Params[ParameterType.DltInputURI].Value);
            Assert.Equal("rtsp://127.0.0.1:554/H264_Main/udp", StreamUri(rig, "unicast_udp").Params[ParameterType.DltInputURI].Value);
        }

        [Fact]
        public void GetStreamUri_MulticastKeepsItsGroup_AndAnUnknownTypeIsAnError()
        {
            using var rig = Rig.Connected();

            Assert.Equal("rtsp://239.0.2.64:554/H264_Main/udp", StreamUri(rig, "multicast_udp").Params[ParameterType.DltInputURI].Value);
            Assert.Equal(StatusCode.InvalidCallUnspecifiedError, StreamUri(rig, "rtp_over_carrier_pigeon").StatusCode);
        }

        [Fact]
        public void Ping_ReadsTheCameraClock_SoRequestsPassAfterTheClockMoved()
        {
            using var rig = Rig.Connected();
            // Moves the simulated camera's clock an hour away, so the next request fails until
            // Ping has read the camera's time.
            rig.Camera.State.ClockOffsetSeconds = 3600;

            Assert.Equal(StatusCode.Fail, StreamUri(rig, "rtsp_tcp").StatusCode);
            Assert.Equal(StatusCode.Success, rig.Command(CommandType.Ping, rig.Caps.Guid).StatusCode);
            Assert.Equal(StatusCode.Success, StreamUri(rig, "rtsp_tcp").StatusCode);
        }

        [Fact]
        public void Ping_WithoutAUserName_ReadsTheNetworkInterfaces()
        {
            using var rig = new Rig(camera => camera.Password = null);
            rig.Connect(username: null, password: null);
            rig.ReadCaps();
            // Records how much the camera has logged so far, so that only the output Ping itself
            // causes is compared below.
            int before = rig.CameraOutput.ToString().Length;

            OnCommand response = rig.Command(CommandType.Ping, rig.Caps.Guid);

            Assert.Equal(StatusCode.Success, response.StatusCode);
            // With no user name, Ping is expected to make exactly one camera call,
            // GetNetworkInterfaces, and nothing more.
            Assert.Equal("GetNetworkInterfaces: answered", rig.CameraOutput.ToString().Substring(before).Trim());
        }

        [Fact]
        public void RebootUnit_RebootsTheCamera()
        {
            using var rig = Rig.Connected();

            Assert.Equal(StatusCode.Success, rig.Command(CommandType.RebootUnit, rig.Caps.Guid).StatusCode);
            Assert.Contains("SystemReboot: rebooting", rig.CameraOutput.ToString());
        }
    }

    /// <summary>
    /// Console.Error is shared by the whole process, and xUnit runs the tests of one collection one
    /// at a time, so the tests in this collection don't mix their redirected output.
    /// </summary>
    [Collection("Process-wide")]
    public class DisconnectTests
    {
        [Fact]
        public void Disconnect_RemovesTheUnitAndDisposesIt()
        {
            using var rig = Rig.Connected();
            TextWriter standardError = Console.Error;
            var trace = new StringWriter();
            // Synchronized wraps the writer so that writes from other threads during Disconnect
            // land in it one at a time. The finally block restores the original stream even if
            // Disconnect throws.
            Console.SetError(TextWriter.Synchronized(trace));
            try
            {
                Assert.Equal(StatusCode.Success, XmlInterfaceHelpers.Deserialize<ResponseParams>(rig.Adapter.Disconnect(rig.UnitGuid)).StatusCode);
            }
            finally
            {
                Console.SetError(standardError);
            }

            // The unit's device, media and PTZ clients are disposed.
            Assert.Contains($"DeviceClientCcr {Guid.Empty}: Dispose: http://127.0.0.1:{rig.Port}/onvif/device_service.", trace.ToString());
            Assert.Contains($"MediaClientCcr {Guid.Empty}: Dispose: http://127.0.0.1:{rig.Port}/onvif/media_service.", trace.ToString());
            Assert.Contains($"PTZClientCcr {Guid.Empty}: Dispose: http://127.0.0.1:{rig.Port}/onvif/ptz_service.", trace.ToString());
            // Once disconnected, the unit is gone, so a command sent to its Guid is expected to
            // fail.
            Assert.Equal(StatusCode.Fail, rig.Command(CommandType.RebootUnit, rig.Caps.Guid).StatusCode);
        }
    }
}
