/*
 * Checks how Connect chooses the unit Guid and how it fails. A valid MAC gives a Guid that repeats
 * for the same MAC and changes with it, while an unusable MAC falls back to address and port.
 * Missing interfaces or a wrong password give error statuses.
 */
using System;
using System.Linq;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using OnvifServicesLatest;

namespace OnvifProfileSUnitDriver.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void Connect_GivesTheUnitAGuidFromTheCameraMac()
        {
            using var rig = new Rig();
            // This second Rig loads the same camera.xml, so it has the same MAC on a different
            // port; equal Guids show the port plays no part while the MAC is valid.
            using var sameCamera = new Rig();
            using var otherMac = new Rig(camera => camera.NetworkInterfaces[0].Info.HwAddress = "00-1A-2B-3C-4D-5F");

            OnConnectParams first = rig.Connect();

            Assert.Equal(StatusCode.Success, first.StatusCode);
            Assert.Equal(first.UnitGuid, rig.Connect().UnitGuid);
            Assert.Equal(first.UnitGuid, sameCamera.Connect().UnitGuid);
            Assert.NotEqual(first.UnitGuid, otherMac.Connect().UnitGuid);
        }

        [Fact]
        public void Connect_WithoutAValidMac_GivesAGuidFromAddressAndPort()
        {
            Action<Camera.CameraState> noMac = camera =>
            {
                camera.NetworkInterfaces[0].Info.HwAddress = "not a mac";
                // An interface without Info is put first and the original MAC is invalid, so no
                // MAC is usable. Each Rig takes its own free port, which is why otherPort's Guid
                // differs.
                camera.NetworkInterfaces = new[] { new NetworkInterface() { token = "wlan0" } }.Concat(camera.NetworkInterfaces).ToArray();
            };
            using var rig = new Rig(noMac);
            using var otherPort = new Rig(noMac);
            using var withMac = new Rig();

            OnConnectParams first = rig.Connect();

            Assert.Equal(StatusCode.Success, first.StatusCode);
            Assert.Equal(first.UnitGuid, rig.Connect().UnitGuid);
            Assert.NotEqual(first.UnitGuid, otherPort.Connect().UnitGuid);
            Assert.NotEqual(first.UnitGuid, withMac.Connect().UnitGuid);
        }

        [Fact]
        public void Connect_ToACameraWithoutInterfaces_IsNotConnectable()
        {
            using var rig = new Rig(camera => camera.NetworkInterfaces = null);

            Assert.Equal(StatusCode.UnitNotConnectableFromCurrentSystem, rig.Connect().StatusCode);
        }

        [Fact]
        public void Connect_WithAWrongPassword_Fails()
        {
            using var rig = new Rig();

            OnConnectParams response = rig.Connect(password: "wrong");

            Assert.Equal(StatusCode.Fail, response.StatusCode);
            Assert.Contains("NotAuthorized", response.ErrorMessage);
        }
    }
}
