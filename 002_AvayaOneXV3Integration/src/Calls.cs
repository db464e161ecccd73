/*
 * Holds the in-memory set of calls and a second list of the calls on local hold. PlaceCall,
 * SetCallState and EndCall keep the hold list in step with each call's state: a call is added when
 * it enters OnLocalHold and removed when it leaves that state or ends. Single-call lookups return
 * the first match in the order calls were placed.
 */
using System.Collections.Generic;
using System.Linq;

namespace AvayaOneXV3Integration
{
    public class Calls : ICalls
    {
        private readonly List<ICall> allCalls = new List<ICall>();
        private readonly List<ICall> onHoldCalls = new List<ICall>();

        public Calls()
        {
            allCalls = new List<ICall>();
            onHoldCalls = new List<ICall>();
        }

        /// <summary>
        /// Returns the live list, so adding, removing or changing a call's state through it
        /// bypasses the hold list bookkeeping.
        /// </summary>
        public List<ICall> AllCalls
        {
            get { return allCalls; }
        }

        public List<ICall> OnHoldCalls
        {
            get { return onHoldCalls; }
        }

        public int NumberOfCalls
        {
            get { return allCalls.Count; }
        }

        /// <summary>
        /// Joins every call's text with ", " and then cuts the trailing separator. Calls A and B
        /// give "A, B, " and then "A, B"; no calls give an empty string. Failures come back as text
        /// and are not thrown.
        /// </summary>
        public override string ToString()
        {
            try
            {
                string callstring = string.Empty;
                AllCalls.ForEach(c =>
                {
                    callstring += (c.ToString() + ", ");
                });
                if (!string.IsNullOrEmpty(callstring))
                {
                    callstring = callstring.Substring(0, callstring.Length - 2);
                }
                return callstring;
            }
            catch (System.Exception e)
            {
                return "Exception : " + e.Message;
            }
        }

        /// <summary>
        /// Uses string equality, so null matches calls placed without a conference id.
        /// </summary>
        public List<ICall> GetConferenceCalls(string conferenceId)
        {
            return allCalls.Where(call => call.ConferenceId == conferenceId).ToList();
        }

        public List<ICall> GetConferenceCalls()
        {
            return allCalls.Where(call => !string.IsNullOrEmpty(call.ConferenceId)).ToList();
        }

        public void PlaceCall(string callId, CallState callState, CallDirection callDirection, string displayName = null, string conferenceId = null)
        {
            var call = new Call
            {
                CallId = callId,
                CallState = callState,
                CallDirection = callDirection,
                DisplayName = displayName,
                ConferenceId = conferenceId
            };

            allCalls.Add(call);

            if (callState == CallState.OnLocalHold)
            {
                onHoldCalls.Add(call);
            }
        }

        /// <summary>
        /// The hold list is in the order calls went on hold, so this returns the longest-held call,
        /// or null when none is held.
        /// </summary>
        public ICall GetNextOnHoldCall()
        {
            return onHoldCalls.FirstOrDefault();
        }

        public bool Any(CallState callState)
        {
            return allCalls.Any(call => call.CallState == callState);
        }

        /// <summary>
        /// With duplicate ids the earliest-placed call wins, and EndCall and SetCallState act only
        /// on that call.
        /// </summary>
        public ICall FindCall(string callId)
        {
            return allCalls.FirstOrDefault(call => call.CallId == callId);
        }

        public ICall FindCall(CallState callState)
        {
            return allCalls.FirstOrDefault(call => call.CallState == callState);
        }

        /// <summary>
        /// Unknown ids are ignored; a held call leaves the hold list along with the main list.
        /// </summary>
        public void EndCall(string callId)
        {
            ICall call = FindCall(callId);
            if (call != null)
            {
                if (call.CallState == CallState.OnLocalHold)
                {
                    onHoldCalls.Remove(call);
                }
                allCalls.Remove(call);
            }
        }

        public void SetCallState(string callId, CallState newCallState)
        {
            ICall call = FindCall(callId);
            if (call != null)
            {
                // Only a change into or out of OnLocalHold touches the hold list. IncomingRing to
                // OnLocalHold adds the call, and OnLocalHold to OnLocalHold adds nothing, so each
                // call appears there at most once.
                if (call.CallState != CallState.OnLocalHold && newCallState == CallState.OnLocalHold)
                {
                    this.OnHoldCalls.Add(call);
                }
                if (call.CallState == CallState.OnLocalHold && newCallState != CallState.OnLocalHold)
                {
                    this.OnHoldCalls.Remove(call);
                }
                call.CallState = newCallState;
            }
        }
    }
}
