global using Enums = Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
