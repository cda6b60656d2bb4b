// Stand-in for an ONVIF camera (a device): an HttpListener on http://127.0.0.1:N/onvif/ that answers
// the device, media and PTZ operations the driver calls from its CameraState, checks the
// UsernameToken, answers SOAP 1.2 faults and prints one line for each request it served.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using OnvifServicesLatest;
using OnvifServicesLatest.Device;
using OnvifServicesLatest.Media;
using OnvifServicesLatest.PTZ;

namespace Camera
{
    public class CameraServer : IDisposable
    {
        private static readonly XNamespace s_soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace s_wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace s_wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        private readonly HttpListener m_listener = new HttpListener();
        private int m_nextPresetToken = 100;

        public CameraState State { get; }

        /// <summary>
        /// The velocity of the running continuous move; an axis is moving until a Stop names it.
        /// </summary>
        public PTZSpeed Velocity { get; } = new PTZSpeed() { PanTilt = new Vector2D(), Zoom = new Vector1D() };

        /// <summary>
        /// Where the line for each request goes.
        /// </summary>
        public TextWriter Output { get; set; } = Console.Out;

        public CameraServer(CameraState state, int port)
        {
            State = state;
            m_listener.Prefixes.Add($"http://127.0.0.1:{port}/onvif/");
        }

