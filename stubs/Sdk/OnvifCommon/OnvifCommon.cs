// Stand-in for the vendor's OnvifCommon library: streaming capabilities, and the helpers that turn
// host parameters into ONVIF configurations and ONVIF options into host capabilities.
using System;
using System.Linq;
using System.Net;
using System.Numerics;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using OnvifServicesLatest;
using UnitDriverBase;

namespace OnvifCommon
{
    public class StreamingCapabilities
    {
        public bool IsRtpMulticastSupported { get; set; }

        public bool IsRtpTcpSupported { get; set; }

        public bool IsRtpRtspTcpSupported { get; set; }
    }

    public static class OnvifDeviceHelpers
    {
        /// <summary>
        /// DHCP, address and mask (as a prefix length) from the params; the rest from the current
        /// interface.
        /// </summary>
        public static NetworkInterfaceSetConfiguration BuildNetworkInterfaceSetConfiguration(SetConfigParams setConfigParams, NetworkInterface current, bool ipv4Enabled)
        {
            IPv4Configuration config = current.IPv4.Config;
            PrefixedIPv4Address address = config.Manual?.FirstOrDefault() ?? config.FromDHCP ?? new PrefixedIPv4Address();
            var manual = new PrefixedIPv4Address() { Address = address.Address, PrefixLength = address.PrefixLength };
            bool dhcp = config.DHCP;

            foreach (ParamValuePair param in setConfigParams.Params)
            {
                switch (param.ParamEnum)
                {
                    case ParameterType.NetworkEnableDhcp:
                        dhcp = bool.Parse(param.Value);
                        break;
                    case ParameterType.NetworkIpAddress:
                        manual.Address = param.Value;
                        break;
                    case ParameterType.NetworkSubnetMask:
                        manual.PrefixLength = BitOperations.PopCount(BitConverter.ToUInt32(IPAddress.Parse(param.Value).GetAddressBytes()));
                        break;
                }
            }

            return new NetworkInterfaceSetConfiguration()
            {
                Enabled = current.Enabled,
                IPv4 = new IPv4NetworkInterfaceSetConfiguration() { Enabled = ipv4Enabled, DHCP = dhcp, Manual = new[] { manual } },
            };
        }
    }
}

namespace OnvifCommon.Media
{
    public static class OnvifMediaHelpers
    {
        /// <summary>
        /// Fills the stream template from the profile and the camera's options; null when there is
        /// no template.
        /// </summary>
        public static EntityCapsConfiguration BuildVideoStreamCaps(Profile profile, VideoEncoderConfigurationOptions options,
            EntityCapsConfiguration streamTemplate, int streamId, StreamingCapabilities streamingCapabilities)
        {
            if (streamTemplate == null)
            {
                return null;
            }

            streamTemplate.Capabilities.UpdateOrAdd(ParameterType.StreamId, streamId);
            streamTemplate.InternalCapabilities.UpdateOrAdd(ParameterType.InternalProfileSToken, profile.token);
            if (options?.QualityRange != null)
            {
                streamTemplate.InternalCapabilities.UpdateOrAdd(ParameterType.InternalMinQuality, options.QualityRange.Min);
                streamTemplate.InternalCapabilities.UpdateOrAdd(ParameterType.InternalMaxQuality, options.QualityRange.Max);
            }

            JpegOptions encodingOptions = GetEncodingOptions(options, profile.VideoEncoderConfiguration.Encoding);
            if (encodingOptions?.ResolutionsAvailable != null)
            {
                streamTemplate.Capabilities.UpdateOrAdd(ParameterType.StreamAvailableResolutions,
                    string.Join(",", encodingOptions.ResolutionsAvailable.Select(resolution => $"{resolution.Width}x{resolution.Height}")));
            }

            if (!streamingCapabilities.IsRtpMulticastSupported)
            {
                RemoveAudioConnectionType(streamTemplate.Capabilities, "multicast_udp");
            }
            if (!streamingCapabilities.IsRtpRtspTcpSupported)
            {
                RemoveAudioConnectionType(streamTemplate.Capabilities, "rtsp_tcp");
            }
            return streamTemplate;
        }

        public static int GetMinQuality(ParamValuePairContainer internalCapabilities)
        {
            return GetInt(internalCapabilities, ParameterType.InternalMinQuality, 0);
        }

        public static int GetMaxQuality(ParamValuePairContainer internalCapabilities)
        {
            return GetInt(internalCapabilities, ParameterType.InternalMaxQuality, 100);
        }

        private static int GetInt(ParamValuePairContainer pairs, ParameterType paramEnum, int value)
        {
            pairs.GetPairOfType(paramEnum)?.TryGetIntValue(ref value);
            return value;
        }

