/*
 * Checks what creating the COM adapter does to process-wide networking settings, the driver
 * identity it reports, and Connect's answer when nothing listens on the port.
 */
using System.IO;
using System.Net;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using ONVIFCommunicationLayer;

namespace OnvifProfileSUnitDriver.Tests
{
    /// <summary>
    /// Runs in the non-parallel Process-wide collection because it writes ServicePointManager
    /// settings that other tests share.
    /// </summary>
    [Collection("Process-wide")]
    public class DriverStartTests
    {
        [Fact]
        public void CreatingTheAdapter_AppliesTheShippedConfiguration_OnlyRaisingTheLimitAndShorteningTheIdleTime()
        {
            new OnvifProfileSUnitDriverComAdapter();

            Assert.Equal(10, ClientBuilder.OnvifWCFSendTimeout);
            Assert.Equal(20, ServicePointManager.DefaultConnectionLimit);
            Assert.Equal(30000, ServicePointManager.MaxServicePointIdleTime);

            // A higher limit and a shorter idle time already in place must survive a second
            // adapter, because the adapter only raises the limit and only shortens the idle time.
            ServicePointManager.DefaultConnectionLimit = 50;
            ServicePointManager.MaxServicePointIdleTime = 1000;
            try
            {
                new OnvifProfileSUnitDriverComAdapter();

                Assert.Equal(50, ServicePointManager.DefaultConnectionLimit);
                Assert.Equal(1000, ServicePointManager.MaxServicePointIdleTime);
            }
            finally
            {
                // Restores the values the first adapter set, so later tests see the shipped
                // configuration.
                ServicePointManager.DefaultConnectionLimit = 20;
                ServicePointManager.MaxServicePointIdleTime = 30000;
            }
        }
    }

    public class DriverTests
    {
        [Fact]
        public void DriverInfo_NamesTheDriverAssemblyAndTheAdapterGuid()
        {
            var info = new OnvifProfileSUnitDriverInfo();

            info.GetDriverInfo(out string name, out string version, out string path);
            info.GetDriverGuid(out string driverGuid);
            info.GetDriverDiscoveryGuid(out string discoveryGuid);

            Assert.Equal("OnvifProfileSUnitDriver", name);
            Assert.Equal(typeof(OnvifProfileSUnitDriverComAdapter).Assembly.GetName().Version.ToString(), version);
            Assert.True(File.Exists(path));
            Assert.Equal("{3a6635a1-f918-4f0e-a0b8-defd51e779bb}", driverGuid);
            Assert.Null(discoveryGuid);
        }

        [Fact]
        public void Connect_ToAPortWhereNothingListens_AnswersAFailedResponse()
        {
            var adapter = new OnvifProfileSUnitDriverComAdapter();

            // FreePort releases the port before returning, so the connection finds no listener;
            // the adapter must answer with Fail and a message instead of throwing.
            var response = XmlInterfaceHelpers.Deserialize<OnConnectParams>(adapter.Connect(Rig.ConnectXml(Rig.FreePort())));

            Assert.Equal(StatusCode.Fail, response.StatusCode);
            Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
        }
    }
}
