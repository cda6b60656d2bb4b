/*
 * Connects ONVIF Profile S devices for a unit-driver framework, with COM-visible adapter and info
 * classes wrapped around the driver. The driver constructor loads driver and unit settings from
 * XML files beside the assembly, then adjusts process-wide HTTP and WCF limits from the driver
 * settings. Connect runs as a CCR iterator. It first establishes the connection and collects the
 * device's network interfaces, then derives a unit GUID from the first valid MAC address, or from
 * IP and port when there is none, and hands off to ProcessConnectResponse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Microsoft.Ccr.Core;
using ONVIFCommunicationLayer;
using ONVIFCommunicationLayer.ServiceWrappers;
using OnvifServicesLatest;
using UnitDriverBase;

namespace OnvifProfileSUnitDriver
{
    internal class OnvifProfileSUnitDriver : Genetec.UnitDrivers.Base.AbstractUnitDrivers.AbstractUnitDriver
    {
        public const string UnitDriverName = "OnvifProfileS";

        public OnvifProfileSUnitDriverConfiguration DriverConfig { get; set; }

        public OnvifProfileSUnitDriver()
        {
            // The driver settings must be loaded before the checks below, because they read
            // DriverConfig. On failure, defaults are substituted so DriverConfig is never null,
            // and the boolean result is ignored here.
            LoadDriverConfiguration(Path.Combine(GetSpecificDriverAssemblyPath(), "OnvifProfileSUnitDriverConfiguration.xml"));
            LoadUnitsConfiguration(Path.Combine(GetSpecificDriverAssemblyPath(), "OnvifProfileSUnitConfiguration.xml"));

            // This can only raise the default limit, never lower it. ServicePointManager settings
            // are process-wide, so they affect every HTTP connection in the process.
            if (DriverConfig.WCFConnectionLimit > ServicePointManager.DefaultConnectionLimit)
            {
                ServicePointManager.DefaultConnectionLimit = (int)DriverConfig.WCFConnectionLimit;
            }

            // This can only shorten the idle time. For example, with a configured 30000 ms against
            // a current 100000 ms, the value becomes 30000; a configured 200000 is ignored.
            if (DriverConfig.WCFMaxServicePointIdleTime < ServicePointManager.MaxServicePointIdleTime)
            {
                ServicePointManager.MaxServicePointIdleTime = DriverConfig.WCFMaxServicePointIdleTime;
            }

            // A zero or negative value keeps ClientBuilder's existing timeout. The setting is
            // static, so it applies to clients built afterwards.
            if (DriverConfig.WCFSendTimeout > 0)
            {
                ClientBuilder.OnvifWCFSendTimeout = DriverConfig.WCFSendTimeout;
            }
        }

        protected override uint GetDriverGuidDisambiguator()
        {
            return 0x4E; //ASCII character 'N'
        }

        public override string DriverName
        {
            get { return UnitDriverName; }
        }

        public override bool DriverCreatesCaps
        {
            get { return false; }
        }

        /// <summary>
        /// The optionnal argument is ignored. Each unit shares the driver's COM adapter and
        /// dispatcher queue.
        /// </summary>
        protected override Genetec.UnitDrivers.Base.AbstractUnits.AbstractUnit CreateUnit(Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.ConnectParams connectParams, Guid guid, object optionnal)
        {
            return new OnvifProfileSUnit(connectParams, guid, m_comAdapter, m_dispatcherQueue);
        }

        public override IEnumerator<ITask> Connect(Guid unitGuid, Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.ConnectParams connectParams, ResponseMsg responseMsg)
        {
            DebugTrace.Info(DriverName, unitGuid, "Connect: Entry.");

            var onvifConnectParams = new OnvifConnectParams(connectParams);

            NetworkInterface[] networkInterfaces = null;
            // Yielding the task makes Connect wait for the connection attempt. The delegate
            // captures networkInterfaces, so the local is filled only if EstablishConnection
            // invokes the callback.
            yield return new SafeIterativeTask(() => OnvifConnectionHelpers.EstablishConnection(
                                                                                 m_dispatcherQueue,
                                                                                 onvifConnectParams,
                                                                                 responseMsg,
                                                                                 delegate (NetworkInterface[] results)
                                                                                 {
                                                                                     networkInterfaces = results;
                                                                                 }));

            // When the response is not OK, Connect goes straight to the exit trace and leaves
            // responseMsg as the connection attempt left it.
            if (responseMsg.IsOk())
            {
                if (networkInterfaces != null && networkInterfaces.Any())
                {
                    Guid newUnitGuid;
                    // Null entries, entries without Info, and empty or invalid hardware addresses
                    // are skipped, and the first remaining interface wins.
                    var selectedNic = networkInterfaces.FirstOrDefault(nic => nic?.Info != null && !string.IsNullOrEmpty(nic.Info.HwAddress) && CommonGuidHelpers.IsValidMac(nic.Info.HwAddress));

                    if (selectedNic != null)
                    {
                        // The driver's disambiguator is passed along with the MAC, so the GUID
                        // depends on both.
                        newUnitGuid = CommonGuidHelpers.GenerateGuidFromMacAddr(GetDriverGuidDisambiguator(), selectedNic.Info.HwAddress);
                        DebugTrace.Info(DriverName, newUnitGuid, "MAC address: " + selectedNic.Info.HwAddress);
                        DebugTrace.Info(DriverName, newUnitGuid, "Guid: " + newUnitGuid);
                    }
                    else
                    {
                        // This fallback runs when no interface has a usable MAC. IPAddress.Parse
                        // throws a FormatException if IPv4 is not a parseable address, which would
                        // end the iterator.
                        newUnitGuid = CommonGuidHelpers.GenerateGuidFromIpAddrAndPort(GetDriverGuidDisambiguator(), IPAddress.Parse(onvifConnectParams.IPv4), onvifConnectParams.ControlPort);
                        DebugTrace.Warning(DriverName, newUnitGuid, "No MAC address could be found.");
                        DebugTrace.Info(DriverName, newUnitGuid, "Guid: " + newUnitGuid);
                    }

                    // Both the caller's unitGuid and the derived newUnitGuid are passed, so
                    // ProcessConnectResponse can relate the requested unit to the device's
                    // identity.
                    yield return new SafeIterativeTask(() => ProcessConnectResponse(unitGuid, onvifConnectParams, responseMsg, newUnitGuid, onvifConnectParams.ModelName));
                }
                else
                {
                    // A null or empty interface array is reported as an error instead of producing
                    // a GUID.
                    responseMsg.SetErrorInfo(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.StatusCode.UnitNotConnectableFromCurrentSystem,"No network interface returned from " + onvifConnectParams.IPv4);
                }
            }

            DebugTrace.Info(DriverName, unitGuid, "Connect: Exit.");
        }

        /// <summary>
        /// Any exception, such as a missing file or malformed XML, is swallowed and replaced by a
        /// default configuration. The result is true only when deserialization succeeded.
        /// </summary>
        private bool LoadDriverConfiguration(string xmlFileName)
        {
            try
            {
                DriverConfig = Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.XmlInterfaceHelpers.Deserialize<OnvifProfileSUnitDriverConfiguration>(File.ReadAllText(xmlFileName));
            }
            catch (Exception)
            {
                DriverConfig = new OnvifProfileSUnitDriverConfiguration();
                return false;
            }

            return true;
        }
    }

    [ComVisible(true)]
    [Guid("3a6635a1-f918-4f0e-a0b8-defd51e779bb")]
    [ComSourceInterfaces(typeof(Genetec.DeviceIntegration.UnitDrivers.Interfaces.ComInterface.IUnitDriverEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(Genetec.DeviceIntegration.UnitDrivers.Interfaces.ComInterface.IUnitDriverComAdapter))]
    [Obfuscation(Exclude = true,ApplyToMembers=true,StripAfterObfuscation = true)]
    public class OnvifProfileSUnitDriverComAdapter : Genetec.UnitDrivers.Base.ComAdapters.UnitDriverComAdapter
    {
        public OnvifProfileSUnitDriverComAdapter()
            : base(new OnvifProfileSUnitDriver())
        {
            // The driver created in the base call is initialized with this adapter and its
            // dispatcher queue, so the driver can raise events through the adapter.
            m_driver.Init(this, m_dispatcherQueue);
        }
    }

    [ComVisible(true)]
    [Guid("e27b0af6-2516-4154-9c20-50e25678fa16")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(Genetec.DeviceIntegration.UnitDrivers.Interfaces.ComInterface.IUnitDriverInfo))]
    [Obfuscation(Exclude = true, ApplyToMembers = true,StripAfterObfuscation = true)]
    public class OnvifProfileSUnitDriverInfo : AbstractUnitDriverInfo
    {
        public OnvifProfileSUnitDriverInfo()
        {
            // This identifier is separate from the driver GUID reported below.
            m_driverIdGuid = new Guid("{542B93F5-E149-4CA2-BD7D-F5DAB3EB0E92}");
        }

        #region IUnitDriverInfo Members

        public override void GetDriverInfo(out string driverName, out string version, out string path)
        {
           base.InternalGetDriverInfo(out driverName,out version,out path);
        }

        public override void GetDriverGuid(out string driverGuid)
        {
            // The "B" format gives the adapter's COM GUID wrapped in braces, not m_driverIdGuid.
            driverGuid = typeof(OnvifProfileSUnitDriverComAdapter).GUID.ToString("B");
        }

        public override void GetDriverDiscoveryGuid(out string discoveryGuid)
        {
            // No discovery GUID is reported; callers receive null.
            discoveryGuid = null;
        }

        #endregion
    }
}
