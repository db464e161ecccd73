/*
 * Turns one raw pipe message into typed fields. It normalizes line endings, splits the text on NUL
 * characters into tags, and classifies each tag by the marker substring it contains. Error and
 * register tags fill the error and transaction fields. Every other tag is treated as a call
 * response: its JSON is deserialized with Json.NET and flattened into an ArrayList of Hashtables
 * keyed by the CallStatusResponse strings. Callers construct the parser, call ParseMessage, then
 * read MessageType, StatusType, Data and the error fields. Each tag overwrites those properties,
 * so after parsing they describe the last non-empty tag.
 */
using AvayaOneXV3Integration_Part;
using AvayaOneXV3Integration_Part.AvayaSDK;
using System;
using System.Collections;
using System.Linq;

namespace AvayaOneXV3Integration.AvayaSDK
{
    public class AvayaMessageParser
    {
        /// <summary>
        /// After a parse, UnknownMessageType remains only when the message held no non-empty tag.
        /// Every tag lands in the Error, RegisterResponse or Response branch. For example, a
        /// message of "\0\0" yields no tags, so MessageType keeps the constructor's value and Data
        /// stays null.
        /// </summary>
        public enum ApiMessageType
        {
            UnknownMessageType,
            RegisterResponse,
            Response,
            Error
        }

        /// <summary>
        /// Reset to UnknownStatusType for each tag and set to CallStatus only in the call-response
        /// branch. AvayaPipeAPI.HandleResponse checks for exactly that value before handling call
        /// data.
        /// </summary>
        public enum ApiStatusType
        {
            UnknownStatusType,
            CallStatus
        }

        /// <summary>
        /// Unlike MessageType and StatusType, EventType is not reset per tag. Once a call response
        /// sets StatusChange, it stays set through later error or register tags in the same
        /// message.
        /// </summary>
        public enum ApiEventType
        {
            UnknownEventType,
            StatusChange
        }

        public class ApiStringConstants
        {
            /// <summary>
            /// Hashtable keys shared by two sides: AddCallDetails writes them as string literals,
            /// and AvayaPipeAPI.HandleCallStatus reads them through these constants. Hashtable
            /// lookups here are case-sensitive, so a change on one side without the other makes the
            /// reads return null.
            /// </summary>
            public class CallStatusResponse
            {
                public const string CallId = "CallId";
                public const string RemotePartyName = "remotePartyName";
                public const string RemotePartyNumber = "remotePartyNumber";
                public const string Privacy = "privacy";
                public const string Subject = "subject";
                public const string CallStates = "callState";
                public const string Muted = "muted";
                public const string VideoPossible = "videoPossible";
                public const string VideoDirection = "videoDirection";
                public const string TransactionId = "transactionId";
                public const string Participants = "participants";

            }

            /// <summary>
            /// Exact state strings that AvayaPipeAPI.StringToCallState matches case-sensitively.
            /// Any value not listed here, including a differently cased one, maps to
            /// CallStates.Ended.
            /// </summary>
            public class CallState
            {
                public const string Originating = "originating";
                public const string Alerting = "alerting";
                public const string Transferred = "transferred";
                public const string Ended = "ended";
                public const string Ending = "ending";
                public const string Established = "established";
                public const string Failed = "failed";
                public const string FarEndRenegotiating = "far-end renegotiating";
                public const string Held = "held";
                public const string Holding = "holding";
                public const string Idle = "idle";
                public const string Ignored = "ignored";
                public const string Initiating = "initiating";
                public const string RemoteAlerting = "remote alerting";
                public const string Renegotiating = "renegotiating";
                public const string Transferring = "transferring";
                public const string Unholding = "unholding";
                public const string VideoUpdating = "video updating";
            }
        }

        /// <summary>
        /// Set only after the tag loop finishes, so ParseMessage parses at most once per instance
        /// and later calls leave the properties untouched. If parsing throws, the flag stays false
        /// and the next call parses again.
        /// </summary>
        private bool _mIsParsed;
        /// <summary>
        /// Raw message text; replaced by its LF-normalized form at the start of the first parse.
        /// </summary>
        private string _mMessage;

