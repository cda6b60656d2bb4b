// The host's part, and no more: it creates the driver's two COM classes itself, as the host would,
// reads one request a line from standard input and prints each answer.
//   info | connect <ConnectParams>...</ConnectParams> | caps | setconfig <SetConfigParams>...</SetConfigParams>
//   | command <Command>...</Command> | disconnect
using System;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using OnvifProfileSUnitDriver;

var driverInfo = new OnvifProfileSUnitDriverInfo();
var adapter = new OnvifProfileSUnitDriverComAdapter();
string unitGuid = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] parts = line.Trim().Split(' ', 2);
    string xml = parts.Length > 1 ? parts[1] : "";
    switch (parts[0])
    {
        case "":
            break;
        case "info":
            driverInfo.GetDriverInfo(out string name, out string version, out string path);
            driverInfo.GetDriverGuid(out string driverGuid);
            driverInfo.GetDriverDiscoveryGuid(out string discoveryGuid);
            Console.WriteLine($"name {name}, version {version}, path {path}, driver Guid {driverGuid}, discovery Guid {discoveryGuid ?? "none"}");
            break;
        case "connect":
            string response = adapter.Connect(xml);
            Console.WriteLine(response);
            unitGuid = XmlInterfaceHelpers.Deserialize<OnConnectParams>(response).UnitGuid.ToString();
            break;
        case "caps":
            Console.WriteLine(adapter.GetCapabilities(unitGuid));
            break;
        case "setconfig":
            Console.WriteLine(adapter.SetConfig(unitGuid, xml));
            break;
        case "command":
            Console.WriteLine(adapter.SendCommand(unitGuid, xml));
            break;
        case "disconnect":
            Console.WriteLine(adapter.Disconnect(unitGuid));
            break;
        default:
            Console.WriteLine($"Unknown line: {line}");
            break;
    }
}