        public void Start()
        {
            m_listener.Start();
            Task.Run(async () =>
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await m_listener.GetContextAsync();
                    }
                    catch (Exception) when (!m_listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            string service = context.Request.Url.Segments.Last().Trim('/');
            string serviceNamespace = service == "media_service" ? OnvifNamespaces.Media : service == "ptz_service" ? OnvifNamespaces.PTZ : OnvifNamespaces.Device;
            string operation = "request";
            string answer;
            int status = 200;
            lock (State)
            {
                try
                {
                    XElement envelope = XDocument.Load(context.Request.InputStream).Root;
                    XElement request = envelope.Element(s_soap + "Body").Elements().First();
                    operation = request.Name.LocalName;
                    if (request.Name.LocalName != nameof(GetSystemDateAndTime))
                    {
                        CheckUsernameToken(envelope.Element(s_soap + "Header"));
                    }
                    object response = Answer(request, serviceNamespace, context.Request.Url.Authority, out string effect);
                    answer = Envelope(writer => new XmlSerializer(response.GetType(), serviceNamespace).Serialize(writer, response));
                    Output.WriteLine($"{operation}: {effect}");
                }
                catch (Exception exception)
                {
                    // Anything else the camera could not do is answered as a receiver fault.
                    CameraFault fault = exception as CameraFault ?? new CameraFault("Receiver", "ter:Action");
                    status = fault.Code == "Sender" ? 400 : 500;
                    answer = Envelope(writer => WriteFault(writer, fault));
                    Output.WriteLine($"{operation}: fault {string.Join("/", fault.Subcodes)}");
                }
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/soap+xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private DateTime CameraUtcNow => DateTime.UtcNow.AddSeconds(State.ClockOffsetSeconds);

        /// <summary>
        /// The digest must be Base64(SHA-1(nonce + created + password)) and created within 60 s of
        /// the camera clock.
        /// </summary>
        private void CheckUsernameToken(XElement header)
        {
            if (string.IsNullOrEmpty(State.Password))
            {
                return;
            }

            XElement token = header?.Element(s_wsse + "Security")?.Element(s_wsse + "UsernameToken");
            string created = (string)token?.Element(s_wsu + "Created");
            if (token == null || created == null || (string)token.Element(s_wsse + "Username") != State.Username)
            {
                throw new CameraFault("Sender", "ter:NotAuthorized");
            }
            byte[] nonce = Convert.FromBase64String((string)token.Element(s_wsse + "Nonce") ?? "");
            string digest = Convert.ToBase64String(SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created + State.Password)).ToArray()));
            DateTime createdUtc = DateTime.Parse(created, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            if (digest != (string)token.Element(s_wsse + "Password") || Math.Abs((createdUtc - CameraUtcNow).TotalSeconds) > 60)
            {
                throw new CameraFault("Sender", "ter:NotAuthorized");
            }
        }

        private object Answer(XElement request, string serviceNamespace, string authority, out string effect)
        {
            T Read<T>() => (T)new XmlSerializer(typeof(T), serviceNamespace).Deserialize(request.CreateReader());
            effect = "answered";
            switch (request.Name.LocalName)
            {
                // The Category argument is not read: every request gets the Media address and,
                // when a node is set, the PTZ one, with no Device, Events or other entries,
                // whereas an ONVIF device answers the categories it was asked for.
                case nameof(GetCapabilities):
                    return new GetCapabilitiesResponse()
                    {
                        Capabilities = new Capabilities()
                        {
                            Media = new MediaCapabilities() { XAddr = $"http://{authority}/onvif/media_service", StreamingCapabilities = State.StreamingCapabilities },
                            PTZ = State.PTZNode == null ? null : new PTZCapabilities() { XAddr = $"http://{authority}/onvif/ptz_service" },
                        },
                    };
                case nameof(GetNetworkInterfaces):
                    return new GetNetworkInterfacesResponse() { NetworkInterfaces = State.NetworkInterfaces };
                case nameof(GetNetworkDefaultGateway):
                    return new GetNetworkDefaultGatewayResponse() { NetworkGateway = State.Gateway };
                case nameof(SetNetworkInterfaces):
                    return SetNetworkInterfaces(Read<SetNetworkInterfaces>(), out effect);
                case nameof(SetNetworkDefaultGateway):
                    var gateway = Read<SetNetworkDefaultGateway>();
                    State.Gateway = new NetworkGateway() { IPv4Address = gateway.IPv4Address, IPv6Address = gateway.IPv6Address };
                    effect = $"gateway {string.Join(", ", (gateway.IPv4Address ?? new string[0]).Concat(gateway.IPv6Address ?? new string[0]))}";
                    return new SetNetworkDefaultGatewayResponse();
                case nameof(GetDeviceInformation):
                    return new GetDeviceInformationResponse() { Manufacturer = State.Manufacturer, Model = State.Model, FirmwareVersion = State.FirmwareVersion };
                case nameof(GetSystemDateAndTime):
                    DateTime now = CameraUtcNow;
                    return new GetSystemDateAndTimeResponse()
                    {
                        SystemDateAndTime = new SystemDateTime()
                        {
                            UTCDateTime = new OnvifDateTime()
                            {
                                Date = new OnvifDate() { Year = now.Year, Month = now.Month, Day = now.Day },
                                Time = new OnvifTime() { Hour = now.Hour, Minute = now.Minute, Second = now.Second },
                            },
                        },
                    };
                // Nothing restarts here: the listener keeps serving, and the state, presets and
                // running velocity stay as they were, whereas a device goes down and comes back.
                case nameof(SystemReboot):
                    effect = "rebooting";
                    return new SystemRebootResponse() { Message = "Rebooting in 30 seconds." };
                case nameof(GetProfiles):
                    return new GetProfilesResponse() { Profiles = State.Profiles };
                // This gives an empty response whatever configuration token is sent, where an
                // ONVIF device reports its guaranteed encoder counts.
                case nameof(GetGuaranteedNumberOfVideoEncoderInstances):
                    return new GetGuaranteedNumberOfVideoEncoderInstancesResponse();
                case nameof(GetVideoEncoderConfigurationOptions):
                    string vecToken = Read<GetVideoEncoderConfigurationOptions>().ConfigurationToken;
                    EncoderOptions options = State.EncoderOptions.FirstOrDefault(o => o.ConfigurationToken == vecToken) ?? throw new CameraFault("Sender", "ter:InvalidArgVal", "ter:NoConfig");
                    return new GetVideoEncoderConfigurationOptionsResponse() { Options = options.Options };
                case nameof(SetVideoEncoderConfiguration):
                    return SetVideoEncoderConfiguration(Read<SetVideoEncoderConfiguration>().Configuration, out effect);
                case nameof(GetStreamUri):
                    return GetStreamUri(Read<GetStreamUri>());
                case nameof(GetNode):
                    return new GetNodeResponse() { PTZNode = Read<GetNode>().NodeToken == State.PTZNode?.token ? State.PTZNode : throw new CameraFault("Sender", "ter:InvalidArgVal", "ter:NoEntity") };
                // The profile token of the request is not read, so every profile gets the same
                // preset list, whereas an ONVIF device answers the presets of the profile it
                // names.
                case nameof(GetPresets):
                    return new GetPresetsResponse() { Preset = State.Presets.ToArray() };
                // The request's Timeout and profile token are not read, so the move runs until a
                // Stop names its axis, whereas in ONVIF a continuous move also ends when its
                // timeout passes.
                case nameof(ContinuousMove):
                    PTZSpeed velocity = Read<ContinuousMove>().Velocity;
                    Velocity.PanTilt = velocity?.PanTilt ?? Velocity.PanTilt;
                    Velocity.Zoom = velocity?.Zoom ?? Velocity.Zoom;
                    effect = VelocityText;
                    return new ContinuousMoveResponse();
                case nameof(Stop):
                    var stop = Read<Stop>();
                    // When the request sends only one of the two flags, the other axis keeps
                    // moving. In ONVIF a flag that is left out counts as true and stops its axis.
                    bool both = !stop.PanTiltSpecified && !stop.ZoomSpecified;
                    Velocity.PanTilt = both || stop.PanTilt ? new Vector2D() : Velocity.PanTilt;
                    Velocity.Zoom = both || stop.Zoom ? new Vector1D() : Velocity.Zoom;
                    effect = VelocityText;
                    return new StopResponse();
                case nameof(SetPreset):
                    return SetPreset(Read<SetPreset>(), out effect);
                // No position is kept or changed, and the speed in the request is not read. The
                // printed line is the only trace of the move.
                case nameof(GotoPreset):
                    CheckNotMoving();
                    PTZPreset target = FindPreset(Read<GotoPreset>().PresetToken);
                    effect = $"moving to preset {target.token} ({target.Name})";
                    return new GotoPresetResponse();
                case nameof(RemovePreset):
                    PTZPreset removed = FindPreset(Read<RemovePreset>().PresetToken);
                    State.Presets.Remove(removed);
                    effect = $"preset {removed.token} ({removed.Name}) removed";
                    return new RemovePresetResponse();
                case nameof(GotoHomePosition):
                    if (State.PTZNode?.HomeSupported != true)
                    {
                        throw new CameraFault("Receiver", "ter:Action", "ter:NoHomePosition");
                    }
                    // As with GotoPreset, nothing moves and the speed in the request is not read.
                    effect = "moving home";
                    return new GotoHomePositionResponse();
                default:
                    throw new CameraFault("Receiver", "ter:ActionNotSupported");
            }
        }

        /// <summary>
        /// A reboot is needed when the address or DHCP changed.
        /// </summary>
        private SetNetworkInterfacesResponse SetNetworkInterfaces(SetNetworkInterfaces request, out string effect)
        {
            NetworkInterface networkInterface = State.NetworkInterfaces.FirstOrDefault(n => n.token == request.InterfaceToken)
                ?? throw new CameraFault("Sender", "ter:InvalidArgVal", "ter:InvalidNetworkInterface");
            IPv4Configuration config = networkInterface.IPv4.Config;
            IPv4NetworkInterfaceSetConfiguration wanted = request.NetworkInterface.IPv4;
            PrefixedIPv4Address address = wanted.Manual?.FirstOrDefault();
            bool rebootNeeded = config.DHCP != wanted.DHCP || config.Manual?.FirstOrDefault()?.Address != address?.Address;

            networkInterface.Enabled = request.NetworkInterface.Enabled;
            config.DHCP = wanted.DHCP;
            config.Manual = wanted.Manual;
            effect = $"{networkInterface.token} DHCP {wanted.DHCP} {address?.Address}/{address?.PrefixLength}{(rebootNeeded ? ", reboot needed" : "")}";
            return new SetNetworkInterfacesResponse() { RebootNeeded = rebootNeeded };
        }

        private SetVideoEncoderConfigurationResponse SetVideoEncoderConfiguration(VideoEncoderConfiguration configuration, out string effect)
        {
            Profile[] profiles = State.Profiles.Where(p => p.VideoEncoderConfiguration?.token == configuration.token).ToArray();
            if (profiles.Length == 0)
            {
                throw new CameraFault("Sender", "ter:InvalidArgVal", "ter:NoConfig");
            }
            foreach (Profile profile in profiles)
            {
                profile.VideoEncoderConfiguration = configuration;
            }
            effect = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}x{3} {4} fps {5} kbit/s quality {6} GOV {7}",
                configuration.token, configuration.Encoding, configuration.Resolution?.Width, configuration.Resolution?.Height,
                configuration.RateControl?.FrameRateLimit, configuration.RateControl?.BitrateLimit, configuration.Quality,
                configuration.H264?.GovLength ?? configuration.MPEG4?.GovLength);
            return new SetVideoEncoderConfigurationResponse();
        }

