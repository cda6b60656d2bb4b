/*
 * Discovers what an ONVIF Profile S device offers, turns it into entity capabilities, applies
 * configuration changes and answers commands. GetCapabilities runs a fixed sequence: device
 * capabilities create the media client, profiles fill m_profilesDict, one video profile per source
 * becomes encoder and stream caps, then network, general, audio and PTZ caps are added and Caps is
 * built. DoSetConfig and the DoSendCommand methods depend on what that sequence leaves behind: the
 * media client, the profile dictionary, the chosen network interface and the PTZ wrapper. Each
 * step is a CCR iterator that records faults in a shared ResponseMsg, which the caller checks and
 * sometimes resets to continue.
 */
using Microsoft.Ccr.Core;
using ONVIFCommunicationLayer;
using ONVIFCommunicationLayer.Device;
using ONVIFCommunicationLayer.Media;
using ONVIFCommunicationLayer.PTZ;
using ONVIFCommunicationLayer.ServiceWrappers;
using OnvifCommon;
using OnvifCommon.Media;
using OnvifServicesLatest;
using OnvifServicesLatest.Device;
using OnvifServicesLatest.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitDrivers.Base.AbstractUnits;
using Genetec.UnitDrivers.Base.ComAdapters;
using UnitDriverBase;

namespace OnvifProfileSUnitDriver
{
    /// <summary>
    /// Unit driver for a Profile S device. The caps methods fill fields that the set-config and
    /// command methods read later, so those methods assume GetCapabilities has already run.
    /// </summary>
    class OnvifProfileSUnit : AbstractUnit
    {
        # region objects and members
        /// <summary>
        /// Device service client. It is created in the constructor, so it exists before any
        /// capabilities are known. The network, general, ping and reboot paths use it.
        /// </summary>
        protected DeviceClientCcr m_deviceService;
        /// <summary>
        /// Media service client. It stays null until ProcessGetCapabilities finds a Media section
        /// in the device capabilities, and GetCapabilities stops with an error while it is still
        /// null.
        /// </summary>
        protected MediaClientCcr m_mediaService;
        /// <summary>
        /// Last capabilities received from the device. GetPtzCaps reads its PTZ address from here.
        /// </summary>
        protected Capabilities m_capabilities = null;
        /// <summary>
        /// PTZ wrapper created by GetPtzCaps. While it is null, DoSendCommand_Ptz ignores commands.
        /// </summary>
        protected OnvifProfileSPtz m_ptz = null;
        /// <summary>
        /// Interface chosen by GetNetworkSettingsCaps. SetConfig_NetworkSettings reads its token,
        /// and DoSendCommand_Ping compares its hardware address.
        /// </summary>
        protected NetworkInterface m_networkInterface = null;
        /// <summary>
        /// Media profiles keyed by profile token. GetProfiles rebuilds it on every capabilities
        /// read, and the video, audio, PTZ and video-stream set-config paths all look profiles up
        /// here.
        /// </summary>
        protected Dictionary<string, Profile> m_profilesDict = new Dictionary<string, Profile>();
        /// <summary>
        /// Tokens of the profiles chosen for video. Audio selection reads them so that it prefers
        /// profiles not already streaming video.
        /// </summary>
        protected List<string> m_usedProfileTokensForVideo = new List<string>();

        /// <summary>
        /// First VideoEncoder entry of the caps configuration. Each built encoder is constructed
        /// from it.
        /// </summary>
        protected EntityCapsConfiguration m_defaultVideoEncoderConfig = null;

        /// <summary>
        /// Stream template per encoding, taken from the encoder template by
        /// PrepareDefaultVideoConfigs. A null template means streams of that encoding cannot be
        /// built.
        /// </summary>
        private EntityCapsConfiguration m_defaultH264VideoStreamConfig = null;
        private EntityCapsConfiguration m_defaultMpeg4VideoStreamConfig = null;
        private EntityCapsConfiguration m_defaultMjpegVideoStreamConfig = null;

        /// <summary>
        /// RTP transport support flags derived from the device capabilities. Video stream caps and
        /// audio caps read them.
        /// </summary>
        private StreamingCapabilities m_streamingCapabilities = null;

        /// <summary>
        /// Guards Dispose so the clients are released only once.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// The connect parameters are passed to the client with an `as` cast, so a ConnectParams of
        /// another type reaches the client as null.
        /// </summary>
        public OnvifProfileSUnit(ConnectParams connectParams, Guid guid, IUnitDriverCallbacks driver, DispatcherQueue dispatcherQueue)
            : base(connectParams, guid, driver, dispatcherQueue)
        {
            // Device service should always be instantiated in this layer. All other units derived from OnvifProfileSUnit will need the device service
            // periodically. 

            string serviceAddress = OnvifConnectionHelpers.BuildDeviceServiceAddress(connectParams);
            // The address is built from the connect parameters only. This is why the device
            // service is available before GetCapabilities has run.
            m_deviceService = new DeviceClientCcr(m_dispatcherQueue, connectParams as OnvifConnectParams, serviceAddress);
        }
        # endregion
        # region virtual methods to be implemented in children classes.

        /// <summary>
        /// Standard dispose pattern. Managed clients are released only when disposing is true. The
        /// flag stops a second call from disposing them again, while the base Dispose is still
        /// called every time.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // A second Dispose call skips the release block but still reaches the base call below.
            if (!m_isDisposed)
            {
                // The device, media and PTZ clients are managed objects, so they are released only
                // on the disposing path.
                if (disposing)
                {
                    if (m_deviceService != null)
                        m_deviceService.Dispose();
                    if (m_mediaService != null)
                        m_mediaService.Dispose();
                    if (m_ptz != null)
                        m_ptz.Dispose();
                }
                // Set after the release so that later calls skip it.
                m_isDisposed = true;
            }
            // The base class gets its own dispose call on every invocation, whatever the flag
            // says.
            base.Dispose(disposing);
        }

        # region Get Caps

        /// <summary>
        /// Entry point for capability discovery. Failures in the device capabilities request, the
        /// stream caps or the general caps end the method without building Caps. Failures in
        /// network, audio or PTZ caps only drop those features: the status is reset to OK and the
        /// sequence continues. The order matters, because stream caps need the media client and the
        /// profiles, and audio selection needs the video profile tokens.
        /// </summary>
        public override IEnumerator<ITask> GetCapabilities(ResponseMsg responseMsg)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetCapabilities: Entry.");

            // m_deviceService is never null after construction, so this test only matters if a
            // derived class clears it.
            if (m_deviceService != null)
            {
                Capabilities capabilities = null;
                // Exactly one of the two handlers runs. A null result leaves capabilities null, so
                // ProcessGetCapabilities is skipped and the media client is not created.
                yield return m_deviceService.GetCapabilitiesCcr(CapabilityCategory.All).Choice(
                result => capabilities = result != null ? result.Capabilities : null,
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

                // ProcessGetCapabilities is virtual, so a derived class may throw. The catch turns
                // such an exception into a fault on the response instead of ending the iterator.
                if (capabilities != null)
                {
                    try
                    {
                        // This is the step that creates m_mediaService. Every media call later in
                        // the sequence depends on it having run.
                        ProcessGetCapabilities(capabilities);
                    }
                    catch (Exception exception)
                    {
                        // Routes the exception through the same helper as SOAP faults, so the
                        // check below sees a non-OK status.
                        SoapFaultHelper.HandleServiceException(responseMsg, exception);
                    }
                }
            }

            // Catches three cases: a faulted capabilities request, an exception in
            // ProcessGetCapabilities, and a device that reported no Media section, which leaves
            // the media client null.
            if (!responseMsg.IsOk() || m_deviceService == null || m_mediaService == null)
            {
                responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Device service and Media service cannot be null");
                DebugTrace.Error("OnvifProfileS", UnitGuid, "GetCapabilities: Device service and Media service cannot be null.");
                yield break;
            }

            // Reads the profiles and replaces the video encoder entries of the caps configuration
            // with ones built from them.
            yield return new SafeIterativeTask(() => GetVideoStreamSpecificCaps(responseMsg));

            if (!responseMsg.IsOk())
            {
                DebugTrace.Error("OnvifProfileS", UnitGuid, "GetCapabilities: Unable to get stream specific caps.");
                yield break;
            }

            // Network caps are optional. On failure, GetNetworkSettingsCaps has already marked the
            // network defaults as unavailable before the status is reset here.
            yield return new SafeIterativeTask(() => GetNetworkSettingsCaps(responseMsg));

            if (!responseMsg.IsOk())
            {
                responseMsg.ResetToOkStatus();
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetCapabilities: Unable to get network caps. Network Settings will be disabled.");
            }

            // GetGeneralCaps resets its own fault and uses fallback names, so the check below
            // mainly catches an error raised inside the task itself.
            yield return new SafeIterativeTask(() => GetGeneralCaps(responseMsg));

            if (!responseMsg.IsOk())
            {
                DebugTrace.Error("OnvifProfileS", UnitGuid, "GetCapabilities: Unable to get general caps.");
                yield break;
            }

            // Runs after the video step so that m_usedProfileTokensForVideo is already filled and
            // audio can avoid those profiles.
            yield return new SafeIterativeTask(() => GetAudioEncoderCaps(responseMsg));

            if(!responseMsg.IsOk())
            {
                // Removes the audio encoder template too, so no audio entity appears in the built
                // caps.
                CapsBuilder.Configuration.SubEntitiesCapsConfiguration.RemoveAll(item => item.Type == EntityType.AudioEncoder);
                responseMsg.ResetToOkStatus();
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetCapabilities: Unable to get audio encoder caps. Will not create an audio encoder for this unit.");
            }

            yield return new SafeIterativeTask(() => GetPtzCaps(responseMsg));
            if (!responseMsg.IsOk())
            {
                // Drops the PTZ entry when GetPtzCaps fails. m_ptz may still hold a wrapper whose
                // initialization failed.
                CapsBuilder.Configuration.SubEntitiesCapsConfiguration.RemoveAll(item =>item.Type == EntityType.Ptz);
                responseMsg.ResetToOkStatus();
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetCapabilities: Unable to get ptz caps. Will not create a ptz for this unit.");
            }

            // Built last, from the configuration as the steps above left it, so any removal made
            // earlier is reflected in Caps.
            Caps = CapsBuilder.BuildEntityCaps(UnitGuid, EntityCapsBuilder.GuidScheme.Python20GUID, ConnectParams);

            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetCapabilities: Exit.");
        }

