/*
 * Wraps a named-pipe connection to the phone client. Public API_ methods build request objects,
 * stamp each with a fresh random transaction id, serialize it with Json.NET and write it to the
 * pipe. Each incoming pipe message is logged, handed to a new AvayaMessageParser, and routed by
 * its MessageType to the register, error or call-status handler, which raises this class's public
 * events. Start must run before any API_ method, because it creates the pipe that SendPipeMessage
 * writes to. Pipe connection success, timeout and break are re-raised as OnConnected, OnTimeout
 * and OnDisconnected, with this object as sender.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using AvayaOneXV3Integration_Part;
using AvayaOneXV3Integration_Part.AvayaSDK;
using Autofac;
using Newtonsoft.Json;

namespace AvayaOneXV3Integration.AvayaSDK
{
    public class AvayaPipeAPI
    {
        /// <summary>
        /// Typed form of the strings in AvayaMessageParser.ApiStringConstants.CallState.
        /// StringToCallState maps each of the eighteen strings to the member of the same name and
        /// also uses Ended as its fallback.
        /// </summary>
        public enum CallStates
        {
            Originating,
            Alerting,
            Transferred,
            Ended,
            Ending,
            Established,
            Failed,
            FarEndRenegotiating,
            Held,
            Holding,
            Idle,
            Ignored,
            Initiating,
            RemoteAlerting,
            Renegotiating,
            Transferring,
            Unholding,
            VideoUpdating
        };

        public class CallParticipant
        {
            public string Number { get; set; }
            public string DisplayName { get; set; }
            public CallStates CallState { get; set; }
        }

        public class Call
        {
            /// <summary>
            /// Copies the participant's three fields into a new CallParticipant, so later changes
            /// to the passed object do not reach this Call. A null participantInfo throws
            /// NullReferenceException.
            /// </summary>
            public Call(string callId, CallParticipant participantInfo)
            {
                CallId = callId;
                Participant = new CallParticipant
                {
                    Number = participantInfo.Number,
                    DisplayName = participantInfo.DisplayName,
                    CallState = participantInfo.CallState
                };
            }
            public string CallId { get; private set; }
            public CallParticipant Participant { get; private set; }
        }

        public class CallStatusEventArgs : EventArgs
        {
            /// <summary>
            /// Copies the list, so the caller can change its own list after raising the event
            /// without altering CallList. The Call objects themselves are shared, not copied.
            /// </summary>
            public CallStatusEventArgs(List<Call> callList)
            {
                CallList = new List<Call>(callList);
            }

            public List<Call> CallList { get; private set; }
        }

        public class MuteStatusEventArgs : EventArgs
        {
            public MuteStatusEventArgs(bool microphoneMuted)
            {
                IsMicrophoneMuted = microphoneMuted;
            }

            public bool IsMicrophoneMuted { get; private set; }
        }

        public class RegisterResponseEventArgs : EventArgs 
        {
            public RegisterResponseEventArgs()
            {
            }
        }
        public class ErrorReceivedEventArgs : EventArgs
        {
            public ErrorReceivedEventArgs(int errorCode, string errorText, string errorMessageToUser, string transactionId)
            {
                ErrorCode = errorCode;
                ErrorText = errorText;
                ErrorMessageToUser = errorMessageToUser;
                TransactionId = transactionId;
            }

            public int ErrorCode { get; private set; }
            public string ErrorText { get; private set; }
            public string ErrorMessageToUser { get; private set; }
            public string TransactionId { get; private set; }
        }

        private delegate void ReceivedMessageDelegate(object sender, ReceivedMessageEventArgs e);

        public event EventHandler OnConnected;
        public event EventHandler OnTimeout;
        public event EventHandler OnDisconnected;

        public event EventHandler<CallStatusEventArgs> OnCallStatus;
        public event EventHandler<MuteStatusEventArgs> OnMuteStatus;

        public event EventHandler<RegisterResponseEventArgs> OnRegisterStatus;
        public event EventHandler<ErrorReceivedEventArgs> OnErrorReceived;

        /// <summary>
        /// Resolved from the Autofac container while the instance is being constructed. An ILogger
        /// registration must therefore exist before any AvayaPipeAPI is created, or construction
        /// throws.
        /// </summary>
        private ILogger logger = IocContainer.Container.Resolve<ILogger>();

        public string ApplicationId { get; set; }

        private int _transactionId = 0;
        /// <summary>
        /// Each read calls RandomNumbGenerator and returns a new value, so two reads are
        /// independent. Every API_ request reads it once and sends that value as its own id.
        /// </summary>
        public int TransactionId
        {
            get
            {
                return RandomNumbGenerator();
            }
            set
            {
                _transactionId = value;
            }
        }

        public AvayaPipeAPI()
        {
            ApplicationId = "YOUR_APPLICATION_ID";
            TransactionId = RandomNumbGenerator();
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so results run from 100000 to 999999 and always
        /// print as six digits.
        /// </summary>
        public int RandomNumbGenerator()
        {
            Random ranNumb = new Random();
            return ranNumb.Next(100000, 1000000);
        }

        public void Start(string pipeName)
        {
            StartPipeClient(pipeName);
        }

        public void Stop()
        {
            StopPipeClient();
        }

        public void RegisterRequest()
        {
            API_Register();
        }


        private NamedPipe PipeClient { get; set; }

        /// <summary>
        /// Attaches every handler before calling PipeClient.Start, so events the pipe raises as
        /// soon as it starts reach this class.
        /// </summary>
        private void StartPipeClient(string pipeName)
        {
            PipeClient = new NamedPipe(pipeName);
            PipeClient.OnReceivedMessage += OnReceivedMessage;

            PipeClient.OnPipeConnectionSuccess += OnPipeConnectionSuccess;
            PipeClient.OnPipeConnectionTimeout += OnPipeConnectionTimeout;
            PipeClient.OnPipeConnectionBroken += OnPipeConnectionBroken;

            PipeClient.Start();
        }

        private void StopPipeClient()
        {
            // The null check lets Stop be called before Start without throwing.
            if (PipeClient != null)
            {
                PipeClient.Stop();
            }
        }

        /// <summary>
        /// Precondition: Start has run. Otherwise PipeClient is null and this throws
        /// NullReferenceException, so every API_ method shares that precondition.
        /// </summary>
        private void SendPipeMessage(string message)
        {
            PipeClient.Write(message);
        }
        /// <summary>
        /// Logs the raw text between marker lines before parsing, so the message is recorded even
        /// when parsing throws on an error or register tag.
        /// </summary>
        private void OnReceivedMessage(object sender, ReceivedMessageEventArgs e)
        {
            logger.Write("AVAYAONEXV3: ------------------------- PIPE RECEIVED ---------------------------");
            logger.Write(e.Message);
            logger.Write("AVAYAONEXV3: -------------------------------------------------------------------");
            ParseIncomingMessage(e.Message);
        }

        private void OnPipeConnectionSuccess(object sender, EventArgs e)
        {
            if (OnConnected != null)
            {
                OnConnected(this, new EventArgs());
            }
        }

        private void OnPipeConnectionTimeout(object sender, EventArgs e)
        {
            if (OnTimeout != null)
            {
                OnTimeout(this, new EventArgs());
            }
        }

        private void OnPipeConnectionBroken(object sender, EventArgs e)
        {
            if (OnDisconnected != null)
            {
                OnDisconnected(this, new EventArgs());
            }
        }

        /// <summary>
        /// Creates a new parser for each pipe message. Its properties describe only the last tag,
        /// so a message carrying several tags is routed once, for that last tag.
        /// UnknownMessageType, which occurs only when the message had no non-empty tag, matches no
        /// case and raises nothing.
        /// </summary>
        private void ParseIncomingMessage(string message)
        {
            AvayaMessageParser parser = new AvayaMessageParser(message);
            parser.ParseMessage();

            switch (parser.MessageType)
            {
                case AvayaMessageParser.ApiMessageType.Response:
                    {
                        HandleResponse(parser.StatusType, parser.Data);
                        break;
                    }
                case AvayaMessageParser.ApiMessageType.RegisterResponse:
                    {
                        HandleRegisterResponseReceived();
                        break;
                    }
                case AvayaMessageParser.ApiMessageType.Error:
                    {
                        HandleErrorReceived(parser.ErrorCode, parser.ErrorText, parser.ErrorMessageToUser, parser.TransactionId);
                        break;
                    }
            }
        }

        /// <summary>
        /// Only CallStatus responses are handled. The parser always stores an ArrayList in Data on
        /// the response path, so the as-cast yields a list there rather than null.
        /// </summary>
        private void HandleResponse(AvayaMessageParser.ApiStatusType statusType, object data)
        {
            if (statusType == AvayaMessageParser.ApiStatusType.CallStatus)
            {
                HandleCallStatus(data as ArrayList);
            }

        }

        private void HandleErrorReceived(int errorCode, string errorText, string errorMessageToUser, string transactionId)
        {
            if (OnErrorReceived != null)
            {
                OnErrorReceived(this, new ErrorReceivedEventArgs(errorCode, errorText,errorMessageToUser,transactionId));
            }
        }

        private void HandleRegisterResponseReceived()
        {
            if (OnRegisterStatus != null)
            {
                OnRegisterStatus(this, new RegisterResponseEventArgs());
            }
        }

        /// <summary>
        /// Matches exact, case-sensitive strings. Null, empty or unlisted values fall through to
        /// Ended, so "Established" with a capital E is reported as an ended call.
        /// </summary>
        private CallStates StringToCallState(string callStateString)
        {
            if (!String.IsNullOrEmpty(callStateString))
            {
                switch (callStateString)
                {
                    case AvayaMessageParser.ApiStringConstants.CallState.Originating:
                        return CallStates.Originating;
                    case AvayaMessageParser.ApiStringConstants.CallState.Alerting:
                        return CallStates.Alerting;
                    case AvayaMessageParser.ApiStringConstants.CallState.Transferred:
                        return CallStates.Transferred;
                    case AvayaMessageParser.ApiStringConstants.CallState.Ended:
                        return CallStates.Ended;
                    case AvayaMessageParser.ApiStringConstants.CallState.Ending:
                        return CallStates.Ending;
                    case AvayaMessageParser.ApiStringConstants.CallState.Established:
                        return CallStates.Established;
                    case AvayaMessageParser.ApiStringConstants.CallState.Failed:
                        return CallStates.Failed;
                    case AvayaMessageParser.ApiStringConstants.CallState.FarEndRenegotiating:
                        return CallStates.FarEndRenegotiating;
                    case AvayaMessageParser.ApiStringConstants.CallState.Held:
                        return CallStates.Held;
                    case AvayaMessageParser.ApiStringConstants.CallState.Holding:
                        return CallStates.Holding;
                    case AvayaMessageParser.ApiStringConstants.CallState.Idle:
                        return CallStates.Idle;
                    case AvayaMessageParser.ApiStringConstants.CallState.Ignored:
                        return CallStates.Ignored;
                    case AvayaMessageParser.ApiStringConstants.CallState.Initiating:
                        return CallStates.Initiating;
                    case AvayaMessageParser.ApiStringConstants.CallState.RemoteAlerting:
                        return CallStates.RemoteAlerting;
                    case AvayaMessageParser.ApiStringConstants.CallState.Renegotiating:
                        return CallStates.Renegotiating;
                    case AvayaMessageParser.ApiStringConstants.CallState.Transferring:
                        return CallStates.Transferring;
                    case AvayaMessageParser.ApiStringConstants.CallState.Unholding:
                        return CallStates.Unholding;
                    case AvayaMessageParser.ApiStringConstants.CallState.VideoUpdating:
                        return CallStates.VideoUpdating;
                }
            }

            return CallStates.Ended;
        }

        /// <summary>
        /// For each call table, it raises OnMuteStatus with that call's muted flag and then builds
        /// a Call. After the loop it raises OnCallStatus once with all collected calls, even when
        /// none were collected. Example: the empty list from an unmatched call marker raises no
        /// mute event and one call-status event with zero calls.
        /// </summary>
        private void HandleCallStatus(ArrayList calls)
        {
            List<Call> list = new List<Call>();
            foreach (Hashtable call in calls)
            {
                string callId = (string)call[AvayaMessageParser.ApiStringConstants.CallStatusResponse.CallId];
                // Convert.ToBoolean turns a missing entry (null) into false, so a table without
                // the muted key reports the microphone as unmuted.
                bool muted = Convert.ToBoolean(call[AvayaMessageParser.ApiStringConstants.CallStatusResponse.Muted]);
                if (OnMuteStatus != null)
                {
                    OnMuteStatus(this, new MuteStatusEventArgs(muted));
                }
                string remotePartyNumber = (string)call[AvayaMessageParser.ApiStringConstants.CallStatusResponse.RemotePartyNumber];
                string remotePartyName = (string)call[AvayaMessageParser.ApiStringConstants.CallStatusResponse.RemotePartyName];
                // The string casts yield null for missing keys, and StringToCallState maps a null
                // state to Ended.
                CallStates callState = StringToCallState((string)call[AvayaMessageParser.ApiStringConstants.CallStatusResponse.CallStates]);

                CallParticipant pInfo = new CallParticipant { Number = remotePartyNumber, DisplayName = remotePartyName, CallState = callState };
                Call callObj = new Call(callId, pInfo);
                list.Add(callObj);
            }
            if (OnCallStatus != null)
            {
                OnCallStatus(this, new CallStatusEventArgs(list));
            }
        }

        /// <summary>
        /// Sends the application id with a fresh transaction id. A register response later read
        /// from the pipe raises OnRegisterStatus; an error reply raises OnErrorReceived instead.
        /// </summary>
        public void API_Register()
        {
            JsonMessageParser.RegisterDetails requestDetail = new JsonMessageParser.RegisterDetails();
            requestDetail.ApplicationId = ApplicationId;
            // The id is read once here and not stored, so this class keeps no record linking it to
            // a reply's TransactionId.
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.RegisterRequest request = new JsonMessageParser.RegisterRequest();
            request.RegisterRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        /// <summary>
        /// Sends only a fresh transaction id inside the unregister envelope.
        /// </summary>
        public void API_Unregister()
        {
            JsonMessageParser.ResponseDetails requestDetail = new JsonMessageParser.ResponseDetails();
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.UnregisterRequest request = new JsonMessageParser.UnregisterRequest();
            request.UnregisterRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        /// <summary>
        /// Sends only a fresh transaction id inside the disconnect envelope.
        /// </summary>
        public void API_DisconnectRequest()
        {
            JsonMessageParser.ResponseDetails requestDetail = new JsonMessageParser.ResponseDetails();
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.DisconnectRequest request = new JsonMessageParser.DisconnectRequest();
            request.DisconnectRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);

        }

        /// <summary>
        /// A reply parsed as GetCallsResponse becomes one call-status event carrying at most one
        /// call.
        /// </summary>
        public void API_GetCalls()
        {
            JsonMessageParser.ResponseDetails requestDetail = new JsonMessageParser.ResponseDetails();
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.GetCallsRequest request = new JsonMessageParser.GetCallsRequest();
            request.GetCallsRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);

        }

        /// <summary>
        /// bool.ToString yields "True" or "False", so the mute flag is sent as a capitalized
        /// string, not a JSON boolean.
        /// </summary>
        public void API_MuteUnMuteCall(string callId, bool isMute)
        {
            JsonMessageParser.MuteRequestDetails requestDetail = new JsonMessageParser.MuteRequestDetails();
            requestDetail.CallId = callId;
            requestDetail.Muted = isMute.ToString();
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.MuteRequest request = new JsonMessageParser.MuteRequest();
            request.MuteRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        /// <summary>
        /// Hold and resume share HoldRequestDetails and differ only in Held being "True" here and
        /// "False" in API_ResumeCall.
        /// </summary>
        public void API_HoldCall(string callId)
        {
            JsonMessageParser.HoldRequestDetails requestDetail = new JsonMessageParser.HoldRequestDetails();
            requestDetail.CallId = callId;
            requestDetail.Held = true.ToString();
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.HoldRequest request = new JsonMessageParser.HoldRequest();
            request.HoldRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        public void API_ResumeCall(string callId)
        {
            JsonMessageParser.HoldRequestDetails requestDetail = new JsonMessageParser.HoldRequestDetails();
            requestDetail.CallId = callId;
            requestDetail.Held = false.ToString();
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.HoldRequest request = new JsonMessageParser.HoldRequest();
            request.HoldRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        /// <summary>
        /// End, answer and ignore all send a CallDetails with the call id and a fresh transaction
        /// id, and differ only in the envelope type.
        /// </summary>
        public void API_EndCall(string callId)
        {
            JsonMessageParser.CallDetails requestDetail = new JsonMessageParser.CallDetails();
            requestDetail.CallId = callId;
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.TerminateRequest request = new JsonMessageParser.TerminateRequest();
            request.TerminateRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        public void API_AnswerCall(string callId)
        {
            JsonMessageParser.CallDetails requestDetail = new JsonMessageParser.CallDetails();
            requestDetail.CallId = callId;
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.AcceptRequest request = new JsonMessageParser.AcceptRequest();
            request.AcceptRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        public void API_IgnoreCall(string callId)
        {
            JsonMessageParser.CallDetails requestDetail = new JsonMessageParser.CallDetails();
            requestDetail.CallId = callId;
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.CallIgnoreRequest request = new JsonMessageParser.CallIgnoreRequest();
            request.CallIgnoreRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        /// <summary>
        /// Always requests video ("True") and sends the subject, conference and line-appearance
        /// fields as empty strings rather than null.
        /// </summary>
        public void API_MakeCall(string number)
        {
            JsonMessageParser.MakeCallRequestDetails requestDetail = new JsonMessageParser.MakeCallRequestDetails();
            requestDetail.RemotePartyNumber = number;
            requestDetail.Video = true.ToString();
            requestDetail.TransactionId = TransactionId.ToString();
            requestDetail.Subject = String.Empty;
            requestDetail.ConferenceId = String.Empty;
            requestDetail.ConferencePasscode = String.Empty;
            requestDetail.LineAppearanceId = String.Empty;
            requestDetail.LineAppearanceOwner = String.Empty;

            JsonMessageParser.MakeCallRequest request = new JsonMessageParser.MakeCallRequest();
            request.MakeCallRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);

        }
        
        /// <summary>
        /// Sends one key per request as a one-character string, so a sequence of digits needs one
        /// call per character.
        /// </summary>
        public void API_SendDTMF(string callId, char key)
        {
            JsonMessageParser.DtmfRequestDetails requestDetail = new JsonMessageParser.DtmfRequestDetails();
            requestDetail.Dtmfstring = key.ToString();
            requestDetail.CallId = callId;
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.DtmfRequest request = new JsonMessageParser.DtmfRequest();
            request.DtmfRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        /// <summary>
        /// The video flag goes out as "True" or "False" through bool.ToString, as in the mute
        /// request.
        /// </summary>
        public void API_VideoRequest(string callId, bool isVideo)
        {
            JsonMessageParser.VideoRequestDetails requestDetail = new JsonMessageParser.VideoRequestDetails();
            requestDetail.Video = isVideo.ToString();
            requestDetail.CallId = callId;
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.VideoRequest request = new JsonMessageParser.VideoRequest();
            request.VideoRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        /// <summary>
        /// The camera flag is sent the same way, as "True" or "False".
        /// </summary>
        public void API_BlockCameraRequest(string callId, bool isCamera)
        {
            JsonMessageParser.BlockCameraRequestDetails requestDetail = new JsonMessageParser.BlockCameraRequestDetails();
            requestDetail.Blockcamera = isCamera.ToString();
            requestDetail.CallId = callId;
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.BlockCameraRequest request = new JsonMessageParser.BlockCameraRequest();
            request.BlockCameraRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

        /// <summary>
        /// Sends only a fresh transaction id inside the active-audio-device envelope.
        /// </summary>
        public void API_ActiveAudioDeviceRequest()
        {
            JsonMessageParser.ResponseDetails requestDetail = new JsonMessageParser.ResponseDetails();
            requestDetail.TransactionId = TransactionId.ToString();

            JsonMessageParser.ActiveAudioDeviceRequest request = new JsonMessageParser.ActiveAudioDeviceRequest();
            request.ActiveAudioDeviceRequestDetails = requestDetail;
            String message = JsonConvert.SerializeObject(request);

            SendPipeMessage(message);
        }

    }
}
