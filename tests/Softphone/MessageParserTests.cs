/*
 * Feeds hand-built pipe messages to AvayaMessageParser and checks the fields it fills in: message
 * and status type, error details, transaction id and the call list in Data. Each message is a JSON
 * object whose single key is the media type prefix plus a name. Several messages in one block are
 * separated by a NUL followed by CRLF.
 */
using System.Collections;
using AvayaOneXV3Integration.AvayaSDK;
using Xunit;
using P = AvayaOneXV3Integration.AvayaSDK.AvayaMessageParser;

namespace Fenlario.Tests.Softphone
{
    /// <summary>The branches of the Avaya part's pipe message parser.</summary>
    public class MessageParserTests
    {
        private const string Media = "vnd.avaya.clientresources.";

        /// <summary>
        /// Builds one call object. Its "callId" comes back under the key "CallId", while the other
        /// fields keep their own names.
        /// </summary>
        private static string Call(string id, string state)
        {
            return "{\"callId\":\"" + id + "\",\"muted\":\"true\",\"remotePartyName\":\"Alice\",\"remotePartyNumber\":\"100\",\"callState\":\"" + state + "\"}";
        }

        /// <summary>
        /// ParseMessage must run before any of the result properties are read.
        /// </summary>
        private static P Parse(string text)
        {
            var parser = new P(text);
            parser.ParseMessage();
            return parser;
        }

        [Fact]
        public void ErrorAndRegisterResponsesAreToldApart()
        {
            var error = Parse("{\"" + Media + "Error.v1\":{\"transactionId\":\"7\",\"errorCode\":\"404\",\"errorMessage\":\"No call 9\",\"displayMessage\":\"x\"}}");
            Assert.Equal(P.ApiMessageType.Error, error.MessageType);
            Assert.Equal(404, error.ErrorCode);
            Assert.Equal("No call 9", error.ErrorText);
            Assert.Equal("7", error.TransactionId);

            var register = Parse("{\"" + Media + "RegisterResponse.v1\":{\"transactionId\":\"8\"}}");
            Assert.Equal(P.ApiMessageType.RegisterResponse, register.MessageType);
            Assert.Equal("8", register.TransactionId);
        }

        [Fact]
        public void CallMessageGivesTheCallAndTheLastOfABlockWins()
        {
            // The first message is a HoldResponse for call 1 and the second an UpdatedEvent for
            // call 2; only call 2 ends up in Data.
            var parser = Parse("{\"" + Media + "call.HoldResponse.v1\":{\"call\":" + Call("1", "held") + "}}\0\r\n{\"" + Media + "call.UpdatedEvent.v1\":{\"call\":" + Call("2", "alerting") + "}}\0");
            Assert.Equal(P.ApiMessageType.Response, parser.MessageType);
            Assert.Equal(P.ApiStatusType.CallStatus, parser.StatusType);
            var call = (Hashtable)Assert.Single((ArrayList)parser.Data);
            Assert.Equal("2", call["CallId"]);
            Assert.Equal("alerting", call["callState"]);
            Assert.Equal("true", call["muted"]);
        }

        [Fact]
        public void UnreadableOrUnknownCallMessagesGiveNoCall()
        {
            // Two calls in the array form collide in one table and give none.
            Assert.Empty((ArrayList)Parse("{\"" + Media + "call.UpdatedEvent.v1\":{\"calls\":[" + Call("1", "held") + "," + Call("2", "alerting") + "]}}").Data);
            // A call given as a number rather than an object yields an empty list, not an
            // exception.
            Assert.Empty((ArrayList)Parse("{\"" + Media + "call.MuteResponse.v1\":{\"call\":42}}").Data);
            var unknown = Parse("{\"" + Media + "call.SomethingElse.v1\":{}}");
            // An unknown call message name is still typed as a Response, with no call in it.
            Assert.Equal(P.ApiMessageType.Response, unknown.MessageType);
            Assert.Empty((ArrayList)unknown.Data);
        }
    }
}