        /// <summary>
        /// Only stores the message; no parsing happens here. A null message therefore fails later,
        /// when ParseMessage calls Replace on it, not at construction.
        /// </summary>
        public AvayaMessageParser(string message)
        {
            _mMessage = message;

            MessageType = ApiMessageType.UnknownMessageType;
            EventType = ApiEventType.UnknownEventType;
        }

        public void ParseMessage()
        {
            if (!_mIsParsed)
            {
                InternalParseMessage();
            }
        }

        public ApiMessageType MessageType { get; set; }
        public string TransactionId { get; set; }

        public ApiEventType EventType { get; set; }
        public ApiStatusType StatusType { get; set; }

        /// <summary>
        /// The error properties are written only by ParseErrorResponse and are never cleared for
        /// later tags. A non-error tag that follows an error tag leaves the earlier error values in
        /// place.
        /// </summary>
        public int ErrorCode { get; set; }
        public string ErrorText { get; set; }

        /// <summary>
        /// Holds an ArrayList after each tag. It is empty for errors, register responses and
        /// unmatched call markers, and stays null when the message had no non-empty tag.
        /// </summary>
        public Object Data { get; set; }

        public string ErrorMessageToUser { get; set; }


        /// <summary>
        /// Replaces CRLF with LF, cuts the text at NUL characters, trims each piece and drops blank
        /// ones. Example: "{a}\0\r\n\0{b}" becomes "{a}\0\n\0{b}", which splits into "{a}", "\n"
        /// and "{b}". The "\n" trims to empty and is skipped, so two tags are parsed in order and
        /// the properties end up describing "{b}".
        /// </summary>
        private void InternalParseMessage()
        {
            _mMessage = _mMessage.Replace("\r\n", "\n");

            var tagsIterator = _mMessage.Split('\0').Select(tag => tag.Trim()).Where(tag => !String.IsNullOrEmpty(tag)).Select(tag => tag);
            foreach (string tag in tagsIterator)
            {
                this.InternalParseMessage(tag);
            }

            _mIsParsed = true;
        }

        /// <summary>
        /// Copies eight fields of one call detail into the call table under the CallStatusResponse
        /// key strings. Hashtable.Add throws ArgumentException when a key is already present, so
        /// the table passed in must not yet hold any of these keys.
        /// </summary>
        private void AddCallDetails(Hashtable call, Hashtable participant, JsonMessageParser.CallResponseDetails calldet)
        {
            call.Add("CallId", calldet.CallId);
            call.Add("muted", calldet.Muted);
            call.Add("remotePartyName", calldet.RemotePartyName);
            call.Add("remotePartyNumber", calldet.RemotePartyNumber);
            call.Add("subject", calldet.Subject);
            call.Add("videoDirection", calldet.VideoDirection);
            call.Add("videoPossible", calldet.VideoPossible);
            call.Add("callState", calldet.CallStates);
        }

        /// <summary>
        /// Deserializes the error envelope and copies its transaction id, code, text and display
        /// message into the parser's properties. This path has no try/catch, so malformed JSON, a
        /// missing inner object or a code Convert.ToInt32 cannot convert throws out of ParseMessage
        /// to its caller.
        /// </summary>
        private void ParseErrorResponse(string message)
        {
            JsonMessageParser.ErrorMessage errMessageResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.ErrorMessage>(message);
            JsonMessageParser.ErrorMessageResponse errMessageDetail = errMessageResponse.ErrorMessageResponse;
            TransactionId = errMessageDetail.TransactionId;
            // Convert.ToInt32 turns a null code into 0.
            ErrorCode = Convert.ToInt32(errMessageDetail.ErrorCode);
            ErrorText = errMessageDetail.ErrorMessageText;
            ErrorMessageToUser = errMessageDetail.DisplayMessage;
        }

