// Stand-in for the vendor's ONVIFCommunicationLayer: the device, media and PTZ clients (one ...Ccr
// method per call the driver makes), the connection helpers and the fault helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Microsoft.Ccr.Core;
using ONVIFCommunicationLayer.Device;
using ONVIFCommunicationLayer.ServiceWrappers;
using OnvifServicesLatest;
using OnvifServicesLatest.Device;
using OnvifServicesLatest.Media;
using OnvifServicesLatest.PTZ;
using UnitDriverBase;

namespace ONVIFCommunicationLayer
{
    public static class OnvifConnectionHelpers
    {
        public static string BuildDeviceServiceAddress(ConnectParams connectParams)
        {
            return $"http://{connectParams.IPv4}:{connectParams.ControlPort}/onvif/device_service";
        }

        /// <summary>
        /// With a UsernameToken, reads the camera clock into TimeDiff first; then reads the network
        /// interfaces and hands them to the handler. A failure goes into responseMsg.
        /// </summary>
        public static IEnumerator<ITask> EstablishConnection(DispatcherQueue dispatcherQueue, OnvifConnectParams connectParams, ResponseMsg responseMsg, Handler<NetworkInterface[]> handler)
        {
            DebugTrace.Info("OnvifConnectionHelpers", Guid.Empty, "EstablishConnection: Entry.");
            using (var deviceService = new DeviceClientCcr(dispatcherQueue, connectParams, BuildDeviceServiceAddress(connectParams)))
            {
                if (connectParams.AuthMethod == AuthenticationMethod.UsernameToken)
                {
                    yield return deviceService.GetSystemDateAndTimeCcr(new GetSystemDateAndTime()).Choice(
                        result =>
                        {
                            DateTime? cameraUtc = ServiceHelper.ConvertOnvifDateTimeToSystemDateTime(result?.SystemDateAndTime?.UTCDateTime);
                            connectParams.TimeDiff = cameraUtc.HasValue ? cameraUtc.Value - DateTime.UtcNow : TimeSpan.Zero;
                        },
                        exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));
                }

                NetworkInterface[] networkInterfaces = null;
                if (responseMsg.IsOk())
                {
                    yield return deviceService.GetNetworkInterfacesCcr(new GetNetworkInterfaces()).Choice(
                        result => networkInterfaces = result,
                        exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));
                }
                if (responseMsg.IsOk())
                {
                    handler(networkInterfaces);
                }
            }
            DebugTrace.Info("OnvifConnectionHelpers", Guid.Empty, "EstablishConnection: Exit.");
        }
    }
}

namespace ONVIFCommunicationLayer.ServiceWrappers
{
    public static class SoapFaultHelper
    {
        public static void HandleServiceException(ResponseMsg responseMsg, Exception exception)
        {
            responseMsg.Exception = exception;
            responseMsg.SetErrorInfo(StatusCode.Fail, exception.Message);
        }

        /// <summary>
        /// True when the exception is a SOAP fault with one of the subcodes, prefix aside.
        /// </summary>
        public static bool IsSoapFaultOfExpectedType(Exception exception, string[] subcodes)
        {
            return exception is SoapFaultException fault
                && fault.Subcodes.Any(code => code != null && subcodes.Contains(code.Substring(code.IndexOf(':') + 1)));
        }
    }

