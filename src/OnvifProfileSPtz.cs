/*
 * Drives the pan-tilt-zoom head of one ONVIF media profile through a PTZ client whose calls run as
 * CCR iterator tasks. Initialize must run first. It fetches the profile's PTZ node, which feeds
 * the capability properties and picks the continuous velocity spaces, and until it succeeds
 * ExecutePtzCommand answers Retry. InitializePresets then reads the device presets and sorts them.
 * Names of the form Omni plus a number go into a number-to-token map, and all other tokens go into
 * a list. ExecutePtzCommand dispatches each client command, keeps the last pan, tilt and zoom
 * speeds between calls, and turns known SOAP faults into readable messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Microsoft.Ccr.Core;

using UnitDriverBase;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using ONVIFCommunicationLayer.PTZ;
using ONVIFCommunicationLayer.ServiceWrappers;

namespace OnvifProfileSUnitDriver
{
    // PTZ Interface
    internal class OnvifProfileSPtz
    {
        private readonly PTZClientCcr m_ptzClientCcr;
        /// <summary>
        /// Null until Initialize gets a node back; while it is null every capability property
        /// reports zero or false.
        /// </summary>
        private OnvifServicesLatest.PTZNode m_ptzNode;
        private readonly OnvifServicesLatest.Profile m_profile;
        /// <summary>
        /// Maps the number N of each preset named Omni N to its device token; filled by
        /// InitializePresets and SetPreset, pruned by GotoPreset and ClearPreset.
        /// </summary>
        private readonly ThreadSafeDictionary<int, string> m_genetecPresets = new ThreadSafeDictionary<int, string>();
        /// <summary>
        /// Tokens of presets whose names don't parse as Omni plus a number; when the device reports
        /// TooManyPresets, ExecutePtzCommand deletes these one at a time from the front of the list
        /// to make room.
        /// </summary>
        private readonly List<string> m_nonGenetecPresets = new List<string>();
        /// <summary>
        /// Set by InitializeSpeeds only when the node offers a space whose URI equals the profile's
        /// default; while null, that axis is left out of ContinuousMove requests.
        /// </summary>
        private OnvifServicesLatest.Space2DDescription m_continuousPanTiltVelocitySpace;
        private OnvifServicesLatest.Space1DDescription m_continuousZoomVelocitySpace;
        /// <summary>
        /// Last requested speeds on the -100..100 command scale. Each ContinuousMove sends all
        /// three, so a pan-tilt command keeps an ongoing zoom going and a zoom command keeps an
        /// ongoing pan-tilt going; the stop commands zero them.
        /// </summary>
        private int m_nCurrentPanSpeed;
        private int m_nCurrentTiltSpeed;
        private int m_nCurrentZoomSpeed;
        private bool m_ptzInitialized;
        // Keeps track of the presets' initialization, since it can take a while to send all requests
        private bool m_ptzPresetsInitialized;
        /// <summary>
        /// Counts preset-store commands within one ExecutePtzCommand call chain, so the
        /// TooManyPresets delete-and-retry happens at most once.
        /// </summary>
        private int m_setPresetAttemptCount;
        protected bool m_isDisposed;

        public OnvifProfileSPtz(PTZClientCcr ptzClientCcr, OnvifServicesLatest.Profile profile)
        {
            this.m_ptzClientCcr = ptzClientCcr;
            this.m_profile = profile;
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body once. Only an explicit Dispose call disposes the PTZ client handed to the
        /// constructor; the finalizer passes false and leaves other managed objects alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    if (m_ptzClientCcr != null) { this.m_ptzClientCcr.Dispose(); }
                }
                m_isDisposed = true;
            }
        }

        ~OnvifProfileSPtz()
        {
            Dispose(false);
        }
        #endregion

        #region Capabilities

        public int MaximumNumberOfPresets
        {
            get
            {
                if (m_ptzNode == null)
                {
                    return 0;
                }
                return m_ptzNode.MaximumNumberOfPresets;
            }
        }

        public int NumberOfAuxiliaryCommands
        {
            get
            {
                if (m_ptzNode == null || m_ptzNode.AuxiliaryCommands == null)
                {
                    return 0;
                }
                return m_ptzNode.AuxiliaryCommands.Length;
            }
        }

        public bool IsHomeSupported
        {
            get { return m_ptzNode != null && m_ptzNode.HomeSupported; }
        }

        public bool IsContinuousPanTiltSupported
        {
            // True only once InitializeSpeeds has matched the profile's default pan-tilt velocity
            // space on the node.
            get { return m_continuousPanTiltVelocitySpace != null; }
        }

        public bool IsContinuousZoomSupported
        {
            get { return m_continuousZoomVelocitySpace != null; }
        }
        #endregion

        #region Server Supported Commands

        /// <summary>
        /// Fails at once when the profile has no PTZ configuration. Otherwise it asks the device
        /// for the node named by the configuration's NodeToken. A null result leaves m_ptzNode null
        /// but still counts as success, and the speed spaces then stay unset.
        /// </summary>
        public IEnumerator<ITask> Initialize(ResponseMsg responseMsg)
        {
            if (m_profile == null || m_profile.PTZConfiguration == null)
            {
                responseMsg.SetErrorInfo(StatusCode.Fail, "No ptz Configuration.");
                yield break;
            }

            yield return this.m_ptzClientCcr.GetNodeCcr(new OnvifServicesLatest.PTZ.GetNode()
            {
                NodeToken = m_profile.PTZConfiguration.NodeToken
            }).Choice(
                result => { m_ptzNode = result == null ? null : result.PTZNode; },
                exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); }
            );

            // The fault handler marks responseMsg as failed; this replaces its message with a
            // generic one and leaves m_ptzInitialized false, so later commands keep getting Retry.
            if (!responseMsg.IsOk())
            {
                responseMsg.SetErrorInfo(StatusCode.Fail, "Unable to get ptz node.");
                yield break;
            }

            InitializeSpeeds();
            m_ptzInitialized = true;
        }

        /// <summary>
        /// Clears the flag and both collections before reloading. While the GetPresets request is
        /// in flight, the preset commands see an uninitialized state and do nothing instead of
        /// using stale tokens.
        /// </summary>
        public IEnumerator<ITask> ReinitializePresets(ResponseMsg responseMsg)
        {
            m_ptzPresetsInitialized = false;
            m_genetecPresets.Clear();
            m_nonGenetecPresets.Clear();
            yield return new SafeIterativeTask(() => this.InitializePresets(responseMsg));
        }

        /// <summary>
        /// Skips the device request when Initialize has not succeeded or the node allows no
        /// presets. The flag is set at the end in every case, including a failed GetPresets, so
        /// preset commands then run against whatever the collections hold.
        /// </summary>
        public IEnumerator<ITask> InitializePresets(ResponseMsg responseMsg)
        {
            // Get presets
            if (m_ptzInitialized && m_ptzNode.MaximumNumberOfPresets > 0)
            {
                OnvifServicesLatest.PTZPreset[] presets = null;
                yield return this.m_ptzClientCcr.GetPresetsCcr(new OnvifServicesLatest.PTZ.GetPresets()
                {
                    ProfileToken = m_profile.token
                }).Choice(
                    result => { presets = result; },
                    exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });

                if (presets != null)
                {
                    foreach (OnvifServicesLatest.PTZPreset preset in presets)
                    {
                        // The prefix check ignores case, so "omni3" also counts as preset 3. A name
                        // such as "OmniBus", with no number after the prefix, is not one of ours.
                        int n;
                        // int.TryParse with its default style also accepts surrounding whitespace
                        // and a leading sign, so "Omni 7" maps to 7 and "Omni-2" to -2.
                        if (!string.IsNullOrEmpty(preset.Name) && preset.Name.StartsWith("Omni", true, CultureInfo.InvariantCulture)
                            && int.TryParse(preset.Name.Substring("Omni".Length), out n))
                        {
                            // When two device presets share a number, the first token listed wins;
                            // the later one goes into neither collection.
                            if (!m_genetecPresets.ContainsKey(n))
                            {
                                m_genetecPresets.Add(n, preset.token);
                            }
                        }
                        else
                        {
                            // These tokens are used only as deletion candidates when the device's
                            // preset storage is full.
                            m_nonGenetecPresets.Add(preset.token);
                        }
                    }
                }
            }

            m_ptzPresetsInitialized = true;
        }

        /// <summary>
        /// Runs one client command against the profile. It returns Retry status when Initialize has
        /// not succeeded, and InvalidParameter for unknown command types or for missing or
        /// non-integer parameters. Preset commands run in a nested task. After the switch, any SOAP
        /// fault left on responseMsg becomes a readable message or, for TooManyPresets, a
        /// delete-and-retry.
        /// </summary>
        public IEnumerator<ITask> ExecutePtzCommand(ResponseMsg responseMsg, Command sendCommandParams)
        {
            OnvifServicesLatest.PTZSpeed ptzSpeed;
            if (m_ptzInitialized)
            {
                switch (sendCommandParams.CommandType)
                {
                    case CommandType.PtzContinousDirection:
                        {
                            // The parse writes pan and tilt straight into the stored fields, and
                            // the stored zoom speed is sent along unchanged.
                            if (sendCommandParams.Params.TryGetValue(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.HorizontalAngularSpeed, out ParamValuePair horizontalAngularSpeed) &&
                                sendCommandParams.Params.TryGetValue(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.VerticalAngularSpeed, out ParamValuePair verticalAngularSpeed) &&
                                horizontalAngularSpeed.TryGetIntValue(ref this.m_nCurrentPanSpeed) && verticalAngularSpeed.TryGetIntValue(ref this.m_nCurrentTiltSpeed))
                            {
                                SetContinuousPtzSpeed(this.m_nCurrentPanSpeed, this.m_nCurrentTiltSpeed, this.m_nCurrentZoomSpeed, out ptzSpeed);
                                // Null means the node exposed neither a pan-tilt nor a zoom
                                // velocity space, so continuous motion can't be expressed.
                                if (ptzSpeed != null)
                                {
                                    yield return this.m_ptzClientCcr.ContinuousMoveCcr(new OnvifServicesLatest.PTZ.ContinuousMove()
                                    {
                                        ProfileToken = m_profile.token,
                                        Velocity = ptzSpeed
                                    }).Choice(CcrServiceBase.EmptyHandler, exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });
                                }
                                else
                                {
                                    responseMsg.ResponseParams.StatusCode = StatusCode.InvalidParameter;
                                    yield break;
                                }
                            }
                            else
                            {
                                responseMsg.ResponseParams.StatusCode = StatusCode.InvalidParameter;
                                yield break;
                            }
                            break;
                        }
                    case CommandType.PtzContinousZoom:
                        {
                            if (sendCommandParams.Params.TryGetValue(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.ZoomDirection, out ParamValuePair zoomDirection) &&
                                sendCommandParams.Params.TryGetValue(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.Speed, out ParamValuePair speed) && speed.TryGetIntValue(ref this.m_nCurrentZoomSpeed))
                            {
                                // Zoom direction is carried by the sign. Speed 40 with "wide" is
                                // stored and sent as -40, and with any other direction value as
                                // +40. The negated value stays stored for later pan-tilt commands.
                                if (zoomDirection.Value == "wide")
                                {
                                    this.m_nCurrentZoomSpeed = -this.m_nCurrentZoomSpeed;
                                }
                                SetContinuousPtzSpeed(this.m_nCurrentPanSpeed, this.m_nCurrentTiltSpeed, this.m_nCurrentZoomSpeed, out ptzSpeed);
                                if (ptzSpeed != null)
                                {
                                    yield return this.m_ptzClientCcr.ContinuousMoveCcr(new OnvifServicesLatest.PTZ.ContinuousMove()
                                    {
                                        ProfileToken = m_profile.token,
                                        Velocity = ptzSpeed
                                    }).Choice(CcrServiceBase.EmptyHandler, exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });
                                }
                                else
                                {
                                    responseMsg.ResponseParams.StatusCode = StatusCode.InvalidParameter;
                                    yield break;
                                }
                            }
                            else
                            {
                                responseMsg.ResponseParams.StatusCode = StatusCode.InvalidParameter;
                                yield break;
                            }
                            break;
                        }
                    case CommandType.StopAction:
                        {
                            // Only pan-tilt stops; the stored zoom speed is kept, so a running
                            // zoom is not halted and the next direction command resends it.
                            this.m_nCurrentPanSpeed = 0;
                            this.m_nCurrentTiltSpeed = 0;
                            yield return this.m_ptzClientCcr.StopCcr(new OnvifServicesLatest.PTZ.Stop()
                            {
                                ProfileToken = m_profile.token,
                                PanTilt = true,
                                PanTiltSpecified = true,
                            }).Choice(CcrServiceBase.EmptyHandler, exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });

                            break;
                        }
                    case CommandType.StopZoomAction:
                        {
                            // Counterpart of StopAction for the zoom axis only; pan and tilt
                            // speeds stay stored.
                            this.m_nCurrentZoomSpeed = 0;
                            yield return this.m_ptzClientCcr.StopCcr(new OnvifServicesLatest.PTZ.Stop()
                            {
                                ProfileToken = m_profile.token,
                                Zoom = true,
                                ZoomSpecified = true,
                            }).Choice(CcrServiceBase.EmptyHandler, exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });

                            break;
                        }
                    case CommandType.RecallPresetPosition:
                        {
                            // Incremented before SetPreset runs, so the TooManyPresets handler
                            // below sees 1 on the first try and 2 on the retry it starts itself.
                            this.m_setPresetAttemptCount++;
                            int presetNumber = 0;
                            if (sendCommandParams.Params.TryGetValue(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.PresetNumber, out ParamValuePair presetNumberParamValuePair) && presetNumberParamValuePair.TryGetIntValue(ref presetNumber))
                            {
                                // This command stores the head's current position into the
                                // numbered preset through SetPreset, either creating or
                                // overwriting the device preset.
                                yield return new SafeIterativeTask(() => this.SetPreset(responseMsg, presetNumber));
                            }
                            else
                            {
                                responseMsg.ResponseParams.StatusCode = StatusCode.InvalidParameter;
                                yield break;
                            }

                            break;
                        }
                    case CommandType.ExecutePreset:
                        {
                            int presetNumber = 0;
                            if (sendCommandParams.Params.TryGetValue(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.PresetNumber, out ParamValuePair presetNumberParamValuePair) && presetNumberParamValuePair.TryGetIntValue(ref presetNumber))
                            {
                                // GotoPreset moves only to presets already in the numbered map; an
                                // unknown number returns without an error status.
                                yield return new SafeIterativeTask(() => this.GotoPreset(responseMsg, presetNumber));
                            }
                            else
                            {
                                responseMsg.ResponseParams.StatusCode = StatusCode.InvalidParameter;
                                yield break;
                            }

                            break;
                        }
                    case CommandType.DeletePreset:
                        {
                            int presetNumber = 0;
                            if (sendCommandParams.Params.TryGetValue(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.PresetNumber, out ParamValuePair presetNumberParamValuePair) && presetNumberParamValuePair.TryGetIntValue(ref presetNumber))
                            {
                                // As with GotoPreset, a number missing from the map is ignored
                                // without an error status.
                                yield return new SafeIterativeTask(() => this.ClearPreset(responseMsg, presetNumber));
                            }
                            else
                            {
                                responseMsg.ResponseParams.StatusCode = StatusCode.InvalidParameter;
                                yield break;
                            }

                            break;
                        }
                    case CommandType.PtzAutoHome:
                        {
                            // A NoHomePosition fault from this call is turned into a message after
                            // the switch.
                            yield return this.m_ptzClientCcr.GotoHomePositionCcr(new OnvifServicesLatest.PTZ.GotoHomePosition()
                            {
                                ProfileToken = m_profile.token
                            }).Choice(CcrServiceBase.EmptyHandler, exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });

                            break;
                        }
                    default:
                        {
                            // Unlike the other invalid-parameter paths, this one falls through to
                            // the fault mapping and the counter reset below.
                            responseMsg.ResponseParams.StatusCode = StatusCode.InvalidParameter;
                            break;
                        }
                }

                // Status-only failures such as InvalidParameter are left as they are; only a
                // stored service exception is matched against the fault names.
                if (!responseMsg.IsOk() && responseMsg.Exception != null)
                {
                    if (SoapFaultHelper.IsSoapFaultOfExpectedType(responseMsg.Exception, new[] { "NoToken" }))
                    {
                        responseMsg.SetErrorInfo(StatusCode.Fail, "No token found for the requested preset.\r\n");
                    }
                    else if (SoapFaultHelper.IsSoapFaultOfExpectedType(responseMsg.Exception, new[] { "MovingPTZ" }))
                    {
                        responseMsg.SetErrorInfo(StatusCode.Fail, "Cannot execute command while PTZ unit is moving.\r\n");
                    }
                    else if (SoapFaultHelper.IsSoapFaultOfExpectedType(responseMsg.Exception, new[] { "NoHomePosition" }))
                    {
                        responseMsg.SetErrorInfo(StatusCode.Fail, "No Home Position set.\r\n");
                    }
                    else if (SoapFaultHelper.IsSoapFaultOfExpectedType(responseMsg.Exception, new[] { "TooManyPresets" }))
                    {
                        // We have a full of presets of which some might not be created by us, attempt to delete them in order to create more for us
                        if (m_setPresetAttemptCount < 2 && this.m_nonGenetecPresets != null && m_nonGenetecPresets.Count > 0)
                        {
                            // The status is reset before RemovePreset so that call's own outcome
                            // can be read. Worked case: the first store fails with TooManyPresets
                            // at count 1, so the first foreign token is deleted and the command
                            // reruns at count 2. A second TooManyPresets then ends with "Unable to
                            // set preset."
                            responseMsg.ResetToOkStatus();
                            yield return this.m_ptzClientCcr.RemovePresetCcr(new OnvifServicesLatest.PTZ.RemovePreset()
                            {
                                ProfileToken = m_profile.token,
                                PresetToken = m_nonGenetecPresets[0]
                            }).Choice(CcrServiceBase.EmptyHandler, exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });

                            if (responseMsg.IsOk())
                            {
                                // The token leaves the list only after the device confirmed the
                                // deletion.
                                m_nonGenetecPresets.RemoveAt(0);
                                // The nested call resets m_setPresetAttemptCount to zero when it
                                // finishes, and this outer call does the same afterwards.
                                yield return new SafeIterativeTask(() => this.ExecutePtzCommand(responseMsg, sendCommandParams));
                            }
                            else
                            {
                                responseMsg.SetErrorInfo(StatusCode.Fail, "Unable to set preset.");
                            }
                        }
                        else
                        {
                            responseMsg.SetErrorInfo(StatusCode.Fail, "Unable to set preset.");
                        }
                    }
                }
            }
            else
            {
                responseMsg.ResponseParams.StatusCode = StatusCode.Retry;
            }

            // Reached by every path that does not leave through yield break, including Retry and
            // the recursive retry, so the next command normally starts counting from zero.
            m_setPresetAttemptCount = 0;
        }

        /// <summary>
        /// Stores the head's current position under the numbered preset. It does nothing when the
        /// presets are not initialized and leaves responseMsg untouched.
        /// </summary>
        private IEnumerator<ITask> SetPreset(ResponseMsg responseMsg, int presetNumber)
        {
            if (m_ptzPresetsInitialized)
            {
                // An unknown number triggers a reload first, since the device may hold an
                // Omni-named preset created after the last load. A hit after that means the
                // existing token is overwritten instead of a new preset being added.
                if (!m_genetecPresets.ContainsKey(presetNumber))
                {
                    yield return new SafeIterativeTask(() => this.ReinitializePresets(responseMsg));
                }

                var newPreset = false;
                var presetToken = string.Empty;
                // The name encodes the number so InitializePresets can rebuild the map later:
                // number 5 becomes Omni5.
                var presetName = "Omni" + presetNumber.ToString();
                if (m_genetecPresets.ContainsKey(presetNumber))
                {
                    yield return this.m_ptzClientCcr.SetPresetCcr(new OnvifServicesLatest.PTZ.SetPreset()
                    {
                        ProfileToken = m_profile.token,
                        PresetName = presetName,
                        PresetToken = m_genetecPresets[presetNumber]
                    }).Choice(
                        result => { presetToken = result == null ? null : result.PresetToken; },
                        exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });
                }
                else
                {
                    newPreset = true;
                    yield return this.m_ptzClientCcr.SetPresetCcr(new OnvifServicesLatest.PTZ.SetPreset()
                    {
                        ProfileToken = m_profile.token,
                        PresetName = presetName
                    }).Choice(
                        result => { presetToken = result == null ? null : result.PresetToken; },
                        exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });
                }

                // Only a newly created preset with a returned token is cached directly. An update
                // of an existing preset, a failed call or an empty token each lead to a full
                // reload, so the map matches the device again.
                if (newPreset && !string.IsNullOrEmpty(presetToken))
                {
                    m_genetecPresets.Add(presetNumber, presetToken);
                }
                else
                {
                    yield return new SafeIterativeTask(() => this.ReinitializePresets(responseMsg));
                }
            }
        }

        private IEnumerator<ITask> GotoPreset(ResponseMsg responseMsg, int presetNumber)
        {
            // Does nothing unless the presets are loaded and the number is in the map.
            if (m_ptzPresetsInitialized && m_genetecPresets.ContainsKey(presetNumber))
            {
                yield return this.m_ptzClientCcr.GotoPresetCcr(new OnvifServicesLatest.PTZ.GotoPreset()
                {
                    ProfileToken = m_profile.token,
                    PresetToken = m_genetecPresets[presetNumber]
                }).Choice(CcrServiceBase.EmptyHandler, exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });
                if (!responseMsg.IsOk() && responseMsg.Exception != null)
                {
                    // A NoToken fault means the device no longer has this preset. It is logged,
                    // the response is turned into success, and the stale entry is dropped so a
                    // later store creates the preset anew.
                    if (SoapFaultHelper.IsSoapFaultOfExpectedType(responseMsg.Exception, new[] { "NoToken" }))
                    {
                        DebugTrace.Error("OnvifProfileS", responseMsg.UnitGuid, responseMsg.Exception.Message, CommandType.ExecutePreset.ToString());
                        responseMsg.ResetToOkStatus();
                        this.m_genetecPresets.RemoveSafe(presetNumber);
                    }
                }
            }
        }

        private IEnumerator<ITask> ClearPreset(ResponseMsg responseMsg, int presetNumber)
        {
            if (m_ptzPresetsInitialized && m_genetecPresets.ContainsKey(presetNumber))
            {
                yield return this.m_ptzClientCcr.RemovePresetCcr(new OnvifServicesLatest.PTZ.RemovePreset()
                {
                    ProfileToken = m_profile.token,
                    PresetToken = m_genetecPresets[presetNumber]
                }).Choice(CcrServiceBase.EmptyHandler, exception => { SoapFaultHelper.HandleServiceException(responseMsg, exception); });
                // A NoToken fault counts as already deleted, so both it and success drop the entry
                // and report OK; any other fault leaves the entry and the error in place.
                if (responseMsg.IsOk() ||
                    (responseMsg.Exception != null && SoapFaultHelper.IsSoapFaultOfExpectedType(responseMsg.Exception, new[] { "NoToken" })))
                {
                    if (responseMsg.Exception != null)
                    {
                        DebugTrace.Error("OnvifProfileS", responseMsg.UnitGuid, responseMsg.Exception.Message, CommandType.DeletePreset.ToString());
                    }
                    responseMsg.ResetToOkStatus();
                    m_genetecPresets.RemoveSafe(presetNumber);
                }
            }
        }
        #endregion

        #region Speeds

        /// <summary>
        /// Zeros all three stored speeds, then picks the node's velocity spaces whose URI equals
        /// the defaults in the profile's PTZ configuration. A missing match leaves the field as it
        /// was, so on a repeated Initialize a previously found space is kept.
        /// </summary>
        private void InitializeSpeeds()
        {
            m_nCurrentPanSpeed = 0;
            m_nCurrentTiltSpeed = 0;
            m_nCurrentZoomSpeed = 0;

            if (m_ptzNode == null || m_ptzNode.SupportedPTZSpaces == null)
            {
                return;
            }

            if (m_ptzNode.SupportedPTZSpaces.ContinuousPanTiltVelocitySpace != null)
            {
                var panTiltSpace = m_ptzNode.SupportedPTZSpaces.ContinuousPanTiltVelocitySpace
                    .FirstOrDefault(d => d.URI == m_profile.PTZConfiguration.DefaultContinuousPanTiltVelocitySpace);
                if (panTiltSpace != null)
                {
                    m_continuousPanTiltVelocitySpace = panTiltSpace;
                }
            }

            if (m_ptzNode.SupportedPTZSpaces.ContinuousZoomVelocitySpace != null)
            {
                var zoomSpace = m_ptzNode.SupportedPTZSpaces.ContinuousZoomVelocitySpace
                    .FirstOrDefault(d => d.URI == m_profile.PTZConfiguration.DefaultContinuousZoomVelocitySpace);
                if (zoomSpace != null)
                {
                    m_continuousZoomVelocitySpace = zoomSpace;
                }
            }
        }

        // Speeds range from -100 to 100; 101 and -101 request the device's maximum and minimum
        private void SetContinuousPtzSpeed(float x, float y, float z, out OnvifServicesLatest.PTZSpeed ptzSpeed)
        {
            // Builds a velocity holding only the axes the node supports, and an axis without a
            // space stays null in the request. The output is null only when neither space exists.
            if (m_continuousPanTiltVelocitySpace == null && m_continuousZoomVelocitySpace == null)
            {
                ptzSpeed = null;
                return;
            }

            ptzSpeed = new OnvifServicesLatest.PTZSpeed();
            if (m_continuousPanTiltVelocitySpace != null)
            {
                ptzSpeed.PanTilt = new OnvifServicesLatest.Vector2D();
                // Example: a pan speed of 101 with an XRange of -1 to 1 sends 1, the range
                // maximum.
                ptzSpeed.PanTilt.x = ToDeviceSpeed(x, m_continuousPanTiltVelocitySpace.XRange.Min, m_continuousPanTiltVelocitySpace.XRange.Max);
                ptzSpeed.PanTilt.y = ToDeviceSpeed(y, m_continuousPanTiltVelocitySpace.YRange.Min, m_continuousPanTiltVelocitySpace.YRange.Max);
            }

            if (m_continuousZoomVelocitySpace != null)
            {
                ptzSpeed.Zoom = new OnvifServicesLatest.Vector1D();
                ptzSpeed.Zoom.x = ToDeviceSpeed(z, m_continuousZoomVelocitySpace.XRange.Min, m_continuousZoomVelocitySpace.XRange.Max);
            }
        }

        /// <summary>
        /// Maps a command-scale speed to the device range. Exactly 101 and -101 select the range
        /// ends directly. All other values, 0 included, go through MsgHelpers with -100..100 as the
        /// source range and min..max as the target.
        /// </summary>
        private static float ToDeviceSpeed(float value, float min, float max)
        {
            if (value == 101f)
            {
                return max;
            }
            if (value == -101f)
            {
                return min;
            }
            return MsgHelpers.ConvertExtensionRangeToDriverRangeValue(-100f, 100f, min, max, value);
        }
        #endregion
    }
}