        /// <summary>
        /// Returns a list holding at most one call table. The call is appended only when the
        /// response carries a detail object, so a response without one yields an empty list.
        /// TransactionId is assigned before that check, so it is updated even when no call is
        /// returned.
        /// </summary>
        private ArrayList ParseGetCallsResponse(string message)
        {
            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();

            ArrayList participantlist = new ArrayList();

            // Any exception from deserialization or copying is caught and discarded, and the list
            // is returned as built so far. Because the call is appended as the last step, that
            // list is empty whenever an exception occurs.
            try
            {
                JsonMessageParser.GetCalls getcallsResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.GetCalls>(message);
                JsonMessageParser.GetCallsResponse getcallsResponseMessage = getcallsResponse.GetCallsResponse;
                TransactionId = getcallsResponseMessage.TransactionId;
                if (getcallsResponseMessage.CallResponseDetail != null)
                {
                    Hashtable participant = new Hashtable();
                    JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                    AddCallDetails(call, participant, calldet);

                    participantlist.Add(participant);
                    call.Add("participants", participantlist);
                    list.Add(call);
                }
            }
            catch (Exception ex)
            {
            }
            return list;
        }

        /// <summary>
        /// Reads an update event in one of two shapes. If the text contains any '[' it is read as
        /// the multi-call envelope, otherwise as the single-call envelope; a '[' inside a string
        /// value also selects the multi-call form. Unlike the other parsers, the call table is
        /// appended after the branch even when no detail is present. A null detail therefore yields
        /// one table holding only the participants key, which HandleCallStatus reads as a null id,
        /// unmuted and state Ended.
        /// </summary>
        private ArrayList ParseUpdatedEvent(string message){

            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();
            ArrayList participantlist = new ArrayList();

            try
            {
                if (message.Contains("["))
                {

                    JsonMessageParser.CallUpdatedEvents calls = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.CallUpdatedEvents>(message);
                    JsonMessageParser.GetCallsResponses getcallsResponseMessage = calls.GetCallsResponseDetails;
                    TransactionId = getcallsResponseMessage.TransactionId;
                    if (getcallsResponseMessage.CallsResponseDetails != null)
                    {
                        Hashtable participant = new Hashtable();
                        foreach (JsonMessageParser.CallResponseDetails calldet in getcallsResponseMessage.CallsResponseDetails)
                        {
                            AddCallDetails(call, participant, calldet);

                            
                        }
                        participantlist.Add(participant);
                    }
                }
                else
                {
                    JsonMessageParser.CallUpdatedEvent getcallsResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.CallUpdatedEvent>(message);
                    JsonMessageParser.GetCallsResponse getcallsResponseMessage = getcallsResponse.GetCallsResponseDetail;
                    TransactionId = getcallsResponseMessage.TransactionId;
                    if (getcallsResponseMessage.CallResponseDetail != null)
                    {
                        Hashtable participant = new Hashtable();
                        JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                        AddCallDetails(call, participant, calldet);
                        participantlist.Add(participant);
                    }
                }
                call.Add("participants", participantlist);
                list.Add(call);
            }
            catch (Exception ex) { 
            }

            return list;
        }

        /// <summary>
        /// Same shape as ParseGetCallsResponse, but reads the detail from the mute envelope. It
        /// returns an empty list when the detail is null or deserialization throws.
        /// </summary>
        private ArrayList ParseMuteResponse(string message)
        {
            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();

            ArrayList participantlist = new ArrayList();

            try
            {
                JsonMessageParser.MuteResponse muteResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.MuteResponse>(message);
                JsonMessageParser.GetCallsResponse getcallsResponseMessage = muteResponse.MuteCallResponseDetails;
                TransactionId = getcallsResponseMessage.TransactionId;
                if (getcallsResponseMessage.CallResponseDetail != null)
                {
                    Hashtable participant = new Hashtable();
                    JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                    AddCallDetails(call, participant, calldet);

                    participantlist.Add(participant);
                    call.Add("participants", participantlist);
                    list.Add(call);
                }
            }
            catch (Exception ex)
            {
            }


            return list;
        }