        /// <summary>
        /// A unicast URI names the camera's own configured address, a multicast one its group.
        /// </summary>
        private GetStreamUriResponse GetStreamUri(GetStreamUri request)
        {
            Profile profile = State.Profiles.FirstOrDefault(p => p.token == request.ProfileToken)
                ?? throw new CameraFault("Sender", "ter:InvalidArgVal", "ter:NoProfile");
            IPv4Configuration config = State.NetworkInterfaces.First().IPv4.Config;
            string host = request.StreamSetup.Stream == StreamType.RTPMulticast ? State.MulticastAddress
                : config.DHCP ? config.FromDHCP?.Address : config.Manual?.FirstOrDefault()?.Address;
            string transport = request.StreamSetup.Transport.Protocol.ToString().ToLowerInvariant();
            return new GetStreamUriResponse() { MediaUri = new MediaUri() { Uri = $"rtsp://{host}:554/{profile.token}/{transport}" } };
        }

        /// <summary>
        /// Without a token the preset is created (if there is room), with one it is overwritten.
        /// </summary>
        private SetPresetResponse SetPreset(SetPreset request, out string effect)
        {
            CheckNotMoving();
            PTZPreset preset;
            if (string.IsNullOrEmpty(request.PresetToken))
            {
                if (State.Presets.Count >= State.PTZNode.MaximumNumberOfPresets)
                {
                    throw new CameraFault("Receiver", "ter:Action", "ter:TooManyPresets");
                }
                preset = new PTZPreset() { token = (m_nextPresetToken++).ToString(CultureInfo.InvariantCulture) };
                State.Presets.Add(preset);
            }
            else
            {
                preset = FindPreset(request.PresetToken);
            }
            preset.Name = request.PresetName;
            effect = $"preset {preset.token} ({preset.Name}) stored";
            return new SetPresetResponse() { PresetToken = preset.token };
        }