        /// <summary>
        /// Derives the transport flags and the media client from the device capabilities.
        /// m_streamingCapabilities is assigned even when capabilities is null, so later readers
        /// always find an object.
        /// </summary>
        protected virtual void ProcessGetCapabilities(Capabilities capabilities)
        {
            // Each null-conditional step yields null when Media or StreamingCapabilities is
            // absent, which selects the default flags below.
            RealTimeStreamingCapabilities streamingCapabilities = (capabilities?.Media?.StreamingCapabilities);
            // A flag is true only when the device both marks it as specified and sets it. For
            // example, RTPMulticastSpecified false with RTPMulticast true still gives
            // IsRtpMulticastSupported false.
            m_streamingCapabilities = streamingCapabilities != null ? new StreamingCapabilities()
            {
                IsRtpMulticastSupported = streamingCapabilities.RTPMulticastSpecified && streamingCapabilities.RTPMulticast,
                IsRtpTcpSupported = streamingCapabilities.RTP_TCPSpecified && streamingCapabilities.RTP_TCP,
                IsRtpRtspTcpSupported = streamingCapabilities.RTP_RTSP_TCPSpecified && streamingCapabilities.RTP_RTSP_TCP,
            } : new StreamingCapabilities();

            // The null check comes after the streaming flags, so the flags are reset even for a
            // null input.
            if (capabilities == null)
                return;

            if (capabilities.Media != null)
            {
                // The media service address comes from the device's capabilities and is not
                // derived from the connect parameters. If capabilities are fetched again, the
                // earlier client is disposed before it is replaced.
                m_mediaService?.Dispose();
                // The client uses the Media XAddr from the capabilities and the same connect
                // parameters as the device client.
                m_mediaService = new MediaClientCcr(m_dispatcherQueue, ConnectParams as OnvifConnectParams, capabilities.Media.XAddr);
            }

            // Stored last. When there is no Media section, m_capabilities is still updated but
            // m_mediaService keeps its earlier value.
            m_capabilities = capabilities;
        }

        /// <summary>
        /// Builds the video encoder caps from the device profiles, using the caps configuration's
        /// templates. When the configuration is null or has no sub-entities, nothing runs and the
        /// response stays unchanged. It fails only when reading the profiles fails.
        /// </summary>
        protected virtual IEnumerator<ITask> GetVideoStreamSpecificCaps(ResponseMsg responseMsg)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetVideoStreamSpecificCaps: Entry.");

            // With no sub-entity templates there is nothing to build encoders from, so the whole
            // video step is skipped.
            if (CapsBuilder.Configuration != null && CapsBuilder.Configuration.SubEntitiesCapsConfiguration.Count > 0)
            {
                // We use the first video encoder of our caps configuration as a model for the caps for all video streams
                // that will be build from the Onvif profiles. 

                yield return new SafeIterativeTask(() => GetProfiles(responseMsg));

                if (!responseMsg.IsOk())
                {
                    // Overrides whatever fault GetProfiles recorded with a generic message.
                    responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Unit did not return minimum data needed to create a video stream.");
                    DebugTrace.Error("OnvifProfileS", UnitGuid, "GetVideoStreamSpecificCaps: Unit did not return minimum data needed to create a video stream.");
                    yield break;
                }

                List<Profile> existingProfiles = new List<Profile>();

                // Profiles are chosen before caps are built. The chosen tokens are recorded in
                // m_usedProfileTokensForVideo afterwards, so the audio selection can prefer
                // profiles not already used for video. Tokens from an earlier read are cleared.
                m_usedProfileTokensForVideo.Clear();
                // The iterator cannot return a value, so the chosen list comes back through the
                // callback. A null list leaves existingProfiles empty.
                yield return new SafeIterativeTask(() => MapProfilesToVideoStreams((profileList) =>
                {
                    if (profileList != null)
                        existingProfiles = profileList;
                }));

                List<EntityCapsConfiguration> encodersCaps = null;
                yield return new SafeIterativeTask(() => BuildVideoEncodersCaps(existingProfiles, responseMsg, (caps) =>
                {
                    if (caps != null)
                        encodersCaps = caps;
                }));

                // Records every chosen profile, including those whose stream caps could not be
                // built.
                m_usedProfileTokensForVideo.AddRange(existingProfiles.Select(p => p.token));
                // All VideoEncoder entries are removed, including the template. If no encoder caps
                // were built, the unit ends up with no video encoder at all, and the response can
                // still be OK.
                CapsBuilder.Configuration.SubEntitiesCapsConfiguration.RemoveAll(item => item.Type == EntityType.VideoEncoder);
                if (encodersCaps != null && encodersCaps.Count > 0)
                    CapsBuilder.Configuration.SubEntitiesCapsConfiguration.InsertRange(0, encodersCaps);
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetVideoStreamSpecificCaps: Exit.");
        }
        /// <summary>
        /// Replaces m_profilesDict with the device's current profiles. On a fault or an empty
        /// answer the dictionary ends empty and only the response carries the error. ToDictionary
        /// throws if two profiles share a token.
        /// </summary>
        protected IEnumerator<ITask> GetProfiles(ResponseMsg responseMsg)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetVideoEntities: Entry.");