        /// <summary>
        /// Same shape as ParseGetCallsResponse, but reads the detail from the hold envelope. Hold
        /// and resume replies both arrive here.
        /// </summary>
        private ArrayList ParseHoldResponse(string message)
        {
            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();
            ArrayList participantlist = new ArrayList();

            try
            {
                JsonMessageParser.HoldResponse holdResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.HoldResponse>(message);
                JsonMessageParser.GetCallsResponse getcallsResponseMessage = holdResponse.HoldCallResponseDetails;
                TransactionId = getcallsResponseMessage.TransactionId;
                if (getcallsResponseMessage.CallResponseDetail != null)
                {
                    Hashtable participant = new Hashtable();
                    JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                    AddCallDetails(call, participant, calldet);
                    participantlist.Add(participant);
                    call.Add("participants", participantlist);
                    list.Add(call);
                }
            }
            catch (Exception ex)
            {
            }


            return list;
        }

        /// <summary>
        /// Same shape as ParseGetCallsResponse, but reads the detail from the terminate envelope.
        /// The returned call still passes through HandleCallStatus, so its state string decides
        /// what listeners see.
        /// </summary>
        private ArrayList ParseTerminateResponse(string message)
        {
            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();

            ArrayList participantlist = new ArrayList();

            try
            {
                JsonMessageParser.TerminateResponse terminateResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.TerminateResponse>(message);
                JsonMessageParser.GetCallsResponse getcallsResponseMessage = terminateResponse.TerminateCallResponseDetails;
                TransactionId = getcallsResponseMessage.TransactionId;
                if (getcallsResponseMessage.CallResponseDetail != null)
                {
                    Hashtable participant = new Hashtable();
                    JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                    AddCallDetails(call, participant, calldet);

                    participantlist.Add(participant);
                    call.Add("participants", participantlist);
                    list.Add(call);
                }
            }
            catch (Exception ex)
            {
            }


            return list;
        }

        /// <summary>
        /// Same shape as ParseGetCallsResponse, but reads the detail from the accept envelope.
        /// </summary>
        private ArrayList ParseAcceptResponse(string message)
        {
            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();

            ArrayList participantlist = new ArrayList();

            try
            {
                JsonMessageParser.AcceptResponse acceptResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.AcceptResponse>(message);
                JsonMessageParser.GetCallsResponse getcallsResponseMessage = acceptResponse.AcceptCallResponseDetails;
                TransactionId = getcallsResponseMessage.TransactionId;
                if (getcallsResponseMessage.CallResponseDetail != null)
                {
                    Hashtable participant = new Hashtable();
                    JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                    AddCallDetails(call, participant, calldet);

                    participantlist.Add(participant);
                    call.Add("participants", participantlist);
                    list.Add(call);
                }
            }
            catch (Exception ex)
            {
            }


            return list;
        }

        /// <summary>
        /// Same shape as ParseGetCallsResponse, but reads the detail from the ignore envelope.
        /// </summary>
        private ArrayList ParseIgnoreResponse(string message)
        {
            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();

            ArrayList participantlist = new ArrayList();

            try
            {
                JsonMessageParser.IgnoreResponse ignoreResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.IgnoreResponse>(message);
                JsonMessageParser.GetCallsResponse getcallsResponseMessage = ignoreResponse.IgnoreCallResponseDetails;
                TransactionId = getcallsResponseMessage.TransactionId;
                if (getcallsResponseMessage.CallResponseDetail != null)
                {
                    Hashtable participant = new Hashtable();
                    JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                    AddCallDetails(call, participant, calldet);

                    participantlist.Add(participant);
                    call.Add("participants", participantlist);
                    list.Add(call);
                }
            }
            catch (Exception ex)
            {
            }


            return list;
        }

        /// <summary>
        /// Same shape as ParseGetCallsResponse, but reads the detail from the create envelope that
        /// answers a make-call request.
        /// </summary>
        private ArrayList ParseCreateResponse(string message)
        {
            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();
            ArrayList participantlist = new ArrayList();

            try
            {
                JsonMessageParser.CreateResponse createResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.CreateResponse>(message);
                JsonMessageParser.GetCallsResponse getcallsResponseMessage = createResponse.CreateCallResponseDetails;
                TransactionId = getcallsResponseMessage.TransactionId;
                if (getcallsResponseMessage.CallResponseDetail != null)
                {
                    Hashtable participant = new Hashtable();
                    JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                    AddCallDetails(call, participant, calldet);

                    participantlist.Add(participant);
                    call.Add("participants", participantlist);
                    list.Add(call);
                }
            }
            catch (Exception ex)
            {
            }


            return list;
        }

