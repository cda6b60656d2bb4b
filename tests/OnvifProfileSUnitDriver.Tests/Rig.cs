/*
 * Builds one test camera server and one driver COM adapter per test and wraps the requests tests
 * send. A Rig loads camera.xml, lets the test edit the state, starts the server on a free loopback
 * port and records its output. Connect stores the unit Guid later requests use, and ReadCaps
 * stores the tree that Entity and Ptz search; Connected runs them in that order. Dispose
 * disconnects the adapter before stopping the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Camera;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using OnvifProfileSUnitDriver;

namespace OnvifProfileSUnitDriver.Tests
{
    /// <summary>
    /// Tests that change or read process-wide state (standard error, connection settings) run alone.
    /// </summary>
    [CollectionDefinition("Process-wide", DisableParallelization = true)]
    public class ProcessWideCollection
    {
    }

    /// <summary>
    /// A camera stand-in on a free loopback port and the driver's COM adapter, created as the host
    /// creates it.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public CameraServer Camera { get; }
        /// <summary>
        /// Server output lands here through a synchronized writer, so tests can search it for the
        /// commands the camera received.
        /// </summary>
        public readonly StringWriter CameraOutput = new StringWriter();
        public readonly OnvifProfileSUnitDriverComAdapter Adapter = new OnvifProfileSUnitDriverComAdapter();
        public int Port { get; }
        /// <summary>
        /// Null until Connect runs; it is passed as the unit id to every later adapter call.
        /// </summary>
        public string UnitGuid;
        public EntityCaps Caps;

        public Rig(Action<CameraState> change = null)
        {
            CameraState state = ShippedCamera();
            // The change runs before the server starts, so the camera serves the edited state from
            // its first request.
            change?.Invoke(state);
            // Another test may take the free port first: then another one is tried.
            for (int attempt = 0; Camera == null; attempt++)
            {
                Port = FreePort();
                // Only an HttpListenerException on attempts 0 to 4 is swallowed; a sixth failure
                // or any other exception leaves the constructor.
                try
                {
                    var camera = new CameraServer(state, Port) { Output = TextWriter.Synchronized(CameraOutput) };
                    camera.Start();
                    Camera = camera;
                }
                catch (HttpListenerException) when (attempt < 5)
                {
                }
            }
        }

        public static CameraState ShippedCamera()
        {
            return CameraState.Load(Path.Combine(AppContext.BaseDirectory, "camera.xml"));
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener stops at once, so the port is
            // free but not reserved, which is why the constructor retries.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The default credentials are those the shipped camera accepts; the wrong-password test
        /// passes another.
        /// </summary>
        public static string ConnectXml(int port, string username = "admin", string password = "camera-pass")
        {
            return XmlInterfaceHelpers.Serialize(new ConnectParams() { IPv4 = "127.0.0.1", ControlPort = port, Username = username, Password = password });
        }

        public OnConnectParams Connect(string username = "admin", string password = "camera-pass")
        {
            var response = XmlInterfaceHelpers.Deserialize<OnConnectParams>(Adapter.Connect(ConnectXml(Port, username, password)));
            // Stored even when Connect fails, so later calls then use whatever Guid the failed
            // response carries.
            UnitGuid = response.UnitGuid.ToString();
            return response;
        }

        public OnGetCapabilities ReadCaps()
        {
            var response = XmlInterfaceHelpers.Deserialize<OnGetCapabilities>(Adapter.GetCapabilities(UnitGuid));
            Caps = response.Caps;
            return response;
        }

        /// <summary>
        /// Connects and reads the capabilities, as the host does before any other request.
        /// </summary>
        public static Rig Connected(Action<CameraState> change = null)
        {
            var rig = new Rig(change);
            Assert.Equal(StatusCode.Success, rig.Connect().StatusCode);
            Assert.Equal(StatusCode.Success, rig.ReadCaps().StatusCode);
            return rig;
        }

        public EntityCaps Entity(EntityType type)
        {
            // Each direct sub-entity is checked before its own children, and the first match wins,
            // with null when none matches. Caps must already be set by ReadCaps.
            return Caps.SubEntitiesCaps.SelectMany(e => e.SubEntitiesCaps.Prepend(e)).FirstOrDefault(e => e.Type == type);
        }

        public OnSetConfigParams SetConfig(Guid entity, params (ParameterType, string)[] pairs)
        {
            var request = new SetConfigParams() { EntityGuid = entity, Params = Pairs(pairs) };
            return XmlInterfaceHelpers.Deserialize<OnSetConfigParams>(Adapter.SetConfig(UnitGuid, XmlInterfaceHelpers.Serialize(request)));
        }

        public OnCommand Command(CommandType type, Guid entity, params (ParameterType, string)[] pairs)
        {
            var request = new Command() { CommandType = type, EntityGuid = entity, Params = Pairs(pairs) };
            return XmlInterfaceHelpers.Deserialize<OnCommand>(Adapter.SendCommand(UnitGuid, XmlInterfaceHelpers.Serialize(request)));
        }

        public OnCommand Ptz(CommandType type, params (ParameterType, string)[] pairs)
        {
            // Throws when the unit has no PTZ entity, because Entity then returns null.
            return Command(type, Entity(EntityType.Ptz).Guid, pairs);
        }

        private static ParamValuePairContainer Pairs((ParameterType, string)[] pairs)
        {
            var container = new ParamValuePairContainer();
            container.AddRange(pairs.Select(p => new ParamValuePair() { ParamEnum = p.Item1, Value = p.Item2 }));
            return container;
        }

        public void Dispose()
        {
            Adapter.Disconnect(UnitGuid);
            Camera.Dispose();
        }
    }
}