        /// <summary>
        /// Drops one entry of the comma-separated connection-types list.
        /// </summary>
        public static void RemoveAudioConnectionType(ParamValuePairContainer capabilities, string connectionType)
        {
            ParamValuePair pair = capabilities.GetPairOfType(ParameterType.ConnectionTypes);
            if (pair != null)
            {
                pair.Value = string.Join(",", pair.Value.Split(',').Where(type => type != connectionType));
            }
        }

        /// <summary>
        /// ONVIF gives kbit/s and kHz (64, 8); a value of 1000 or more is already in units.
        /// </summary>
        public static int GetRateMultiplicationFactor(int rate)
        {
            return rate < 1000 ? 1000 : 1;
        }

        public static int UnitToOmnicastSampleRate(int rate, int multiplicationFactor)
        {
            return rate * multiplicationFactor;
        }

        /// <summary>
        /// Applies the stream params to the configuration; true when one of them changed it.
        /// </summary>
        public static bool BuildVideoEncoderConfiguration(EntityCaps streamCaps, SetConfigParams setConfigParams, ref VideoEncoderConfiguration vec)
        {
            bool changed = false;
            foreach (ParamValuePair param in setConfigParams.Params)
            {
                int value = 0;
                if (param.ParamEnum == ParameterType.StreamResolution)
                {
                    string[] size = param.Value.Split('x');
                    vec.Resolution = new VideoResolution() { Width = int.Parse(size[0]), Height = int.Parse(size[1]) };
                    changed = true;
                    continue;
                }
                if (!param.TryGetIntValue(ref value))
                {
                    continue;
                }

                switch (param.ParamEnum)
                {
                    case ParameterType.StreamFrameRate:
                        (vec.RateControl ??= new VideoRateControl()).FrameRateLimit = value;
                        break;
                    case ParameterType.StreamBitRateMax:
                        (vec.RateControl ??= new VideoRateControl()).BitrateLimit = param.Value;
                        break;
                    case ParameterType.StreamQuality:
                        vec.Quality = MsgHelpers.ConvertExtensionRangeToDriverRangeValue(0f, 100f,
                            GetMinQuality(streamCaps.InternalParams), GetMaxQuality(streamCaps.InternalParams), value);
                        break;
                    case ParameterType.VtiStreamKeyFrameInterval when vec.H264 != null || vec.MPEG4 != null:
                        SetGovLength(vec, value);
                        break;
                    default:
                        continue;
                }
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Brings quality, frame rate and GOV length into the options' ranges, and the resolution
        /// to the closest one available.
        /// </summary>
        public static void CapVECAccordingToVECOptions(VideoEncoderConfigurationOptions options, ref VideoEncoderConfiguration vec)
        {
            if (options.QualityRange != null)
            {
                vec.Quality = Math.Clamp(vec.Quality, options.QualityRange.Min, options.QualityRange.Max);
            }

            JpegOptions encodingOptions = GetEncodingOptions(options, vec.Encoding);
            if (encodingOptions == null)
            {
                return;
            }
            if (encodingOptions.FrameRateRange != null && vec.RateControl != null)
            {
                vec.RateControl.FrameRateLimit = Math.Clamp(vec.RateControl.FrameRateLimit, encodingOptions.FrameRateRange.Min, encodingOptions.FrameRateRange.Max);
            }
            if (encodingOptions is Mpeg4Options govOptions && govOptions.GovLengthRange != null)
            {
                int govLength = vec.H264?.GovLength ?? vec.MPEG4?.GovLength ?? 0;
                SetGovLength(vec, Math.Clamp(govLength, govOptions.GovLengthRange.Min, govOptions.GovLengthRange.Max));
            }
            if (encodingOptions.ResolutionsAvailable != null && encodingOptions.ResolutionsAvailable.Length > 0 && vec.Resolution != null)
            {
                VideoResolution wanted = vec.Resolution;
                vec.Resolution = encodingOptions.ResolutionsAvailable
                    .OrderBy(resolution => Math.Abs(resolution.Width - wanted.Width) + Math.Abs(resolution.Height - wanted.Height)).First();
            }
        }

        private static void SetGovLength(VideoEncoderConfiguration vec, int govLength)
        {
            if (vec.H264 != null)
            {
                vec.H264.GovLength = govLength;
            }
            if (vec.MPEG4 != null)
            {
                vec.MPEG4.GovLength = govLength;
            }
        }

        private static JpegOptions GetEncodingOptions(VideoEncoderConfigurationOptions options, VideoEncoding encoding)
        {
            switch (encoding)
            {
                case VideoEncoding.H264:
                    return options?.H264;
                case VideoEncoding.MPEG4:
                    return options?.MPEG4;
                default:
                    return options?.JPEG;
            }
        }
    }
}