         /// <summary>
         /// Same shape as ParseGetCallsResponse, but reads the detail from the DTMF envelope.
         /// </summary>
         private ArrayList ParseDtmfResponse(string message)
        {
            ArrayList list = new ArrayList();

            Hashtable call = new Hashtable();

            ArrayList participantlist = new ArrayList();

            try
            {
                JsonMessageParser.DtmfResponse dtmfResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.DtmfResponse>(message);
                JsonMessageParser.GetCallsResponse getcallsResponseMessage = dtmfResponse.DtmfCallResponseDetails;
                TransactionId = getcallsResponseMessage.TransactionId;
                if (getcallsResponseMessage.CallResponseDetail != null)
                {
                    Hashtable participant = new Hashtable();
                    JsonMessageParser.CallResponseDetails calldet = getcallsResponseMessage.CallResponseDetail;

                    AddCallDetails(call, participant, calldet);

                    participantlist.Add(participant);
                    call.Add("participants", participantlist);
                    list.Add(call);
                }
            }
            catch (Exception ex)
            {
            }


            return list;
        }

        /// <summary>
        /// Classifies one tag by marker substring in a fixed order: error first, then register
        /// response, then everything else as a call response. Contains matches anywhere in the
        /// text, so a marker appearing inside a field value also selects its branch. A tag matching
        /// none of the call markers still gets Response and CallStatus but keeps an empty Data
        /// list, which AvayaPipeAPI turns into a call-status event with no calls.
        /// </summary>
        private void InternalParseMessage(string message)
        {
            ArrayList list = new ArrayList();
            StatusType = ApiStatusType.UnknownStatusType;
            MessageType = ApiMessageType.UnknownMessageType;
            if (message.Contains("vnd.avaya.clientresources.Error.v1"))
            {
                MessageType = ApiMessageType.Error;
                ParseErrorResponse(message);
            }
            else if (message.Contains("vnd.avaya.clientresources.RegisterResponse.v1"))
            {
                MessageType = ApiMessageType.RegisterResponse;
                // The register path has no try/catch, so malformed JSON or a missing details
                // object throws out of ParseMessage.
                JsonMessageParser.RegisterResponse registerResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonMessageParser.RegisterResponse>(message);
                JsonMessageParser.ResponseDetails responseDet = registerResponse.RegisterResponseDetails;
                TransactionId = responseDet.TransactionId;
            }
            else
            {
                StatusType = ApiStatusType.CallStatus;
                MessageType = ApiMessageType.Response;
                EventType = ApiEventType.StatusChange;
                if (message.Contains("vnd.avaya.clientresources.call.GetCallsResponse.v1"))
                {
                    list = ParseGetCallsResponse(message);
                }
                else if (message.Contains("vnd.avaya.clientresources.call.UpdatedEvent.v1"))
                {
                    list = ParseUpdatedEvent(message);
                }
                else if (message.Contains("vnd.avaya.clientresources.call.MuteResponse.v1"))
                {
                    list = ParseMuteResponse(message);
                }
                else if (message.Contains("vnd.avaya.clientresources.call.HoldResponse.v1"))
                {
                    list = ParseHoldResponse(message);
                }
                else if (message.Contains("vnd.avaya.clientresources.call.TerminateResponse.v1"))
                {
                    list = ParseTerminateResponse(message);
                }
                else if (message.Contains("vnd.avaya.clientresources.call.AcceptResponse.v1"))
                {
                    list = ParseAcceptResponse(message);
                }
                else if (message.Contains("vnd.avaya.clientresources.call.IgnoreResponse.v1"))
                {
                    list = ParseIgnoreResponse(message);
                }
                else if (message.Contains("vnd.avaya.clientresources.call.CreateResponse.v1"))
                {
                    list = ParseCreateResponse(message);
                }
                else if (message.Contains("vnd.avaya.clientresources.call.DTMFResponse.v1"))
                {
                    list = ParseDtmfResponse(message);
                }

            }
            
            // Reached on every branch, replacing any Data left by an earlier tag.
            Data = list;
        }
    }
}
