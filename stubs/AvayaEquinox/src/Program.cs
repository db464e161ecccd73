// Stand-in for the Avaya Equinox softphone, which can't be had here: a process named "Avaya Equinox"
// that serves the softphone's named pipe (AvayaCSDK-<user>) and keeps its calls. It answers the
// requests the Avaya integration part sends (register, get calls, accept, hold/resume, mute,
// terminate, ignore, make call, DTMF) from its call state, and sends call updates it is told to
// through its console (an incoming call, the far end answering or hanging up, its own mute button).
// The JSON shapes are the part's own (AvayaOneXV3Integration_Part.JsonMessageParser).
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using J = AvayaOneXV3Integration_Part.JsonMessageParser;

namespace AvayaEquinox
{
    public class Call
    {
        public string Id, Name, Number, State, Digits = "";
    }

    public static class Program
    {
        private const string Media = "vnd.avaya.clientresources.";
        private static readonly object sync = new object();
        private static readonly List<Call> calls = new List<Call>();
        private static int nextId = 1;
        private static bool muted;
        private static NamedPipeServerStream pipe;

        public static void Main(string[] args)
        {
            string pipeName = "AvayaCSDK-" + Environment.UserName;
            new Thread(() => Serve(pipeName)) { IsBackground = true }.Start();
            Console.WriteLine("Avaya Equinox stand-in serving pipe {0}. Commands: incoming NAME [NUMBER] | connect ID | hold ID | resume ID | end ID | mute on|off | calls | quit", pipeName);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                    Console.WriteLine(Command(line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
            }
        }

        /// <summary>A console command: a change made on the softphone or by the far end, sent to the client as an UpdatedEvent.</summary>
        private static string Command(string[] w)
        {
            lock (sync)
            {
                string cmd = w[0].ToLowerInvariant();
                if (cmd == "calls")
                    return calls.Count == 0 ? "no calls" : string.Join(Environment.NewLine, calls.Select(Describe));
                if (cmd == "incoming" && w.Length > 1)
                {
                    var call = new Call { Id = (nextId++).ToString(), Name = w[1], Number = w.Length > 2 ? w[2] : "", State = "alerting" };
                    calls.Add(call);
                    return Update(call);
                }
                if (cmd == "mute" && w.Length > 1 && (w[1] == "on" || w[1] == "off"))
                {
                    muted = w[1] == "on";
                    var active = calls.FirstOrDefault(c => c.State == "established");
                    return active == null ? "muted=" + muted + " (no call to report it on)" : Update(active);
                }
                var target = w.Length > 1 ? calls.FirstOrDefault(c => c.Id == w[1]) : null;
                if (target == null)
                    return "unknown command or call id: " + string.Join(" ", w);
                switch (cmd)
                {
                    case "connect": target.State = "established"; return Update(target);
                    case "hold": target.State = "held"; return Update(target);
                    case "resume": target.State = "established"; return Update(target);
                    case "end": target.State = "ended"; Remove(target); return Update(target);
                }
                return "unknown command: " + cmd;
            }
        }

        private static string Update(Call call)
        {
            Send(new J.CallUpdatedEvent { GetCallsResponseDetail = Reply(null, call) });
            return "sent update: " + Describe(call);
        }

        private static string Describe(Call c)
        {
            return string.Format("call {0} {1} {2}: {3}, muted={4}{5}", c.Id, c.Name, c.Number, c.State, muted, c.Digits.Length > 0 ? ", DTMF " + c.Digits : "");
        }

        private static void Remove(Call call)
        {
            calls.Remove(call);
            // The microphone is unmuted once the last call is gone.
            if (calls.Count == 0)
                muted = false;
        }

        private static J.GetCallsResponse Reply(string transactionId, Call call)
        {
            return new J.GetCallsResponse
            {
                TransactionId = transactionId,
                CallResponseDetail = call == null ? null : new J.CallResponseDetails
                {
                    CallId = call.Id, Muted = muted ? "true" : "false", RemotePartyName = call.Name, RemotePartyNumber = call.Number,
                    Subject = "", VideoDirection = "", VideoPossible = "false", CallStates = call.State
                }
            };
        }

        private static void Serve(string pipeName)
        {
            while (true)
            {
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                {
                    server.WaitForConnection();
                    pipe = server;
                    Console.WriteLine("client connected");
                    var pending = new List<byte>();
                    var buffer = new byte[4096];
                    int read;
                    try
                    {
                        while ((read = server.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            for (int i = 0; i < read; i++)
                            {
                                if (buffer[i] != 0) { pending.Add(buffer[i]); continue; }
                                string text = Encoding.UTF8.GetString(pending.ToArray());
                                pending.Clear();
                                lock (sync)
                                    Handle(text);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("pipe error: " + ex.Message);
                    }
                    pipe = null;
                    Console.WriteLine("client disconnected");
                }
            }
        }

        /// <summary>Answers one request from the client, from and into the call state.</summary>
        public static void Handle(string text)
        {
            JProperty request;
            try
            {
                request = (JProperty)JObject.Parse(text).First;
            }
            catch (Exception)
            {
                Error(null, 400, "Malformed request: " + text);
                return;
            }
            string type = request.Name.Replace(Media, "");
            var d = request.Value;
            string tid = (string)d["transactionId"], callId = (string)d["callId"];
            Console.WriteLine("<- {0} {1}", type, d.ToString(Formatting.None));
            if (type == "RegisterRequest.v1")
            {
                Send(new J.RegisterResponse { RegisterResponseDetails = new J.ResponseDetails { TransactionId = tid } });
                return;
            }
            if (type == "UnregisterRequest.v1")
                return;
            if (type == "call.GetCallsRequest.v1")
            {
                // One call per message: the client reads a single call from each response.
                if (calls.Count == 0)
                    Send(new J.GetCalls { GetCallsResponse = Reply(tid, null) });
                foreach (var c in calls)
                    Send(new J.GetCalls { GetCallsResponse = Reply(tid, c) });
                return;
            }
            if (type == "call.CreateRequest.v1")
            {
                string number = (string)d["remotePartyNumber"];
                if (string.IsNullOrEmpty(number))
                {
                    Error(tid, 400, "No number to call");
                    return;
                }
                var created = new Call { Id = (nextId++).ToString(), Name = number, Number = number, State = "remote alerting" };
                calls.Add(created);
                Send(new J.CreateResponse { CreateCallResponseDetails = Reply(tid, created) });
                Console.WriteLine("   " + Describe(created));
                return;
            }
            // Mute without a call id ("0") is the microphone of the call in progress.
            var call = type == "call.MuteRequest.v1" && callId == "0"
                ? calls.FirstOrDefault(c => c.State == "established")
                : calls.FirstOrDefault(c => c.Id == callId);
            if (call == null && type != "call.MuteRequest.v1")
            {
                Error(tid, 404, "No call " + callId);
                return;
            }
            switch (type)
            {
                case "call.AcceptRequest.v1":
                    if (call.State != "alerting") { Error(tid, 409, "Call " + callId + " is not ringing"); return; }
                    call.State = "established";
                    Send(new J.AcceptResponse { AcceptCallResponseDetails = Reply(tid, call) });
                    break;
                case "call.HoldRequest.v1":
                    call.State = bool.Parse((string)d["held"]) ? "held" : "established";
                    Send(new J.HoldResponse { HoldCallResponseDetails = Reply(tid, call) });
                    break;
                case "call.MuteRequest.v1":
                    muted = bool.Parse((string)d["muted"]);
                    Send(new J.MuteResponse { MuteCallResponseDetails = Reply(tid, call) });
                    break;
                case "call.TerminateRequest.v1":
                    call.State = "ended";
                    Remove(call);
                    Send(new J.TerminateResponse { TerminateCallResponseDetails = Reply(tid, call) });
                    break;
                case "call.IgnoreRequest.v1":
                    if (call.State != "alerting") { Error(tid, 409, "Call " + callId + " is not ringing"); return; }
                    call.State = "ignored";
                    Remove(call);
                    Send(new J.IgnoreResponse { IgnoreCallResponseDetails = Reply(tid, call) });
                    break;
                case "call.DTMFRequest.v1":
                    call.Digits += (string)d["dtmfString"];
                    Send(new J.DtmfResponse { DtmfCallResponseDetails = Reply(tid, call) });
                    break;
                default:
                    Error(tid, 501, "Unsupported request " + type);
                    return;
            }
            Console.WriteLine("   " + (call == null ? "muted=" + muted : Describe(call)));
        }

        private static void Error(string tid, int code, string text)
        {
            Console.WriteLine("   error {0}: {1}", code, text);
            Send(new J.ErrorMessage { ErrorMessageResponse = new J.ErrorMessageResponse { TransactionId = tid, ErrorCode = code.ToString(), ErrorMessageText = text, DisplayMessage = text } });
        }

        private static void Send(object message)
        {
            var p = pipe;
            if (p == null)
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + "\0");
            try
            {
                p.Write(bytes, 0, bytes.Length);
                p.Flush();
            }
            catch (Exception ex)
            {
                Console.WriteLine("pipe write failed: " + ex.Message);
            }
        }
    }
}
