// Stand-in for the SDK's Genetec.UnitDrivers.Base.AbstractUnitDrivers and ComAdapters: the driver
// base class that owns the units and serves each request, and the COM adapter the host calls.
using System;
using System.Collections.Generic;
using System.IO;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.ComInterface;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitDrivers.Base.AbstractUnits;
using Microsoft.Ccr.Core;
using UnitDriverBase;

namespace Genetec.UnitDrivers.Base.AbstractUnitDrivers
{
    public abstract class AbstractUnitDriver
    {
        protected IUnitDriverCallbacks m_comAdapter;
        protected DispatcherQueue m_dispatcherQueue;

        private readonly Dictionary<Guid, AbstractUnit> m_units = new Dictionary<Guid, AbstractUnit>();
        private EntityCapsConfiguration m_unitsConfiguration;

        public abstract string DriverName { get; }

        /// <summary>
        /// False: each unit builds its own caps. True: the caps come from the units configuration alone.
        /// </summary>
        public abstract bool DriverCreatesCaps { get; }

        public void Init(IUnitDriverCallbacks comAdapter, DispatcherQueue dispatcherQueue)
        {
            m_comAdapter = comAdapter;
            m_dispatcherQueue = dispatcherQueue;
        }

        protected abstract uint GetDriverGuidDisambiguator();

        protected abstract AbstractUnit CreateUnit(ConnectParams connectParams, Guid guid, object optionnal);

        public abstract IEnumerator<ITask> Connect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg);

        /// <summary>
        /// The folder of the concrete driver's assembly.
        /// </summary>
        protected string GetSpecificDriverAssemblyPath()
        {
            return Path.GetDirectoryName(GetType().Assembly.Location);
        }

        protected void LoadUnitsConfiguration(string xmlFileName)
        {
            try
            {
                m_unitsConfiguration = XmlInterfaceHelpers.Deserialize<EntityCapsConfiguration>(File.ReadAllText(xmlFileName));
            }
            catch (Exception exception)
            {
                DebugTrace.Error(DriverName, Guid.Empty, "Unable to load the units configuration ", xmlFileName, ": ", exception.Message);
            }
        }

        /// <summary>
        /// Creates the unit under its stable Guid, replacing (and disposing) one already there, and
        /// answers the connect request with that Guid.
        /// </summary>
        protected IEnumerator<ITask> ProcessConnectResponse(Guid tempGuid, ConnectParams connectParams, ResponseMsg responseMsg, Guid unitGuid, string modelName)
        {
            DebugTrace.Info(DriverName, unitGuid, "ProcessConnectResponse: Entry.");
            AbstractUnit unit = CreateUnit(connectParams, unitGuid, null);
            if (m_units.TryGetValue(unitGuid, out AbstractUnit previous))
            {
                previous.Dispose();
            }
            m_units[unitGuid] = unit;

            responseMsg.UnitGuid = unitGuid;
            ((OnConnectParams)responseMsg.ResponseParams).UnitGuid = unitGuid;
            DebugTrace.Info(DriverName, unitGuid, $"ProcessConnectResponse: Exit. Model {modelName}, request {tempGuid}.");
            yield break;
        }

        public IEnumerator<ITask> GetCapabilities(ResponseMsg responseMsg)
        {
            AbstractUnit unit = FindUnit(responseMsg);
            if (unit == null)
            {
                yield break;
            }

            // The unit edits the configuration as a working copy. Its request runs inline, so an
            // exception reaches the adapter and fails the response.
            unit.CapsBuilder.Configuration = new EntityCapsConfiguration(m_unitsConfiguration);
            if (DriverCreatesCaps)
            {
                unit.Caps = unit.CapsBuilder.BuildEntityCaps(unit.UnitGuid, EntityCapsBuilder.GuidScheme.Python20GUID, unit.ConnectParams);
            }
            else
            {
                IEnumerator<ITask> request = unit.GetCapabilities(responseMsg);
                while (request.MoveNext())
                {
                    yield return request.Current;
                }
            }
            ((OnGetCapabilities)responseMsg.ResponseParams).Caps = unit.Caps;
        }