            Profile[] profiles = null;
            yield return m_mediaService.GetProfilesCcr(new OnvifServicesLatest.Media.GetProfiles()).Choice(
                result => profiles = result,
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

            // Clearing first means a failed read never leaves profiles from an earlier read
            // behind.
            m_profilesDict.Clear();
            if (profiles != null && profiles.Length != 0)
            {
                m_profilesDict = profiles.ToDictionary(item => item.token, item => item);
            }
        }
        /// <summary>
        /// Picks at most one profile per video source. H264 is preferred, then MPEG4, then JPEG.
        /// Within an encoding, the highest BitrateLimit wins, with ties broken by the larger width
        /// plus height. Profiles sharing one encoder configuration count once. The chosen profiles
        /// are returned through the callback, H264 picks first, then MPEG4, then JPEG, not in
        /// source order.
        /// </summary>
        protected IEnumerator<ITask> MapProfilesToVideoStreams(GetProfilesToMapReturnDelegate profilesToMapReturn)
        {
            // With no profiles the callback is never invoked, and the caller keeps its empty list.
            if (m_profilesDict.Count == 0)
                yield break;

            // Only profiles with a video source token take part. Distinct below gives one pass per
            // physical source, even when many profiles share it.
            IEnumerable<VideoSourceConfiguration> videoSources =
                m_profilesDict.Values
                    .Where(p => p.VideoSourceConfiguration != null && p.VideoSourceConfiguration.SourceToken != null)
                    .Select(p => p.VideoSourceConfiguration);

            List<Profile> h264ProfilesUsedForLiveStreaming = new List<Profile>();
            List<Profile> mpeg4ProfilesUsedForLiveStreaming = new List<Profile>();
            List<Profile> mjpegProfilesUsedForLiveStreaming = new List<Profile>();
            foreach (var currentSourceToken in videoSources.Select(c => c.SourceToken).Distinct())
            {
                // For each video source, we want to map the highest Bitrate h264 profile with the most
                // max width and max height that is not already used.

                // If we can't find a candidate using the rule above, we attempt to find a Mpeg4 or Mjpeg profile for each video source. 
                // We stop the moment we find one.

                List<Profile> h264ProfilesList =
                    m_profilesDict.Values
                    .Where(p => p.VideoEncoderConfiguration != null && p.VideoSourceConfiguration != null
                    && p.VideoEncoderConfiguration.Encoding == VideoEncoding.H264 && p.VideoSourceConfiguration.SourceToken == currentSourceToken)
                    .GroupBy(p1 => p1.VideoEncoderConfiguration.token)
                    .Select(p2 => p2.First()).ToList();

                List<Profile> mpeg4ProfilesList =
                    m_profilesDict.Values
                    .Where(p => p.VideoEncoderConfiguration != null && p.VideoSourceConfiguration != null
                    && p.VideoEncoderConfiguration.Encoding == VideoEncoding.MPEG4 && p.VideoSourceConfiguration.SourceToken == currentSourceToken)
                    .GroupBy(p1 => p1.VideoEncoderConfiguration.token)
                    .Select(p2 => p2.First()).ToList();

                List<Profile> mjpegProfilesList =
                    m_profilesDict.Values
                    .Where(p => p.VideoEncoderConfiguration != null && p.VideoSourceConfiguration != null
                    && p.VideoEncoderConfiguration.Encoding == VideoEncoding.JPEG && p.VideoSourceConfiguration.SourceToken == currentSourceToken)
                    .GroupBy(p1 => p1.VideoEncoderConfiguration.token)
                    .Select(p2 => p2.First()).ToList();

                // H264, MPEG4 and JPEG are tried in that order. A source gets no pick at all only
                // when it has none of the three.
                if (h264ProfilesList.Any())
                {
                    // The guaranteed instance count is requested, but its answer is not used. A
                    // fault is only logged, and it is not written to any response message.
                    yield return m_mediaService.GetGuaranteedNumberOfVideoEncoderInstancesCcr(new GetGuaranteedNumberOfVideoEncoderInstances()
                    {
                        ConfigurationToken = currentSourceToken
                    }).Choice(
                        EmptyHandler,
                        exception =>
                        {
                            // If not supported by the unit, we'll just try to find an available candidate based on our rule. 
                            // It's a best effort basis. 
                            DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetGuaranteedNumberOfVideoEncoderInstance: Requested feature is not supported, default value will be used based on the profiles return by the unit.");
                        });

                    // Example: candidates A (bitrate 4096, 1920x1080), B (4096, 1280x720) and C
                    // (2048) sort as A, B, C, so A is chosen unless its token is already used.
                    // Called from GetVideoStreamSpecificCaps, the used list has just been cleared,
                    // so the top-ranked candidate is taken. The fallback takes the first candidate
                    // in list order, not the top-ranked one.
                    h264ProfilesUsedForLiveStreaming.Add(h264ProfilesList.OrderByDescending(p => Int64.Parse(p.VideoEncoderConfiguration.RateControl.BitrateLimit))
                        .ThenByDescending(p => p.VideoEncoderConfiguration.Resolution.Width + p.VideoEncoderConfiguration.Resolution.Height)
                        .FirstOrDefault(p => !m_usedProfileTokensForVideo.Contains(p.token)) // We create a candidate that will be used for live streaming
                        ?? h264ProfilesList.FirstOrDefault()); // If we can't find a non-used profile, we'll reuse profile already used. 
                }
                else if (mpeg4ProfilesList.Any())
                {
                    // Same request as in the H264 branch, with its answer equally unused.
                    yield return m_mediaService.GetGuaranteedNumberOfVideoEncoderInstancesCcr(new GetGuaranteedNumberOfVideoEncoderInstances()
                    {
                        ConfigurationToken = currentSourceToken
                    }).Choice(
                        EmptyHandler,
                        exception =>
                        {
                            // If not supported by the unit, we'll just try to find an available candidate based on our rule. 
                            // It's a best effort basis. 
                            DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetGuaranteedNumberOfVideoEncoderInstance: Requested feature is not supported, default value will be used based on the profiles return by the unit.");
                        });

                    // Same ranking and fallback as the H264 branch, applied to MPEG4 candidates.
                    mpeg4ProfilesUsedForLiveStreaming.Add(mpeg4ProfilesList.OrderByDescending(p => Int64.Parse(p.VideoEncoderConfiguration.RateControl.BitrateLimit))
                        .ThenByDescending(p => p.VideoEncoderConfiguration.Resolution.Width + p.VideoEncoderConfiguration.Resolution.Height)
                        .FirstOrDefault(p => !m_usedProfileTokensForVideo.Contains(p.token)) // We create a candidate that will be used for live streaming
                        ?? mpeg4ProfilesList.FirstOrDefault()); // If we can't find a non-used profile, we'll reuse profile already used. 
                }
                else if (mjpegProfilesList.Any())
                {
                    // Same request as in the H264 branch, for a source that only has JPEG
                    // profiles.
                    yield return m_mediaService.GetGuaranteedNumberOfVideoEncoderInstancesCcr(new GetGuaranteedNumberOfVideoEncoderInstances()
                    {
                        ConfigurationToken = currentSourceToken
                    }).Choice(
                        EmptyHandler,
                        exception =>
                        {
                            // If not supported by the unit, we'll just try to find an available candidate based on our rule. 
                            // It's a best effort basis. 
                            DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetGuaranteedNumberOfVideoEncoderInstance: Requested feature is not supported, default value will be used based on the profiles return by the unit.");
                        });

                    // Same ranking and fallback as the H264 branch, applied to JPEG candidates.
                    mjpegProfilesUsedForLiveStreaming.Add(mjpegProfilesList.OrderByDescending(p => Int64.Parse(p.VideoEncoderConfiguration.RateControl.BitrateLimit))
                        .ThenByDescending(p => p.VideoEncoderConfiguration.Resolution.Width + p.VideoEncoderConfiguration.Resolution.Height)
                        .FirstOrDefault(p => !m_usedProfileTokensForVideo.Contains(p.token)) // We create a candidate that will be used for live streaming
                        ?? mjpegProfilesList.FirstOrDefault()); // If we can't find a non-used profile, we'll reuse profile already used. 
                }
            }

            // Concatenates the three lists. A source's profile sits in the list of the encoding
            // that won for it.
            List<Profile> existingProfiles = new List<Profile>();
            existingProfiles.AddRange(h264ProfilesUsedForLiveStreaming);
            existingProfiles.AddRange(mpeg4ProfilesUsedForLiveStreaming);
            existingProfiles.AddRange(mjpegProfilesUsedForLiveStreaming);

            // A null callback means the selection is computed and then discarded.
            if (profilesToMapReturn != null)
            {
                profilesToMapReturn(existingProfiles);
            }
        }