        private string VelocityText => string.Format(CultureInfo.InvariantCulture, "velocity pan {0} tilt {1} zoom {2}", Velocity.PanTilt.x, Velocity.PanTilt.y, Velocity.Zoom.x);

        private PTZPreset FindPreset(string token)
        {
            return State.Presets.FirstOrDefault(p => p.token == token) ?? throw new CameraFault("Sender", "ter:InvalidArgVal", "ter:NoToken");
        }

        private void CheckNotMoving()
        {
            if (Velocity.PanTilt.x != 0 || Velocity.PanTilt.y != 0 || Velocity.Zoom.x != 0)
            {
                throw new CameraFault("Receiver", "ter:Action", "ter:MovingPTZ");
            }
        }

        private static string Envelope(Action<XmlWriter> writeBody)
        {
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings() { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("s", "Envelope", s_soap.NamespaceName);
                writer.WriteStartElement("s", "Body", s_soap.NamespaceName);
                writeBody(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        private static void WriteFault(XmlWriter writer, CameraFault fault)
        {
            string soap = s_soap.NamespaceName;
            writer.WriteStartElement("s", "Fault", soap);
            writer.WriteStartElement("s", "Code", soap);
            writer.WriteAttributeString("xmlns", "ter", null, "http://www.onvif.org/ver10/error");
            writer.WriteElementString("s", "Value", soap, "s:" + fault.Code);
            foreach (string subcode in fault.Subcodes)
            {
                writer.WriteStartElement("s", "Subcode", soap);
                writer.WriteElementString("s", "Value", soap, subcode);
            }
            foreach (string subcode in fault.Subcodes)
            {
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("s", "Reason", soap);
            writer.WriteStartElement("s", "Text", soap);
            writer.WriteAttributeString("xml", "lang", null, "en");
            writer.WriteString($"The camera refused the request: {string.Join(" ", fault.Subcodes)}.");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private class CameraFault : Exception
        {
            public string Code { get; }

            public string[] Subcodes { get; }

            public CameraFault(string code, params string[] subcodes)
            {
                Code = code;
                Subcodes = subcodes;
            }
        }
    }
}