        public IEnumerator<ITask> SetConfig(ResponseMsg responseMsg, SetConfigParams setConfigParams)
        {
            AbstractUnit unit = FindUnit(responseMsg);
            return unit == null ? Nothing() : unit.DoSetConfig(responseMsg, setConfigParams);
        }

        public IEnumerator<ITask> SendCommand(ResponseMsg responseMsg, Command command)
        {
            AbstractUnit unit = FindUnit(responseMsg);
            if (unit == null)
            {
                return Nothing();
            }

            switch (command.CommandType)
            {
                case CommandType.GetStreamUri:
                    return unit.DoSendCommand_GetStreamUri(responseMsg, command);
                case CommandType.Ping:
                    return unit.DoSendCommand_Ping(responseMsg, command);
                case CommandType.RebootUnit:
                    return unit.DoSendCommand_RebootUnit(responseMsg, command);
                default:
                    return unit.DoSendCommand_Ptz(responseMsg, command);
            }
        }

        public IEnumerator<ITask> Disconnect(ResponseMsg responseMsg)
        {
            AbstractUnit unit = FindUnit(responseMsg);
            if (unit != null)
            {
                m_units.Remove(unit.UnitGuid);
                unit.Dispose();
            }
            return Nothing();
        }

        private AbstractUnit FindUnit(ResponseMsg responseMsg)
        {
            if (m_units.TryGetValue(responseMsg.UnitGuid, out AbstractUnit unit))
            {
                return unit;
            }
            responseMsg.SetErrorInfo(StatusCode.Fail, $"Unit {responseMsg.UnitGuid} is not connected.");
            return null;
        }

        private static IEnumerator<ITask> Nothing()
        {
            yield break;
        }
    }
}

namespace Genetec.UnitDrivers.Base.ComAdapters
{
    using Genetec.UnitDrivers.Base.AbstractUnitDrivers;

    public class UnitDriverComAdapter : IUnitDriverComAdapter, IUnitDriverCallbacks
    {
        protected readonly AbstractUnitDriver m_driver;
        protected readonly DispatcherQueue m_dispatcherQueue;

        public UnitDriverComAdapter(AbstractUnitDriver driver)
        {
            m_driver = driver;
            m_dispatcherQueue = new DispatcherQueue();
        }

        public string Connect(string connectParamsXml)
        {
            return Serve(Guid.NewGuid().ToString(), new OnConnectParams(),
                responseMsg => m_driver.Connect(responseMsg.UnitGuid, XmlInterfaceHelpers.Deserialize<ConnectParams>(connectParamsXml), responseMsg));
        }

        public string GetCapabilities(string unitGuid)
        {
            return Serve(unitGuid, new OnGetCapabilities(), m_driver.GetCapabilities);
        }

        public string SetConfig(string unitGuid, string setConfigParamsXml)
        {
            return Serve(unitGuid, new OnSetConfigParams(),
                responseMsg => m_driver.SetConfig(responseMsg, XmlInterfaceHelpers.Deserialize<SetConfigParams>(setConfigParamsXml)));
        }

        public string SendCommand(string unitGuid, string commandXml)
        {
            return Serve(unitGuid, new OnCommand(),
                responseMsg => m_driver.SendCommand(responseMsg, XmlInterfaceHelpers.Deserialize<Command>(commandXml)));
        }

        public string Disconnect(string unitGuid)
        {
            return Serve(unitGuid, new ResponseParams(), m_driver.Disconnect);
        }

        /// <summary>
        /// Runs the request on the queue to its end. An exception becomes a failed response that
        /// carries its message.
        /// </summary>
        private string Serve(string unitGuid, ResponseParams responseParams, Func<ResponseMsg, IEnumerator<ITask>> request)
        {
            Guid.TryParse(unitGuid, out Guid guid);
            var responseMsg = new ResponseMsg(guid, responseParams);
            try
            {
                m_dispatcherQueue.Run(() => request(responseMsg));
            }
            catch (Exception exception)
            {
                responseMsg.Exception = exception;
                responseMsg.SetErrorInfo(StatusCode.Fail, exception.Message);
            }
            return XmlInterfaceHelpers.Serialize(responseMsg.ResponseParams);
        }
    }
}
