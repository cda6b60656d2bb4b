/*
 * Checks PTZ commands against the test camera: continuous moves scaled onto the camera's speeds,
 * stops that clear only their own axes, and missing parameters. It also checks presets stored on
 * the camera as Omni plus the host's number, and the errors for a moving unit, a full preset list
 * and a missing home. Velocity and CameraPresetNames read the camera's own state, so assertions
 * see what reached the camera rather than what the driver answered.
 */
using System.Linq;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace OnvifProfileSUnitDriver.Tests
{
    public class PtzTests
    {
        /// <summary>
        /// Pan, tilt and zoom speeds of the camera's current continuous move, as a tuple so one
        /// assertion compares all three.
        /// </summary>
        private static (float, float, float) Velocity(Rig rig)
        {
            return (rig.Camera.Velocity.PanTilt.x, rig.Camera.Velocity.PanTilt.y, rig.Camera.Velocity.Zoom.x);
        }

        private static OnCommand Preset(Rig rig, CommandType type, int number)
        {
            return rig.Ptz(type, (ParameterType.PresetNumber, number.ToString()));
        }

        private static string[] CameraPresetNames(Rig rig)
        {
            return rig.Camera.State.Presets.Select(p => p.Name).ToArray();
        }

        [Fact]
        public void ContinuousPanTilt_SendsSpeedsOnTheCameraRanges_AndStopStopsIt()
        {
            using var rig = Rig.Connected();

            Assert.Equal(StatusCode.Success, rig.Ptz(CommandType.PtzContinousDirection, (ParameterType.HorizontalAngularSpeed, "50"), (ParameterType.VerticalAngularSpeed, "-25")).StatusCode);
            // Host speeds 50 and -25 arrive as 0.5 and -0.25, one hundredth of each.
            Assert.Equal((0.5f, -0.25f, 0f), Velocity(rig));

            Assert.Equal(StatusCode.Success, rig.Ptz(CommandType.StopAction).StatusCode);
            Assert.Equal((0f, 0f, 0f), Velocity(rig));
        }

        [Fact]
        public void ContinuousZoom_WideAtMaximumSpeed_ZoomsOutAndEachStopKeepsTheOtherAxis()
        {
            using var rig = Rig.Connected();
            // Speeds 101 and -101 end at 1 and -1, so values past the range are capped rather than
            // passed on.
            rig.Ptz(CommandType.PtzContinousDirection, (ParameterType.HorizontalAngularSpeed, "101"), (ParameterType.VerticalAngularSpeed, "-101"));

            rig.Ptz(CommandType.PtzContinousZoom, (ParameterType.ZoomDirection, "wide"), (ParameterType.Speed, "101"));
            Assert.Equal((1f, -1f, -1f), Velocity(rig));

            rig.Ptz(CommandType.StopZoomAction);
            Assert.Equal((1f, -1f, 0f), Velocity(rig));

            rig.Ptz(CommandType.PtzContinousZoom, (ParameterType.ZoomDirection, "tele"), (ParameterType.Speed, "50"));
            // StopAction clears pan and tilt but leaves the 0.5 zoom running, just as
            // StopZoomAction above left pan and tilt untouched.
            rig.Ptz(CommandType.StopAction);
            Assert.Equal((0f, 0f, 0.5f), Velocity(rig));
        }

        [Fact]
        public void PtzCommand_WithAMissingParameter_IsAnInvalidParameter()
        {
            using var rig = Rig.Connected();

            Assert.Equal(StatusCode.InvalidParameter, rig.Ptz(CommandType.PtzContinousDirection, (ParameterType.HorizontalAngularSpeed, "50")).StatusCode);
            Assert.Equal(StatusCode.InvalidParameter, rig.Ptz(CommandType.PtzContinousZoom, (ParameterType.Speed, "50")).StatusCode);
            Assert.Equal(StatusCode.InvalidParameter, rig.Ptz(CommandType.ExecutePreset).StatusCode);
            // None of the rejected commands may move the camera.
            Assert.Equal((0f, 0f, 0f), Velocity(rig));
        }

        [Fact]
        public void Presets_AreStoredAsOmniNumber_GoneTo_AndDeleted()
        {
            using var rig = Rig.Connected(camera => camera.PTZNode.MaximumNumberOfPresets = 5);

            // Storing preset 7 twice must leave a single Omni7 after the shipped Entrance and
            // Parking; the limit of 5 leaves room for both stores.
            Assert.Equal(StatusCode.Success, Preset(rig, CommandType.RecallPresetPosition, 7).StatusCode);
            Assert.Equal(StatusCode.Success, Preset(rig, CommandType.RecallPresetPosition, 7).StatusCode);
            Assert.Equal(new[] { "Entrance", "Parking", "Omni7" }, CameraPresetNames(rig));

            Assert.Equal(StatusCode.Success, Preset(rig, CommandType.ExecutePreset, 7).StatusCode);
            // 100 is the token the camera gave Omni7, so host preset 7 is found by its name on the
            // camera.
            Assert.Contains("GotoPreset: moving to preset 100 (Omni7)", rig.CameraOutput.ToString());

            Assert.Equal(StatusCode.Success, Preset(rig, CommandType.DeletePreset, 7).StatusCode);
            Assert.Equal(new[] { "Entrance", "Parking" }, CameraPresetNames(rig));
        }

        [Fact]
        public void GoToPreset_AfterAPresetNamedOmniWithoutANumber_StillFindsTheNumberedOnes()
        {
            using var rig = Rig.Connected(camera => camera.Presets.AddRange(new[]
            {
                new OnvifServicesLatest.PTZPreset() { token = "3", Name = "OmniBus" },
                new OnvifServicesLatest.PTZPreset() { token = "4", Name = "Omni2" },
            }));

            // OmniBus comes before Omni2 and has no number after Omni; the lookup must pass over
            // it and still reach token 4.
            Assert.Equal(StatusCode.Success, Preset(rig, CommandType.ExecutePreset, 2).StatusCode);
            Assert.Contains("GotoPreset: moving to preset 4 (Omni2)", rig.CameraOutput.ToString());
        }

        [Fact]
        public void StorePreset_OnAFullCamera_FreesOneForeignPresetOnce()
        {
            using var roomAfterOne = Rig.Connected(camera => camera.PTZNode.MaximumNumberOfPresets = 2);
            using var stillFull = Rig.Connected(camera => camera.PTZNode.MaximumNumberOfPresets = 1);

            // With room for two and both shipped presets present, storing deletes one preset not
            // named Omni (Entrance) and then adds Omni1.
            Assert.Equal(StatusCode.Success, Preset(roomAfterOne, CommandType.RecallPresetPosition, 1).StatusCode);
            Assert.Equal(new[] { "Parking", "Omni1" }, CameraPresetNames(roomAfterOne));

            // With room for one, deleting Entrance still leaves the list full; no second preset is
            // deleted and the store fails, leaving Parking.
            OnCommand full = Preset(stillFull, CommandType.RecallPresetPosition, 1);
            Assert.Equal(StatusCode.Fail, full.StatusCode);
            Assert.Equal("Unable to set preset.", full.ErrorMessage);
            Assert.Equal(new[] { "Parking" }, CameraPresetNames(stillFull));
        }

        [Fact]
        public void GoToPreset_ThatTheCameraLost_AnswersOkAndForgetsIt()
        {
            using var rig = Rig.Connected();
            Preset(rig, CommandType.RecallPresetPosition, 3);
            rig.Camera.State.Presets.RemoveAll(p => p.Name == "Omni3");

            // Omni3 is gone from the camera, yet both calls succeed. Only one GotoPreset line is
            // logged, so the second call sends nothing for preset 3.
            Assert.Equal(StatusCode.Success, Preset(rig, CommandType.ExecutePreset, 3).StatusCode);
            Assert.Equal(StatusCode.Success, Preset(rig, CommandType.ExecutePreset, 3).StatusCode);
            Assert.Single(rig.CameraOutput.ToString().Split('\n'), line => line.StartsWith("GotoPreset"));
        }

        [Fact]
        public void StorePreset_WhileMoving_SaysThePtzIsMoving()
        {
            using var rig = Rig.Connected();
            // No stop is sent, so the zoom is still in progress when the store is tried.
            rig.Ptz(CommandType.PtzContinousZoom, (ParameterType.ZoomDirection, "tele"), (ParameterType.Speed, "30"));

            OnCommand response = Preset(rig, CommandType.RecallPresetPosition, 1);

            Assert.Equal(StatusCode.Fail, response.StatusCode);
            Assert.Contains("Cannot execute command while PTZ unit is moving.", response.ErrorMessage);
        }

        [Fact]
        public void AutoHome_SendsTheCameraHome_OrSaysThereIsNoHome()
        {
            using var rig = Rig.Connected();
            using var noHome = Rig.Connected(camera => camera.PTZNode.HomeSupported = false);

            Assert.Equal(StatusCode.Success, rig.Ptz(CommandType.PtzAutoHome).StatusCode);
            Assert.Contains("GotoHomePosition: moving home", rig.CameraOutput.ToString());
            Assert.Contains("No Home Position set.", noHome.Ptz(CommandType.PtzAutoHome).ErrorMessage);
        }
    }
}