        /// <summary>
        /// Turns the chosen profiles into one encoder caps entry per video source, each with one
        /// stream per profile of that source. Streams whose encoder options cannot be read, or that
        /// have no template, are skipped. A source with no remaining streams produces no encoder.
        /// The list is always handed to the callback, empty when the templates are missing.
        /// </summary>
        protected IEnumerator<ITask> BuildVideoEncodersCaps(IEnumerable<Profile> profileToGetCaps,
            ResponseMsg responseMsg, BuildVideoEncodersCapsReturnDelegate entityCapsReturn)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "BuildVideoEncodersCaps: Entry.");

            List<EntityCapsConfiguration> encoderCapsList = new List<EntityCapsConfiguration>();

            // Without an encoder template and at least one stream template, nothing can be built,
            // so an empty list is returned.
            if (PrepareDefaultVideoConfigs() == false)
            {
                entityCapsReturn?.Invoke(encoderCapsList);
                yield break;
            }

            // Fed from MapProfilesToVideoStreams, each group holds exactly one profile, because
            // that method picks one per source.
            IEnumerable<IGrouping<string, Profile>> profilesGroupedBySource = profileToGetCaps.GroupBy(profile => profile.VideoSourceConfiguration.SourceToken);

            foreach (var group in profilesGroupedBySource.Where(group => group != null && group.Any()))
            {
                // Each profile that we have collected represents a different video stream that we are going to build the 
                // caps for. The number of video streams will be what's inside the profiles. 

                // We are going to create a video encoder for each group so that the user can choose which one he wants to
                // output from. 

                EntityCapsConfiguration videoEncoder = new EntityCapsConfiguration(m_defaultVideoEncoderConfig)
                {
                    Name = string.Format("ONVIF Basic Camera {0}", encoderCapsList.Count + 1),
                };
                // Removes the template's own stream entries, so only streams built from profiles
                // end up under this encoder.
                videoEncoder.SubEntitiesCapsConfiguration.Clear();
                List<EntityCapsConfiguration> streamCapsList = new List<EntityCapsConfiguration>();


                DebugTrace.Info("OnvifProfileS", UnitGuid, "BuildVideoEncodersCaps: Building caps for encoder: ", videoEncoder.Name, ".");

                // Stream ids restart at 1 for each encoder, and ids are used even by streams that
                // are later skipped.
                int streamId = 0;

                foreach (var profile in group)
                {
                    streamId++;
                    VideoEncoderConfigurationOptions veco = null;

                    var vecToken = profile.VideoEncoderConfiguration.token;
                    // The options describe the ranges this encoder configuration accepts.
                    // BuildVideoStreamCaps takes them together with the profile.
                    yield return m_mediaService.GetVideoEncoderConfigurationOptionsCcr(new GetVideoEncoderConfigurationOptions()
                    {
                        ConfigurationToken = vecToken
                    }).Choice(
                        result => veco = result?.Options,
                        exception => SoapFaultHelper.HandleServiceException(responseMsg, exception)
                    );

                    // An options fault costs only this stream. The status is reset so that later
                    // streams and the caller still see OK.
                    if (!responseMsg.IsOk())
                    {
                        DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetVideoEncoderConfigurationOptions: "
                            + $"Unable to get specific video encoder configuration options for vec : {vecToken} - the stream will not be used");
                        responseMsg.ResetToOkStatus();
                        continue;
                    }

                    // The stream template is chosen by the profile's encoding, so a JPEG profile
                    // only builds when an mjpeg template exists.
                    EntityCapsConfiguration videoStreamCaps = OnvifMediaHelpers.BuildVideoStreamCaps(profile, veco,
                        GetVideoStreamConfigByEncoding(profile.VideoEncoderConfiguration.Encoding), streamId, m_streamingCapabilities);

                    // BuildVideoStreamCaps may return null, for example when no stream template
                    // exists for the encoding. Such a stream is skipped.
                    if (videoStreamCaps != null)
                    {
                        // Overlays the profile's current settings onto the capability ranges built
                        // just before.
                        GetVideoStreamCurrentConfiguration(profile, ref videoStreamCaps);
                        streamCapsList.Add(videoStreamCaps);
                    }
                }

                if (streamCapsList.Count > 0)
                {
                    // All profiles in a group share the same source token, so taking it from the
                    // first one is enough.
                    VideoSourceConfiguration sourceToCopyToCapabilities =
                        group.First().VideoSourceConfiguration;

                    videoEncoder.SubEntitiesCapsConfiguration = streamCapsList;
                    // Stores the source token on the encoder's internal capabilities, so later
                    // operations can find the physical source.
                    videoEncoder.InternalCapabilities.UpdateOrAdd(ParameterType.InternalSourceToken,
                        sourceToCopyToCapabilities.SourceToken);

                    encoderCapsList.Add(videoEncoder);
                }
                else
                {
                    DebugTrace.Warning("OnvifProfileS", UnitGuid, "BuildVideoEncodersCaps: Unable to build caps for encoder: ", videoEncoder.Name, ".");
                }
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "BuildVideoEncodersCaps: Exit.");

            entityCapsReturn?.Invoke(encoderCapsList);
        }

        /// <summary>
        /// Writes the profile's current encoder settings into the stream's capabilities. When the
        /// profile has no rate control, the frame-rate, bit-rate and quality controls are turned
        /// off. The ref parameter is never reassigned; only the object's capabilities change.
        /// </summary>
        private void GetVideoStreamCurrentConfiguration(Profile profile, ref EntityCapsConfiguration streamCaps)
        {
            ParamValuePairContainer capsPair = streamCaps.Capabilities;

            if (profile.VideoEncoderConfiguration.RateControl != null)
            {
                // Frame rate and maximum bitrate come straight from the configured limits.
                capsPair.UpdateOrAdd(ParameterType.StreamFrameRate, profile.VideoEncoderConfiguration.RateControl.FrameRateLimit);
                capsPair.UpdateOrAdd(ParameterType.StreamBitRateMax, profile.VideoEncoderConfiguration.RateControl.BitrateLimit);
            }
            else
            {
                // no rate control configuration
                capsPair.UpdateOrAdd(ParameterType.StreamSupportsFrameRateControl, false);
                capsPair.UpdateOrAdd(ParameterType.StreamSupportsBitRateControl, false);
                capsPair.UpdateOrAdd(ParameterType.StreamSupportsQualityControl, false);
            }

            // The quality range is read from internal capabilities that BuildVideoStreamCaps
            // filled.
            int minQuality = OnvifMediaHelpers.GetMinQuality(streamCaps.InternalCapabilities);
            int maxQuality = OnvifMediaHelpers.GetMaxQuality(streamCaps.InternalCapabilities);
            // Maps the device's quality, which lies within minQuality to maxQuality, onto the 0 to
            // 100 scale of the extension and truncates the result to an integer.
            int omnicastQuality = (int)MsgHelpers.ConvertDriverRangeToExtensionRangeValue(minQuality, maxQuality, 0f, 100f, profile.VideoEncoderConfiguration.Quality);

            capsPair.UpdateOrAdd(ParameterType.StreamQuality, omnicastQuality);
            // Resolution is written as width x height, for example "1920x1080".
            capsPair.UpdateOrAdd(ParameterType.StreamResolution, $"{profile.VideoEncoderConfiguration.Resolution.Width}x{profile.VideoEncoderConfiguration.Resolution.Height}");
            // Keyframe rate is always reported as false, whatever the encoding.
            capsPair.UpdateOrAdd(ParameterType.StreamKeyframeRate, false);

            // Both the H264 and MPEG4 branches run. Quality control is set to false only when
            // the profile has neither an H264 nor an MPEG4 block. A non-null MPEG4 block
            // overwrites the GOV length set from H264.
            if (profile.VideoEncoderConfiguration.H264 != null)
            {
                capsPair.UpdateOrAdd(ParameterType.VtiStreamKeyFrameInterval, profile.VideoEncoderConfiguration.H264.GovLength);
            }
            else if (profile.VideoEncoderConfiguration.MPEG4 == null)
            {
                capsPair.UpdateOrAdd(ParameterType.StreamSupportsQualityControl, false);
            }

            // Mpeg4
            if (profile.VideoEncoderConfiguration.MPEG4 != null)
            {
                capsPair.UpdateOrAdd(ParameterType.VtiStreamKeyFrameInterval, profile.VideoEncoderConfiguration.MPEG4.GovLength);
            }
            else if (profile.VideoEncoderConfiguration.H264 == null)
            {
                capsPair.UpdateOrAdd(ParameterType.StreamSupportsQualityControl, false);
            }
        }

        /// <summary>
        /// Returns a new configuration built from the template for H264, MPEG4 or JPEG, so each
        /// stream gets its own instance. Returns null for any other encoding or when that template
        /// is missing.
        /// </summary>
        private EntityCapsConfiguration GetVideoStreamConfigByEncoding(VideoEncoding videoEncoding)
        {
            EntityCapsConfiguration capsConfigToCreate = null;
            switch (videoEncoding)
            {
                case VideoEncoding.H264:
                    if (m_defaultH264VideoStreamConfig != null)
                        capsConfigToCreate = new EntityCapsConfiguration(m_defaultH264VideoStreamConfig);
                    break;
                case VideoEncoding.MPEG4:
                    if (m_defaultMpeg4VideoStreamConfig != null)
                        capsConfigToCreate = new EntityCapsConfiguration(m_defaultMpeg4VideoStreamConfig);
                    break;
                case VideoEncoding.JPEG:
                    if (m_defaultMjpegVideoStreamConfig != null)
                        capsConfigToCreate = new EntityCapsConfiguration(m_defaultMjpegVideoStreamConfig);
                    break;
            }

            return capsConfigToCreate;
        }

        /// <summary>
        /// Reads the templates from the caps configuration into fields. Stream templates are
        /// matched by a lowercased StreamEncoding value of "h264", "mpeg4" or "mjpeg", and only
        /// entries carrying a StreamId count. Returns true when an encoder template and at least
        /// one stream template exist.
        /// </summary>
        protected virtual bool PrepareDefaultVideoConfigs()
        {
            // Takes the first VideoEncoder sub-entity. This must run before
            // GetVideoStreamSpecificCaps removes those entries.
            m_defaultVideoEncoderConfig = CapsBuilder.Configuration.GetSubEntityCapsConfiguration(EntityType.VideoEncoder);

            if(m_defaultVideoEncoderConfig != null)
            {
                m_defaultH264VideoStreamConfig =
                    m_defaultVideoEncoderConfig.SubEntitiesCapsConfiguration.FirstOrDefault(item => item != null && item.Capabilities.Contains(ParameterType.StreamId)
                    && item.Capabilities.GetPairOfType(ParameterType.StreamEncoding).Value.ToLower() == "h264");

                m_defaultMpeg4VideoStreamConfig =
                    m_defaultVideoEncoderConfig.SubEntitiesCapsConfiguration.FirstOrDefault(item => item != null && item.Capabilities.Contains(ParameterType.StreamId)
                    && item.Capabilities.GetPairOfType(ParameterType.StreamEncoding).Value.ToLower() == "mpeg4");

                m_defaultMjpegVideoStreamConfig =
                    m_defaultVideoEncoderConfig.SubEntitiesCapsConfiguration.FirstOrDefault(item => item != null && item.Capabilities.Contains(ParameterType.StreamId)
                    && item.Capabilities.GetPairOfType(ParameterType.StreamEncoding).Value.ToLower() == "mjpeg");
            }

            // For example, an encoder template holding only an mjpeg stream returns true, but any
            // H264 or MPEG4 profile will then build no stream.
            return m_defaultVideoEncoderConfig != null && (m_defaultH264VideoStreamConfig != null ||
                m_defaultMjpegVideoStreamConfig != null || m_defaultMpeg4VideoStreamConfig != null);
        }

        /// <summary>
        /// Chooses one audio profile per audio source, AAC before G711, preferring profiles not
        /// used for video. The configuration's audio encoder template is then replaced with one
        /// entry per choice. Each failure path sets a non-OK status, which GetCapabilities answers
        /// by removing the audio template.
        /// </summary>
        private IEnumerator<ITask> GetAudioEncoderCaps(ResponseMsg responseMsg)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetAudioEncoderCaps: Entry.");

            // Without a template there is nothing to copy, so audio is reported as not supported.
            if (CapsBuilder.Configuration.GetSubEntityCapsConfiguration(EntityType.AudioEncoder) == null)
            {
                responseMsg.SetErrorInfo(Enums.StatusCode.ReqDataNotAvailableNotSupported, "No default configuration for audio encoder in caps.");
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetAudioEncoderCaps: No default configuration for audio encoder in caps.");
                yield break;
            }

            List<Profile> mediaProfiles = new List<Profile>();

            // One pass per distinct audio source token, taken from profiles that carry an audio
            // source configuration.
            foreach (var currentSourceToken in 
                m_profilesDict.Values.Where(p => p.AudioSourceConfiguration != null && p.AudioSourceConfiguration.SourceToken != null).Select(p => p.AudioSourceConfiguration)
                .Select(p => p.SourceToken).Distinct())
            {
                // Deduplicated by audio encoder token, the same way as video.
                List<Profile> AACProfiles =
                    m_profilesDict.Values
                    .Where(p => p.AudioEncoderConfiguration != null && p.AudioSourceConfiguration != null &&
                    p.AudioEncoderConfiguration.Encoding == AudioEncoding.AAC && p.AudioSourceConfiguration.SourceToken == currentSourceToken)
                    .GroupBy(p1 => p1.AudioEncoderConfiguration.token)
                    .Select(p2 => p2.First()).ToList();

                List<Profile> G711Profiles =
                    m_profilesDict.Values
                    .Where(p => p.AudioEncoderConfiguration != null && p.AudioSourceConfiguration != null &&
                    p.AudioEncoderConfiguration.Encoding == AudioEncoding.G711 && p.AudioSourceConfiguration.SourceToken == currentSourceToken)
                    .GroupBy(p1 => p1.AudioEncoderConfiguration.token)
                    .Select(p2 => p2.First()).ToList();

                // Example: source as1 with AAC profiles P1, already used for video, and P2 selects
                // P2. With only P1, P1 is reused.
                if (AACProfiles.Any())
                {
                    var tmpAACProfile = AACProfiles.FirstOrDefault(p => !m_usedProfileTokensForVideo.Contains(p.token));
                    mediaProfiles.Add(tmpAACProfile ?? AACProfiles.FirstOrDefault()); // If we can't find a non-used profile, we'll reuse profile already used.
                }
                else if (G711Profiles.Any())
                {
                    var tmpG711Profile = G711Profiles.FirstOrDefault(p => !m_usedProfileTokensForVideo.Contains(p.token));
                    mediaProfiles.Add(tmpG711Profile ?? G711Profiles.FirstOrDefault()); // If we can't find a non-used profile, we'll reuse profile already used.
                }
            }

            // No AAC or G711 profile on any source means no audio entity.
            if (!mediaProfiles.Any())
            {
                responseMsg.SetErrorInfo(Enums.StatusCode.ReqDataNotAvailableNotConfigured, "Audio not supported for device.");
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetAudioEncoderCaps: Audio not supported for device.");
                yield break;
            }

            List<EntityCapsConfiguration> audioEncodersCapsList = null;
            audioEncodersCapsList = BuildAudioEncodersCaps(mediaProfiles);

            if (audioEncodersCapsList == null || audioEncodersCapsList.Count == 0)
            {
                responseMsg.SetErrorInfo(Enums.StatusCode.ReqDataNotAvailableNotSupported, "Unable to create audio encoder caps.");
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetAudioEncoderCaps: Unable to create audio encoder caps.");
                yield break;
            }

            // The template is replaced only after at least one entry was built, so a failure keeps
            // it for the caller to remove.
            CapsBuilder.Configuration.SubEntitiesCapsConfiguration.RemoveAll(item => item.Type == EntityType.AudioEncoder);
            CapsBuilder.Configuration.SubEntitiesCapsConfiguration.AddRange(audioEncodersCapsList);

            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetAudioEncoderCaps: Exit.");
        }

        /// <summary>
        /// Builds one audio encoder caps entry per chosen profile, from the configuration's audio
        /// template. Each entry records the profile, encoder and source tokens, the encoding, and
        /// the converted bitrate and sample rate. Returns an empty list when there is no template.
        /// </summary>
        private List<EntityCapsConfiguration> BuildAudioEncodersCaps(IEnumerable<Profile> profileToMapList)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "BuildAudioEncodersCaps: Entry.");

            List<EntityCapsConfiguration> audioEncodersCapsList = new List<EntityCapsConfiguration>();

            EntityCapsConfiguration audioEncoderConfig = CapsBuilder.Configuration.GetSubEntityCapsConfiguration(EntityType.AudioEncoder);

            if (audioEncoderConfig == null)
                return audioEncodersCapsList;

            foreach (var profile in profileToMapList)
            {
                // Each entry is a new instance built from the same template.
                EntityCapsConfiguration audioInputCaps = new EntityCapsConfiguration(audioEncoderConfig);

                audioInputCaps.Name = string.Format("ONVIF Basic Audio Input {0}", audioEncodersCapsList.Count + 1);
                DebugTrace.Info("OnvifProfileS", UnitGuid, "BuildAudioEncodersCaps: Building caps for encoder: ", audioInputCaps.Name, ".");

                var tmpCapsPair = audioInputCaps.Capabilities;

                // Multicast is removed from the offered connection types when the device did not
                // report RTP multicast support.
                if (!m_streamingCapabilities.IsRtpMulticastSupported)
                {
                    OnvifMediaHelpers.RemoveAudioConnectionType(tmpCapsPair, "multicast_udp");
                }

                // These tokens let later audio operations find the profile and the configurations
                // on the device.
                audioInputCaps.InternalCapabilities.UpdateOrAdd(ParameterType.InternalProfileSToken, profile.token);
                audioInputCaps.InternalCapabilities.UpdateOrAdd(ParameterType.InternalAudioEncoderToken, profile.AudioEncoderConfiguration.token);
                audioInputCaps.InternalCapabilities.UpdateOrAdd(ParameterType.InternalAudioSourceToken, profile.AudioSourceConfiguration.token);

                // The profiles reaching this point are only AAC or G711, so one of the two
                // branches always sets the encoding.
                if (profile.AudioEncoderConfiguration.Encoding == AudioEncoding.AAC)
                {
                    tmpCapsPair.UpdateOrAdd(ParameterType.DltInputEncodingType, "aac");
                }
                else if (profile.AudioEncoderConfiguration.Encoding == AudioEncoding.G711)
                {
                    tmpCapsPair.UpdateOrAdd(ParameterType.DltInputEncodingType, "g711");
                }

                // Bitrate and sample rate go through the same helper pair: a factor is derived
                // from the raw value and then used to convert it.
                tmpCapsPair.UpdateOrAdd(ParameterType.DltInputBitrate, OnvifMediaHelpers.UnitToOmnicastSampleRate(profile.AudioEncoderConfiguration.Bitrate,
               OnvifMediaHelpers.GetRateMultiplicationFactor(profile.AudioEncoderConfiguration.Bitrate)));
                tmpCapsPair.UpdateOrAdd(ParameterType.DltInputSamplingRate, OnvifMediaHelpers.UnitToOmnicastSampleRate(profile.AudioEncoderConfiguration.SampleRate,
                    OnvifMediaHelpers.GetRateMultiplicationFactor(profile.AudioEncoderConfiguration.SampleRate)));

                audioEncodersCapsList.Add(audioInputCaps);
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "BuildAudioEncodersCaps: Exit.");

            return audioEncodersCapsList;
        }

        /// <summary>
        /// Reads the first enabled interface with an IPv4 configuration and records whether it uses
        /// DHCP, along with its address and subnet mask, then reads the default gateway. When no
        /// usable address is found, it marks the default IP and subnet mask as unavailable and
        /// returns a FunctionNotSupportedNotEnabled error. A gateway fault after that leaves the
        /// interface data in place.
        /// </summary>
        protected IEnumerator<ITask> GetNetworkSettingsCaps(ResponseMsg responseMsg)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetNetworkSettingsCaps: Entry.");

            NetworkInterface enabledNetworkInterface = null;

            yield return m_deviceService.GetNetworkInterfacesCcr(new GetNetworkInterfaces()).Choice(
                result =>
                {
                    // The interface is chosen in the order the device returns them, skipping
                    // disabled ones and those without an IPv4 Config.
                    enabledNetworkInterface = result != null ?
                        result.FirstOrDefault(nic => nic.Enabled && nic.IPv4 != null && nic.IPv4.Config != null) : null;
                },
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

            IPAddress tmpIp = null;
            bool failedToGetNetworkInterface = false;
            // A fault also lands here, because the response must be OK for the interface to be
            // used.
            if (enabledNetworkInterface != null && responseMsg.IsOk())
            {
                // Kept even if no address is found below, so SetConfig_NetworkSettings can still
                // target this interface token.
                m_networkInterface = enabledNetworkInterface;
                bool dhcpEnabled = enabledNetworkInterface.IPv4.Config.DHCP;
                CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NetworkEnableDhcp, dhcpEnabled);

                // With DHCP on, only a DHCP-assigned address that parses as an IP address is used.
                if (dhcpEnabled && enabledNetworkInterface.IPv4.Config.FromDHCP != null && !String.IsNullOrEmpty(enabledNetworkInterface.IPv4.Config.FromDHCP.Address)
                    && IPAddress.TryParse(enabledNetworkInterface.IPv4.Config.FromDHCP.Address, out tmpIp) && tmpIp != null)
                {
                    CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NetworkIpAddress, enabledNetworkInterface.IPv4.Config.FromDHCP.Address);
                    // Converts the prefix length to a dotted mask; a prefix of 24 corresponds to
                    // 255.255.255.0.
                    var subnetMask = MsgHelpers.ConvertFromPrefixLenghtToSubnetMaskNotation(enabledNetworkInterface.IPv4.Config.FromDHCP.PrefixLength);
                    CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NetworkSubnetMask, subnetMask.ToString());
                }
                else if (!dhcpEnabled && enabledNetworkInterface.IPv4.Config.Manual != null)
                {
                    // With DHCP off, the first manual entry whose address parses is used, and the
                    // rest are ignored.
                    PrefixedIPv4Address manualAddress = enabledNetworkInterface.IPv4.Config.Manual
                        .FirstOrDefault(item => !String.IsNullOrEmpty(item.Address) && IPAddress.TryParse(item.Address, out tmpIp) && tmpIp != null);
                    if (manualAddress != null)
                    {
                        CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NetworkIpAddress, manualAddress.Address);
                        var subnetMask = MsgHelpers.ConvertFromPrefixLenghtToSubnetMaskNotation(manualAddress.PrefixLength);
                        CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NetworkSubnetMask, subnetMask.ToString());
                    }
                    else
                    {
                        DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetNetworkSettingsCaps: DHCP is disabled but cannot found a manual address.");
                        failedToGetNetworkInterface = true;
                    }
                }
                else
                {
                    // Reached when DHCP is on but no valid DHCP address was reported, or when DHCP
                    // is off and there is no Manual list.
                    DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetNetworkSettingsCaps: No DHCP or manual address found.");
                    failedToGetNetworkInterface = true;
                }
            }
            else
            {
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetNetworkSettingsCaps: No enabled network interface card with IPv4 configuration found.");
                failedToGetNetworkInterface = true;
            }
            if (failedToGetNetworkInterface)
            {
                responseMsg.SetErrorInfo(Enums.StatusCode.FunctionNotSupportedNotEnabled, "Unable to query network interface. Will not support network configuration.");
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetNetworkSettingsCaps: Unable to query network interface. Will not support network configuration.");
                // Marks the IP and subnet mask defaults as unavailable, so network configuration
                // is not offered.
                CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NetworkDefaultIpAddress, false);
                CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NetworkDefaultSubnetMask, false);
                yield break;
            }

            NetworkGateway gateway = null;
            yield return m_deviceService.GetNetworkDefaultGatewayCcr(new GetNetworkDefaultGateway()).Choice(
                result => gateway = result != null ? result.NetworkGateway : null,
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

            // The first address that parses is used. When none parses, the gateway capability is
            // simply not written.
            if (gateway != null && gateway.IPv4Address != null)
            {
                var firstAddress = gateway.IPv4Address.FirstOrDefault(addr => !String.IsNullOrEmpty(addr) && IPAddress.TryParse(addr, out tmpIp) && tmpIp != null);
                if (!String.IsNullOrEmpty(firstAddress))
                {
                    CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NetworkDefaultGateway, firstAddress);
                }
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetNetworkSettingsCaps: Exit.");
        }

        /// <summary>
        /// Writes manufacturer, model and firmware into the unit capabilities. On a fault it
        /// substitutes generic names, leaves firmware empty and resets the status. A null result
        /// without a fault writes empty strings.
        /// </summary>
        protected IEnumerator<ITask> GetGeneralCaps(ResponseMsg responseMsg)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetGeneralCaps: Entry.");
            string manufacturer = "";
            string modelname = "";
            string firmware = "";

            yield return m_deviceService.GetDeviceInformationCcr(new GetDeviceInformation()).Choice(
                result =>
                {
                    if (result != null)
                    {
                        manufacturer = result.Manufacturer;
                        modelname = result.Model;
                        firmware = result.FirmwareVersion;
                    }
                },
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

            // The fallback replaces only manufacturer and model, so firmware is written as an
            // empty string.
            if (!responseMsg.IsOk())
            {
                manufacturer = "Unknown Manufacturer";
                modelname = "Generic Onvif Device";

                responseMsg.ResetToOkStatus();
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetGeneralCaps: Unable to query device for manufacturer and modelname info.");
            }

            CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.SystemManufacturer, manufacturer);
            CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.SystemModelName, modelname);
            CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.Firmware, firmware);

            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetGeneralCaps: Exit.");
        }

        /// <summary>
        /// Creates the PTZ wrapper and reports its features. It needs a PTZ template in the
        /// configuration, a PTZ address in the device capabilities, and a profile with a PTZ node
        /// token. A failed preset read disables the preset capabilities but keeps PTZ; any earlier
        /// failure leaves the status non-OK, and GetCapabilities then removes the PTZ entry.
        /// </summary>
        protected virtual IEnumerator<ITask> GetPtzCaps(ResponseMsg responseMsg)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetPtzCaps: Entry.");

            EntityCapsConfiguration capConfiguration = CapsBuilder.Configuration.GetSubEntityCapsConfiguration(EntityType.Ptz);
            if (capConfiguration == null || capConfiguration.Capabilities == null || m_profilesDict == null ||
                m_capabilities == null || m_capabilities.PTZ == null || String.IsNullOrEmpty(m_capabilities.PTZ.XAddr))
            {
                responseMsg.SetErrorInfo(Enums.StatusCode.ReqDataNotAvailableNotSupported, "No ptz capabilities.");
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetPtzCaps: No ptz capabilities.");
                yield break;
            }

            // The first profile in dictionary order that has a PTZ node is used for every PTZ
            // operation.
            Profile ptzProfileToGetCaps = m_profilesDict.Values.FirstOrDefault(p => p != null && p.PTZConfiguration != null && !String.IsNullOrEmpty(p.PTZConfiguration.NodeToken));
            if (ptzProfileToGetCaps == null)
            {
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetPtzCaps: Unable to find a profile that supports ptz.");
                responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Unable to find a profile that supports ptz.");
                yield break;
            }

            // The PTZ client uses its own service address from the capabilities, not the device or
            // media address.
            PTZClientCcr ptzClient = new PTZClientCcr(m_dispatcherQueue, ConnectParams as OnvifConnectParams, m_capabilities.PTZ.XAddr);
            // m_ptz is assigned before initialization, so it stays set even if Initialize fails.
            // A wrapper from an earlier capabilities read is disposed first.
            m_ptz?.Dispose();
            m_ptz = new OnvifProfileSPtz(ptzClient, ptzProfileToGetCaps);

            // Initialize fills the feature flags that the lines below read, so it must run before
            // them.
            yield return new SafeIterativeTask(() => m_ptz.Initialize(responseMsg));

            if (!responseMsg.IsOk())
            {
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "GetPtzCaps: Unable to initialize Ptz");
                yield break;
            }

            // The silent and non-silent variants both follow the same device flag.
            capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzHasSilentContinuousPanTilt, m_ptz.IsContinuousPanTiltSupported);
            capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzHasContinuousPanTilt, m_ptz.IsContinuousPanTiltSupported);
            capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzHasSilentContinuousZoom, m_ptz.IsContinuousZoomSupported);
            capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzHasContinuousZoom, m_ptz.IsContinuousZoomSupported);
            capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzMaximumPresetCount, m_ptz.MaximumNumberOfPresets);
            capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzNumberAuxiliary, m_ptz.NumberOfAuxiliaryCommands);
            capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzHasHomePosition, m_ptz.IsHomeSupported);
            // Always advertised as true.
            capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzPresetsPausePatrolling, true);

            // Presets are read after the main features. A failure here only turns off the preset
            // capabilities.
            yield return new SafeIterativeTask(() => m_ptz.InitializePresets(responseMsg));

            if (!responseMsg.IsOk())
            {
                capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzHasPresets, false);
                capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzHasSilentPresets, false);
                capConfiguration.Capabilities.UpdateOrAdd(ParameterType.PtzCanSetPresets, false);
                // The status is reset so that GetCapabilities keeps the PTZ entity.
                responseMsg.ResetToOkStatus();
            }

            capConfiguration.NumberOfInstances = 1; // Only one ptz per unit for Onvif devices. 

            DebugTrace.Info("OnvifProfileS", UnitGuid, "GetPtzCaps: Exit.");
        }
        # endregion

        # region Set Config

        /// <summary>
        /// Applies configuration to the entity named by the GUID: the unit itself or a sub-entity.
        /// Video streams go to SetConfig_VideoStream. For other entities, only network parameters
        /// are acted on and any other parameter is ignored.
        /// </summary>
        public override IEnumerator<ITask> DoSetConfig(ResponseMsg responseMsg, SetConfigParams setConfigParams)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSetConfig: Entry.");

            // The unit's own GUID selects the top-level caps; any other GUID is searched among the
            // sub-entities.
            EntityCaps entityCaps = Caps.Guid == setConfigParams.EntityGuid ? Caps : Caps.GetSubEntityCapsFromGuid(setConfigParams.EntityGuid);

            if (entityCaps == null)
            {
                responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Entity capabilities are null");
                DebugTrace.Error("OnvifProfileS", UnitGuid, "DoSetConfig: Entity capabilities are null");
                yield break;
            }

            if (entityCaps.Type == EntityType.VideoStream)
            {
                yield return new SafeIterativeTask(() => SetConfig_VideoStream(responseMsg, setConfigParams));
            }
            else
            {
                // DHCP, IP and mask are all sent in one request built from the full parameter set,
                // so the request runs once. Example: parameters Dhcp, Ip and Mask with a
                // successful first call give a single request. After a failed call, the next
                // network parameter tries again.
                bool handledNetworkSettings = false;
                foreach (ParamValuePair param in setConfigParams.Params)
                {
                    switch (param.ParamEnum)
                    {
                        case ParameterType.NetworkEnableDhcp:
                        case ParameterType.NetworkIpAddress:
                        case ParameterType.NetworkSubnetMask:
                            if (handledNetworkSettings == false)
                            {
                                yield return new SafeIterativeTask(() => SetConfig_NetworkSettings(responseMsg, setConfigParams));
                                if (responseMsg.IsOk())
                                    handledNetworkSettings = true;
                            }
                            break;
                        case ParameterType.NetworkDefaultGateway:
                            // Runs once for each gateway parameter present, and does not check
                            // whether an earlier network call failed.
                            yield return new SafeIterativeTask(() => SetConfig_NetworkDefaultGatewaySettings(responseMsg, setConfigParams));
                            break;
                    }
                }
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSetConfig: Exit.");
        }

        /// <summary>
        /// Sends the interface settings built from the parameters and the interface recorded by
        /// GetNetworkSettingsCaps. m_networkInterface is assigned only there, so this needs that
        /// step to have found an interface.
        /// </summary>
        protected IEnumerator<ITask> SetConfig_NetworkSettings(ResponseMsg responseMsg, SetConfigParams setConfigParams)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Entry.");

            // The helper combines the requested values with the current interface configuration.
            NetworkInterfaceSetConfiguration networkInterfaceSetConfig = OnvifDeviceHelpers.BuildNetworkInterfaceSetConfiguration(setConfigParams, m_networkInterface, true);

            bool rebootNeeded = false;
            yield return m_deviceService.SetNetworkInterfacesCcr(new SetNetworkInterfaces()
            {
                InterfaceToken = m_networkInterface.token,
                NetworkInterface = networkInterfaceSetConfig
            }).Choice(
                result => rebootNeeded = (result != null && result.RebootNeeded),
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

            // A reboot flag comes only from a successful result, so the status check in the other
            // branch is not needed here.
            if (rebootNeeded)
            {
                (responseMsg.ResponseParams as OnSetConfigParams).StreamNeedsToBeRestarted = true;
                DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Network configuration successful. Streams need to be restarted.");
            }
            else
            {
                if (!responseMsg.IsOk())
                {
                    DebugTrace.Error("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Unable to change network settings.");
                    yield break;
                }
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Exit.");
        }


        /// <summary>
        /// Changes only the IPv4 default gateway. It first reads the current gateway so the IPv6
        /// addresses can be sent back unchanged, then replaces the IPv4 list with the one requested
        /// address. A failure to read the current gateway stops it before any change.
        /// </summary>
        protected IEnumerator<ITask> SetConfig_NetworkDefaultGatewaySettings(ResponseMsg responseMsg, SetConfigParams setConfigParams)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Entry.");

            NetworkGateway gateway = null;
            yield return m_deviceService.GetNetworkDefaultGatewayCcr(new GetNetworkDefaultGateway()).Choice(
                result => gateway = result != null ? result.NetworkGateway : null,
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

            if (gateway != null)
            {
                // The device receives a single-entry IPv4 list, so any other IPv4 gateways it had
                // are replaced.
                var gatewayToSet = new string[] { string.Empty };
                var ipv4Address = setConfigParams.Params.GetPairOfType(ParameterType.NetworkDefaultGateway);
                if (ipv4Address != null)
                {
                    gatewayToSet[0] = ipv4Address.Value;

                    yield return m_deviceService.SetNetworkDefaultGatewayCcr(new SetNetworkDefaultGateway()
                    {
                        IPv4Address = gatewayToSet,
                        IPv6Address = gateway.IPv6Address
                    }).Choice(
                        EmptyHandler,
                        exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

                    if (!responseMsg.IsOk())
                    {
                        DebugTrace.Error("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Unable to set Network Default Gateway.");
                        responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Unable to set Network Default Gateway.");
                    }
                }
                else
                {
                    DebugTrace.Error("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Unable to set Network Default Gateway.");
                    responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Unable to set Network Default Gateway.");
                }
            }
            else
            {
                DebugTrace.Error("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Unable to get current Network Default Gateway.");
                responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Unable to get current Network Default Gateway.");
                yield break;
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_NetworkSettings: Exit.");
        }

        /// <summary>
        /// Applies stream settings to the encoder configuration of the profile recorded in the
        /// stream's caps. The configuration is changed from the parameters, clamped to the device's
        /// option ranges, then sent. When the helper reports nothing to apply, or the options come
        /// back empty, nothing is sent.
        /// </summary>
        protected virtual IEnumerator<ITask> SetConfig_VideoStream(ResponseMsg responseMsg, SetConfigParams setConfigParams)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_VideoStream: Entry.");

            // Clears any status left by an earlier step, so a fault seen below comes from this
            // method only.
            responseMsg.ResetToOkStatus();

            OnSetConfigParams onSetConfigParams = responseMsg.ResponseParams as OnSetConfigParams;

            EntityCaps entityCaps = Caps.GetSubEntityCapsFromGuid(setConfigParams.EntityGuid);
            if (entityCaps == null || entityCaps.Type != EntityType.VideoStream)
            {
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "SetConfig_VideoStream: Trying to set VideoStream configuration but unable to get entity caps.");
                responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Trying to set VideoStream configuration but unable to get entity caps.");
                yield break;
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_VideoStream: Setting config for " + entityCaps.Name + ".");
            // The profile token stored in the stream caps is the key into m_profilesDict, which
            // GetProfiles filled.
            string token = entityCaps.InternalParams[ParameterType.InternalProfileSToken].Value;

            VideoEncoderConfiguration VEC = m_profilesDict[token].VideoEncoderConfiguration;
            string vecToken = VEC.token;
            if (VEC != null && onSetConfigParams != null)
            {
                // The helper may change VEC through ref. When it returns false, no request is sent
                // and only the summary is logged.
                if(OnvifMediaHelpers.BuildVideoEncoderConfiguration(entityCaps, setConfigParams, ref VEC))
                {
                    VideoEncoderConfigurationOptions veco = null;

                    // The options are requested with the token read before the helper ran, so the
                    // token the device knows is used.
                    yield return m_mediaService.GetVideoEncoderConfigurationOptionsCcr(new GetVideoEncoderConfigurationOptions()
                    {
                        ConfigurationToken = vecToken
                    }).Choice(
                        result => veco = result?.Options,
                        exception => SoapFaultHelper.HandleServiceException(responseMsg, exception)
                    );

                    if (!responseMsg.IsOk())
                    {
                        DebugTrace.Error("OnvifProfileS", UnitGuid,
                            $"SetConfig_VideoStream: Unable to get specific video encoder configuration options for vec : {vecToken}");
                        yield break;
                    }

                    if (veco != null)
                    {
                        // Clamps the edited values to the ranges the device reported, so the set
                        // request stays within the options.
                        OnvifMediaHelpers.CapVECAccordingToVECOptions(veco, ref VEC);

                        yield return m_mediaService.SetVideoEncoderConfigurationCcr(new SetVideoEncoderConfiguration()
                        {
                            Configuration = VEC
                        }).Choice(
                            EmptyHandler,
                            exception => SoapFaultHelper.HandleServiceException(responseMsg, exception)
                        );

                        if (!responseMsg.IsOk())
                        {
                            DebugTrace.Error("OnvifProfileS", UnitGuid,
                                "SetConfig_VideoStream: Unable to set video encoder configuration with specific video encoder configuration options.");
                            yield break;
                        }
                    }
                    else
                    {
                        DebugTrace.Warning("OnvifProfileS", UnitGuid,
                            $"SetConfig_VideoStream: Unable to get video encoder configuration options for video encoder configuration: {VEC.token}.");
                    }
                }

                DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_VideoStream: " +
                    $"Codec: {VEC.Encoding.ToString()} Profile: {entityCaps.InternalParams[ParameterType.InternalProfileSToken].Value} VEC: {VEC.token}.");
            }
            else
            {
                responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, $"Video encoder configuration {vecToken} is null");
                DebugTrace.Error("OnvifProfileS", UnitGuid, $"SetConfig_VideoStream: Video encoder configuration: {vecToken} is null");
                yield break;
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "SetConfig_VideoStream: Exit.");
        }

        # endregion
        # region Send Command
        /// <summary>
        /// Returns the device's stream URI for a video stream, in the transport named by the
        /// VdtStreamType parameter. For unicast, the host is replaced with the connection IPv4
        /// address. A missing entity, missing parameter or bad URI leaves the value empty, and the
        /// final check then reports an invalid URI.
        /// </summary>
        public override IEnumerator<ITask> DoSendCommand_GetStreamUri(ResponseMsg responseMsg, Command sendCommandParams)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_GetStreamUri: Entry.");

            ParamValuePairResponse getUriResponse = new ParamValuePairResponse()
            {
                ParamEnum = Enums.ParameterType.DltInputURI
            };

            EntityCaps entityCaps = Caps.GetSubEntityCapsFromGuid(sendCommandParams.EntityGuid);
            if (entityCaps != null)
            {
                DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_GetStreamUri: Requesting Stream Uri for " +
                    entityCaps.ParentCaps.Name + ": " + entityCaps.Name + ".");

                string profileToken = String.Empty;
                // The profile token is put into stream caps when they are built, so its absence
                // means the entity is not a stream this driver built.
                if (entityCaps.InternalParams.Contains(Enums.ParameterType.InternalProfileSToken))
                {
                    profileToken = entityCaps.InternalParams[Enums.ParameterType.InternalProfileSToken].Value;
                }
                else
                {
                    DebugTrace.Error("OnvifProfileS", UnitGuid, "DoSendCommand_GetStreamUri: Profile token is missing in stream caps. Unable to send a GetStreamUri request.");
                    responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Profile token is missing in stream caps. Unable to send a GetStreamUri request.");
                    yield break;
                }

                if (sendCommandParams.Params.Contains(Enums.ParameterType.VdtStreamType) && !String.IsNullOrEmpty(profileToken))
                {
                    StreamSetup streamSetup = new StreamSetup();
                    // Maps the stream type to an ONVIF setup: multicast_udp gives multicast over
                    // UDP; rtsp_http, rtsp_tcp and unicast_udp give unicast over HTTP, RTSP or
                    // UDP.
                    switch (sendCommandParams.Params.GetPairOfType(ParameterType.VdtStreamType).Value)
                    {
                        case "multicast_udp":
                            streamSetup = new StreamSetup()
                            {
                                Stream = StreamType.RTPMulticast,
                                Transport = new OnvifServicesLatest.Transport()
                                {
                                    Protocol = TransportProtocol.UDP
                                }
                            };
                            break;
                        case "rtsp_http":
                            streamSetup = new StreamSetup()
                            {
                                Stream = StreamType.RTPUnicast,
                                Transport = new OnvifServicesLatest.Transport()
                                {
                                    Protocol = TransportProtocol.HTTP
                                }
                            };
                            break;
                        case "rtsp_tcp":
                            streamSetup = new StreamSetup()
                            {
                                Stream = StreamType.RTPUnicast,
                                Transport = new OnvifServicesLatest.Transport()
                                {
                                    Protocol = TransportProtocol.RTSP
                                }
                            };
                            break;
                        case "unicast_udp":
                            streamSetup = new StreamSetup()
                            {
                                Stream = StreamType.RTPUnicast,
                                Transport = new OnvifServicesLatest.Transport()
                                {
                                    Protocol = TransportProtocol.UDP
                                }
                            };
                            break;
                        default:
                            DebugTrace.Error("OnvifProfileS", UnitGuid, "DoSendCommand_GetStreamUri: Omnicast is using an unsupported connection type.");
                            responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Omnicast is using an unsupported connection type.");
                            yield break;
                    }

                    MediaUri mediaUri = null;
                    yield return m_mediaService.GetStreamUriCcr(new GetStreamUri()
                    {
                        ProfileToken = profileToken,
                        StreamSetup = streamSetup
                    }).Choice(
                        result => mediaUri = result != null ? result.MediaUri : null,
                        exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

                    // Only an absolute, well-formed URI is used. Otherwise the value stays empty
                    // and the final check reports it.
                    if (mediaUri != null && Uri.IsWellFormedUriString(mediaUri.Uri, UriKind.Absolute))
                    {
                        // UriBuilder keeps the scheme, port, path and query, so only the host
                        // changes below.
                        UriBuilder uriBuilderTmp = new UriBuilder(mediaUri.Uri);

                        // Only set host name to an explicit host name if we are not a multicast streaming
                        if (streamSetup.Stream != StreamType.RTPMulticast)
                        {
                            // For example, a device URI naming its own host on port 554 keeps port
                            // 554 and its path but now points at ConnectParams.IPv4.
                            uriBuilderTmp.Host = ConnectParams.IPv4;
                        }

                        // Uri.ToString returns the unescaped form of the rebuilt address.
                        getUriResponse.Value = uriBuilderTmp.Uri.ToString();
                    }

                    if (!responseMsg.IsOk())
                    {
                        DebugTrace.Error("OnvifProfileS", UnitGuid, "DoSendCommand_GetStreamUri: Failed during GetStreamUri Soap request.");
                        yield break;
                    }
                }
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, $"DoSendCommand_GetStreamUri: Stream uri returned by unit is {getUriResponse.Value}.");

            OnCommand responseParams = responseMsg.ResponseParams as OnCommand;
            // Success is set only when a URI was produced and the response carries OnCommand
            // parameters.
            if (responseParams != null && !String.IsNullOrEmpty(getUriResponse.Value))
            {
                responseParams.Params.Add(getUriResponse);
                responseParams.StatusCode = Enums.StatusCode.Success;
            }
            else
            {
                DebugTrace.Error("OnvifProfileS", UnitGuid, "DoSendCommand_GetStreamUri: Stream uri obtained from unit is invalid.");
                responseMsg.SetErrorInfo(Enums.StatusCode.InvalidCallUnspecifiedError, "Stream uri obtained from unit is invalid.");
                yield break;
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_GetStreamUri: Exit.");
        }

        /// <summary>
        /// Checks that the unit responds. With UsernameToken authentication it first reads the unit
        /// clock through a temporary client and stores the offset in ConnectParams.TimeDiff; if
        /// that succeeds, the ping ends there. Otherwise it resets the status and reads the network
        /// interfaces, comparing the first enabled one's hardware address with the recorded
        /// interface. An address mismatch is only logged.
        /// </summary>
        public override IEnumerator<ITask> DoSendCommand_Ping(ResponseMsg responseMsg, Command sendCommandParams)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_Ping: Entry.");
            if (ConnectParams != null && ConnectParams is OnvifConnectParams && ((ConnectParams as OnvifConnectParams).AuthMethod == AuthenticationMethod.UsernameToken))
            {
                string deviceServiceAddress = OnvifConnectionHelpers.BuildDeviceServiceAddress(ConnectParams);
                // The temporary client gets a separate OnvifConnectParams instance built from
                // ConnectParams, while TimeDiff is written back to the unit's own ConnectParams
                // below.
                OnvifConnectParams onvifConnectParams = new OnvifConnectParams(ConnectParams);
                SystemDateTime unitOnvifDT = null;
                // The using block disposes the temporary client as soon as the time request
                // finishes.
                using (DeviceClientCcr deviceService = new DeviceClientCcr(m_dispatcherQueue, onvifConnectParams, deviceServiceAddress))
                {
                    yield return deviceService.GetSystemDateAndTimeCcr(new GetSystemDateAndTime()).Choice(
                        result => unitOnvifDT = result != null ? result.SystemDateAndTime : null,
                        exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));
                }

                if (unitOnvifDT != null && unitOnvifDT.UTCDateTime != null)
                {
                    DateTime? unitUtcDt = ServiceHelper.ConvertOnvifDateTimeToSystemDateTime(unitOnvifDT.UTCDateTime);
                    // The offset is unit UTC minus local UTC. A unit clock 30 seconds ahead gives
                    // plus 30 seconds, and a time that cannot be converted gives zero.
                    TimeSpan timeDifference = unitUtcDt.HasValue ? (unitUtcDt.Value - DateTime.UtcNow) : TimeSpan.Zero;
                    (ConnectParams as OnvifConnectParams).TimeDiff = timeDifference;
                }

                if (responseMsg.IsOk())
                {
                    DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_Ping: Successfully synchronized time with unit during ping.");
                    DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_Ping: Exit.");
                    yield break;
                }
                else
                {
                    DebugTrace.Warning("OnvifProfileS", UnitGuid, "DoSendCommand_Ping: Failed to synchronize time with unit during ping. Fallback to standard ping mechanism.");
                    // The status is reset so that the interface read below decides the result.
                    responseMsg.ResetToOkStatus();
                }
            }

            NetworkInterface[] networkInterfaces = null;
            yield return m_deviceService.GetNetworkInterfacesCcr(new GetNetworkInterfaces()).Choice(
                result => networkInterfaces = result,
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

            if (networkInterfaces != null && networkInterfaces.Any())
            {
                // The first enabled interface with Info is compared, which may differ from the one
                // chosen by GetNetworkSettingsCaps.
                var nic = networkInterfaces.FirstOrDefault(item => item != null && item.Enabled && item.Info != null);

                if (nic != null && m_networkInterface != null && m_networkInterface.Info != null)
                {
                    if (nic.Info.HwAddress != m_networkInterface.Info.HwAddress)
                    {
                        DebugTrace.Warning("OnvifProfileS", UnitGuid,
                            $"DoSendCommand_Ping: When pinging unit {responseMsg.UnitGuid}, responding unit had a different mac address. Unit responded with mac address:{nic.Info.HwAddress}.");
                    }
                    else
                    {
                        DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_Ping: Succesfully pinged and validated mac address of unit.");
                    }
                }
                else
                {
                    DebugTrace.Warning("OnvifProfileS", UnitGuid,
                    $"DoSendCommand_Ping: Unable to validate Mac address for unit {responseMsg.UnitGuid}, information not available in response message.");
                }

            }
            else
            {
                DebugTrace.Warning("OnvifProfileS", UnitGuid, $"DoSendCommand_Ping: Unit {responseMsg.UnitGuid} did not return any network interface.");
            }


            // Only a fault in the interface request leaves a non-OK status. A missing interface or
            // a different address is reported only through warnings.
            if (!responseMsg.IsOk())
            {
                DebugTrace.Error("OnvifProfileS", UnitGuid, "DoSendCommand_Ping: Unable to get a valid response to our ping request.");
            }
            else
            {
                DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_Ping: Exit.");
            }
        }

        /// <summary>
        /// Sends one reboot request. A fault is written to the response, and on success only a log
        /// line records it.
        /// </summary>
        public override IEnumerator<ITask> DoSendCommand_RebootUnit(ResponseMsg responseMsg, Command sendCommandParams)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_RebootUnit: Entry.");

            yield return m_deviceService.SystemRebootCcr(new SystemReboot()).Choice(
                result => DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_RebootUnit: Successfully sent a Reboot command to the unit."),
                exception => SoapFaultHelper.HandleServiceException(responseMsg, exception));

            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_RebootUnit: Exit.");
        }

        /// <summary>
        /// Passes the command to the PTZ wrapper created during capability discovery. Without that
        /// wrapper, the command is dropped and the response stays OK.
        /// </summary>
        public override IEnumerator<ITask> DoSendCommand_Ptz(ResponseMsg responseMsg, Command sendCommandParams)
        {
            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_Ptz: Entry.");

            if (m_ptz == null)
            {
                DebugTrace.Warning("OnvifProfileS", UnitGuid, "DoSendCommand_Ptz: PTZ command received but no PTZ present.");
                yield break;
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, $"DoSendCommand_Ptz: Sending command of type: {sendCommandParams.CommandType}.");

            yield return new SafeIterativeTask(() => m_ptz.ExecutePtzCommand(responseMsg, sendCommandParams));

            if (!responseMsg.IsOk())
            {
                DebugTrace.Error("OnvifProfileS", UnitGuid, $"DoSendCommand_Ptz: Failed to send the command of type: {sendCommandParams.CommandType}.");
                yield break;
            }

            DebugTrace.Info("OnvifProfileS", UnitGuid, "DoSendCommand_Ptz: Exit.");

        }

        # endregion
        #endregion
        /// <summary>
        /// Iterator methods cannot return values, so MapProfilesToVideoStreams hands back its
        /// chosen profiles through this callback.
        /// </summary>
        protected delegate void GetProfilesToMapReturnDelegate(List<Profile> profileToCreate);

        /// <summary>
        /// Callback through which BuildVideoEncodersCaps hands back the encoder caps it built, for
        /// the same reason.
        /// </summary>
        protected delegate void BuildVideoEncodersCapsReturnDelegate(List<EntityCapsConfiguration> entityCaps);
    }
}