    public static class ServiceHelper
    {
        /// <summary>
        /// Null when the ONVIF date-time is missing or not a valid date.
        /// </summary>
        public static DateTime? ConvertOnvifDateTimeToSystemDateTime(OnvifDateTime onvifDateTime)
        {
            if (onvifDateTime?.Date == null || onvifDateTime.Time == null)
            {
                return null;
            }
            try
            {
                return new DateTime(onvifDateTime.Date.Year, onvifDateTime.Date.Month, onvifDateTime.Date.Day,
                    onvifDateTime.Time.Hour, onvifDateTime.Time.Minute, onvifDateTime.Time.Second, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}

namespace ONVIFCommunicationLayer.Device
{
    public class DeviceClientCcr : OnvifClientCcr
    {
        public DeviceClientCcr(DispatcherQueue dispatcherQueue, OnvifConnectParams connectParams, string address)
            : base(connectParams, address, OnvifNamespaces.Device)
        {
        }

        public PortSet<GetCapabilitiesResponse, Exception> GetCapabilitiesCcr(CapabilityCategory category)
        {
            return Call(new GetCapabilities() { Category = new[] { category } }, (GetCapabilitiesResponse response) => response);
        }

        public PortSet<NetworkInterface[], Exception> GetNetworkInterfacesCcr(GetNetworkInterfaces request)
        {
            return Call(request, (GetNetworkInterfacesResponse response) => response.NetworkInterfaces);
        }

        public PortSet<SetNetworkInterfacesResponse, Exception> SetNetworkInterfacesCcr(SetNetworkInterfaces request)
        {
            return Call(request, (SetNetworkInterfacesResponse response) => response);
        }

        public PortSet<GetNetworkDefaultGatewayResponse, Exception> GetNetworkDefaultGatewayCcr(GetNetworkDefaultGateway request)
        {
            return Call(request, (GetNetworkDefaultGatewayResponse response) => response);
        }

        public PortSet<SetNetworkDefaultGatewayResponse, Exception> SetNetworkDefaultGatewayCcr(SetNetworkDefaultGateway request)
        {
            return Call(request, (SetNetworkDefaultGatewayResponse response) => response);
        }

        public PortSet<GetDeviceInformationResponse, Exception> GetDeviceInformationCcr(GetDeviceInformation request)
        {
            return Call(request, (GetDeviceInformationResponse response) => response);
        }

        public PortSet<GetSystemDateAndTimeResponse, Exception> GetSystemDateAndTimeCcr(GetSystemDateAndTime request)
        {
            return Call(request, (GetSystemDateAndTimeResponse response) => response);
        }

        public PortSet<SystemRebootResponse, Exception> SystemRebootCcr(SystemReboot request)
        {
            return Call(request, (SystemRebootResponse response) => response);
        }
    }
}

namespace ONVIFCommunicationLayer.Media
{
    public class MediaClientCcr : OnvifClientCcr
    {
        public MediaClientCcr(DispatcherQueue dispatcherQueue, OnvifConnectParams connectParams, string address)
            : base(connectParams, address, OnvifNamespaces.Media)
        {
        }

        public PortSet<Profile[], Exception> GetProfilesCcr(GetProfiles request)
        {
            return Call(request, (GetProfilesResponse response) => response.Profiles);
        }

        public PortSet<GetGuaranteedNumberOfVideoEncoderInstancesResponse, Exception> GetGuaranteedNumberOfVideoEncoderInstancesCcr(GetGuaranteedNumberOfVideoEncoderInstances request)
        {
            return Call(request, (GetGuaranteedNumberOfVideoEncoderInstancesResponse response) => response);
        }

        public PortSet<GetVideoEncoderConfigurationOptionsResponse, Exception> GetVideoEncoderConfigurationOptionsCcr(GetVideoEncoderConfigurationOptions request)
        {
            return Call(request, (GetVideoEncoderConfigurationOptionsResponse response) => response);
        }

        public PortSet<SetVideoEncoderConfigurationResponse, Exception> SetVideoEncoderConfigurationCcr(SetVideoEncoderConfiguration request)
        {
            return Call(request, (SetVideoEncoderConfigurationResponse response) => response);
        }

        public PortSet<GetStreamUriResponse, Exception> GetStreamUriCcr(GetStreamUri request)
        {
            return Call(request, (GetStreamUriResponse response) => response);
        }
    }
}

namespace ONVIFCommunicationLayer.PTZ
{
    public class PTZClientCcr : OnvifClientCcr
    {
        public PTZClientCcr(DispatcherQueue dispatcherQueue, OnvifConnectParams connectParams, string address)
            : base(connectParams, address, OnvifNamespaces.PTZ)
        {
        }

        public PortSet<GetNodeResponse, Exception> GetNodeCcr(GetNode request)
        {
            return Call(request, (GetNodeResponse response) => response);
        }

        public PortSet<PTZPreset[], Exception> GetPresetsCcr(GetPresets request)
        {
            return Call(request, (GetPresetsResponse response) => response.Preset);
        }

        public PortSet<ContinuousMoveResponse, Exception> ContinuousMoveCcr(ContinuousMove request)
        {
            return Call(request, (ContinuousMoveResponse response) => response);
        }

        public PortSet<StopResponse, Exception> StopCcr(Stop request)
        {
            return Call(request, (StopResponse response) => response);
        }

        public PortSet<SetPresetResponse, Exception> SetPresetCcr(SetPreset request)
        {
            return Call(request, (SetPresetResponse response) => response);
        }

        public PortSet<GotoPresetResponse, Exception> GotoPresetCcr(GotoPreset request)
        {
            return Call(request, (GotoPresetResponse response) => response);
        }

        public PortSet<RemovePresetResponse, Exception> RemovePresetCcr(RemovePreset request)
        {
            return Call(request, (RemovePresetResponse response) => response);
        }

        public PortSet<GotoHomePositionResponse, Exception> GotoHomePositionCcr(GotoHomePosition request)
        {
            return Call(request, (GotoHomePositionResponse response) => response);
        }
    }
}
