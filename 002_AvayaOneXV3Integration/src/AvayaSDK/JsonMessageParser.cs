/*
 * Newtonsoft.Json model classes for the JSON messages on the softphone pipe. Each message is a
 * wrapper class with one property, named by the Media prefix plus a type name, so serializing `new
 * MuteRequest { MuteRequestDetails = d }` writes a one-key object whose value is `d`. The details
 * classes build on one another. ResponseDetails supplies transactionId, CallDetails adds callId,
 * and each request adds its own string fields. Every reply wrapper reuses GetCallsResponse: a
 * transactionId plus a single call. Deserializing leaves a wrapper's property null when the key
 * differs, so a reader can tell message types apart by which property is filled.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AvayaOneXV3Integration_Part
{
    /// <summary>
    /// The JSON messages on the softphone pipe. Each message is one object whose single key is the
    /// message's media type (AvayaMessageParser routes replies by that text); its value holds the
    /// details. All leaf values are strings, booleans included ("True"/"False").
    /// </summary>
    public class JsonMessageParser
    {
        /// <summary>
        /// This is a const because attribute arguments must be compile-time constants.
        /// Concatenations such as `Media + "call.MuteRequest.v1"` are folded into the finished JSON
        /// key.
        /// </summary>
        private const string Media = "vnd.avaya.clientresources.";

        /// <summary>
        /// transactionId reaches every details type by inheritance, so each request and reply
        /// carries it.
        /// </summary>
        public class ResponseDetails
        {
            [JsonProperty("transactionId")] public string TransactionId { get; set; }
        }

        public class RegisterDetails : ResponseDetails
        {
            [JsonProperty("applicationId")] public string ApplicationId { get; set; }
        }

        /// <summary>
        /// Terminate, Accept and Ignore requests use this type as is. They need only transactionId
        /// and callId.
        /// </summary>
        public class CallDetails : ResponseDetails
        {
            [JsonProperty("callId")] public string CallId { get; set; }
        }

        public class MuteRequestDetails : CallDetails
        {
            /// <summary>
            /// bool.ToString() gives the expected text form for this field.
            /// </summary>
            [JsonProperty("muted")] public string Muted { get; set; }
        }

        public class HoldRequestDetails : CallDetails
        {
            [JsonProperty("held")] public string Held { get; set; }
        }

        /// <summary>
        /// Derives from ResponseDetails rather than CallDetails, so a create request carries no
        /// callId. Newtonsoft writes unset properties as JSON null by default, so every one of
        /// these seven keys appears in the output.
        /// </summary>
        public class MakeCallRequestDetails : ResponseDetails
        {
            [JsonProperty("remotePartyNumber")] public string RemotePartyNumber { get; set; }
            [JsonProperty("video")] public string Video { get; set; }
            [JsonProperty("subject")] public string Subject { get; set; }
            [JsonProperty("conferenceId")] public string ConferenceId { get; set; }
            [JsonProperty("conferencePasscode")] public string ConferencePasscode { get; set; }
            [JsonProperty("lineAppearanceId")] public string LineAppearanceId { get; set; }
            [JsonProperty("lineAppearanceOwner")] public string LineAppearanceOwner { get; set; }
        }

        public class DtmfRequestDetails : CallDetails
        {
            /// <summary>
            /// The JSON key comes from the attribute, not from the property's spelling.
            /// </summary>
            [JsonProperty("dtmfString")] public string Dtmfstring { get; set; }
        }

        public class VideoRequestDetails : CallDetails
        {
            [JsonProperty("video")] public string Video { get; set; }
        }

        public class BlockCameraRequestDetails : CallDetails
        {
            [JsonProperty("blockCamera")] public string Blockcamera { get; set; }
        }

        /// <summary>
        /// Each wrapper differs from the others only in its key and its details type. Newtonsoft
        /// ignores unmatched JSON members by default, so reading a message into the wrong wrapper
        /// yields a null property rather than an error.
        /// </summary>
        public class RegisterRequest { [JsonProperty(Media + "RegisterRequest.v1")] public RegisterDetails RegisterRequestDetails { get; set; } }
        public class UnregisterRequest { [JsonProperty(Media + "UnregisterRequest.v1")] public ResponseDetails UnregisterRequestDetails { get; set; } }
        public class DisconnectRequest { [JsonProperty(Media + "DisconnectRequest.v1")] public ResponseDetails DisconnectRequestDetails { get; set; } }
        public class GetCallsRequest { [JsonProperty(Media + "call.GetCallsRequest.v1")] public ResponseDetails GetCallsRequestDetails { get; set; } }
        public class ActiveAudioDeviceRequest { [JsonProperty(Media + "audio.ActiveDeviceRequest.v1")] public ResponseDetails ActiveAudioDeviceRequestDetails { get; set; } }
        public class MuteRequest { [JsonProperty(Media + "call.MuteRequest.v1")] public MuteRequestDetails MuteRequestDetails { get; set; } }
        public class HoldRequest { [JsonProperty(Media + "call.HoldRequest.v1")] public HoldRequestDetails HoldRequestDetails { get; set; } }
        public class TerminateRequest { [JsonProperty(Media + "call.TerminateRequest.v1")] public CallDetails TerminateRequestDetails { get; set; } }
        public class AcceptRequest { [JsonProperty(Media + "call.AcceptRequest.v1")] public CallDetails AcceptRequestDetails { get; set; } }
        public class CallIgnoreRequest { [JsonProperty(Media + "call.IgnoreRequest.v1")] public CallDetails CallIgnoreRequestDetails { get; set; } }
        /// <summary>
        /// The key names a create request. The matching reply is read through CreateResponse.
        /// </summary>
        public class MakeCallRequest { [JsonProperty(Media + "call.CreateRequest.v1")] public MakeCallRequestDetails MakeCallRequestDetails { get; set; } }
        public class DtmfRequest { [JsonProperty(Media + "call.DTMFRequest.v1")] public DtmfRequestDetails DtmfRequestDetails { get; set; } }
        public class VideoRequest { [JsonProperty(Media + "call.VideoRequest.v1")] public VideoRequestDetails VideoRequestDetails { get; set; } }
        public class BlockCameraRequest { [JsonProperty(Media + "call.BlockCameraRequest.v1")] public BlockCameraRequestDetails BlockCameraRequestDetails { get; set; } }

        /// <summary>One call as the softphone reports it; CallStates holds the state text, e.g. "alerting".</summary>
        public class CallResponseDetails
        {
            /// <summary>
            /// Unlike the request details, this class does not derive from ResponseDetails. Its
            /// transactionId sits on the enclosing GetCallsResponse.
            /// </summary>
            [JsonProperty("callId")] public string CallId { get; set; }
            [JsonProperty("muted")] public string Muted { get; set; }
            [JsonProperty("remotePartyName")] public string RemotePartyName { get; set; }
            [JsonProperty("remotePartyNumber")] public string RemotePartyNumber { get; set; }
            [JsonProperty("subject")] public string Subject { get; set; }
            [JsonProperty("videoDirection")] public string VideoDirection { get; set; }
            [JsonProperty("videoPossible")] public string VideoPossible { get; set; }
            /// <summary>
            /// Despite the plural name, this holds the one state string of this call.
            /// </summary>
            [JsonProperty("callState")] public string CallStates { get; set; }
        }

        /// <summary>
        /// Holds exactly one call, under "call". A "calls" array in the JSON is ignored here and
        /// CallResponseDetail stays null.
        /// </summary>
        public class GetCallsResponse : ResponseDetails
        {
            [JsonProperty("call")] public CallResponseDetails CallResponseDetail { get; set; }
        }

        /// <summary>
        /// Newtonsoft fills an IEnumerable property with a List. If the "calls" key is absent the
        /// property stays null.
        /// </summary>
        public class GetCallsResponses : ResponseDetails
        {
            [JsonProperty("calls")] public IEnumerable<CallResponseDetails> CallsResponseDetails { get; set; }
        }

        /// <summary>
        /// Reads the GetCallsResponse key only in its single-call form. A reply listing several
        /// calls needs a GetCallsResponses-shaped wrapper.
        /// </summary>
        public class GetCalls { [JsonProperty(Media + "call.GetCallsResponse.v1")] public GetCallsResponse GetCallsResponse { get; set; } }
        /// <summary>
        /// This class and CallUpdatedEvents share the same key. The caller picks one by the
        /// payload's shape: a "call" object or a "calls" array.
        /// </summary>
        public class CallUpdatedEvent { [JsonProperty(Media + "call.UpdatedEvent.v1")] public GetCallsResponse GetCallsResponseDetail { get; set; } }
        public class CallUpdatedEvents { [JsonProperty(Media + "call.UpdatedEvent.v1")] public GetCallsResponses GetCallsResponseDetails { get; set; } }
        /// <summary>
        /// Every reply from here down to DTMF reports the affected call in the same
        /// transactionId-plus-call shape.
        /// </summary>
        public class MuteResponse { [JsonProperty(Media + "call.MuteResponse.v1")] public GetCallsResponse MuteCallResponseDetails { get; set; } }
        public class HoldResponse { [JsonProperty(Media + "call.HoldResponse.v1")] public GetCallsResponse HoldCallResponseDetails { get; set; } }
        public class TerminateResponse { [JsonProperty(Media + "call.TerminateResponse.v1")] public GetCallsResponse TerminateCallResponseDetails { get; set; } }
        public class AcceptResponse { [JsonProperty(Media + "call.AcceptResponse.v1")] public GetCallsResponse AcceptCallResponseDetails { get; set; } }
        public class IgnoreResponse { [JsonProperty(Media + "call.IgnoreResponse.v1")] public GetCallsResponse IgnoreCallResponseDetails { get; set; } }
        public class CreateResponse { [JsonProperty(Media + "call.CreateResponse.v1")] public GetCallsResponse CreateCallResponseDetails { get; set; } }
        public class DtmfResponse { [JsonProperty(Media + "call.DTMFResponse.v1")] public GetCallsResponse DtmfCallResponseDetails { get; set; } }
        /// <summary>
        /// Only transactionId is read from a register reply. Any other fields are dropped.
        /// </summary>
        public class RegisterResponse { [JsonProperty(Media + "RegisterResponse.v1")] public ResponseDetails RegisterResponseDetails { get; set; } }

        /// <summary>
        /// The error code is kept as text like every other leaf value, so it needs no numeric
        /// parsing.
        /// </summary>
        public class ErrorMessageResponse : ResponseDetails
        {
            [JsonProperty("errorCode")] public string ErrorCode { get; set; }
            [JsonProperty("errorMessage")] public string ErrorMessageText { get; set; }
            [JsonProperty("displayMessage")] public string DisplayMessage { get; set; }
        }

        /// <summary>
        /// Filled only when the message's key is the error type. Trying this wrapper on any other
        /// message leaves ErrorMessageResponse null.
        /// </summary>
        public class ErrorMessage { [JsonProperty(Media + "Error.v1")] public ErrorMessageResponse ErrorMessageResponse { get; set; } }
    }
}
