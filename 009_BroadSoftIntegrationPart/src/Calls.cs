/*
 * Keeps the tracked calls in a list in placement order, and mirrors every call in OnLocalHold
 * state into a second list, so GetNextOnHoldCall returns the earliest-held call. PlaceCall,
 * SetCallState and EndCall keep the two lists in step. Assigning CallState directly on a call
 * bypasses this, which stays consistent only for changes that neither enter nor leave OnLocalHold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using SoftphoneIntegrationPartInterface;

namespace BroadSoftIntegration_Part
{
    public class Calls : ICalls
    {
        private readonly List<ICall> allCalls = new List<ICall>();
        public Calls()
        {
            allCalls = new List<ICall>();
            onHoldCalls = new List<ICall>();
        }
        private readonly List<ICall> onHoldCalls = new List<ICall>();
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
        /// Joins call IDs with ', ' and cuts the final separator: IDs a and b give 'a, b', and no
        /// calls give an empty string.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            try
            {
                string callIdList = string.Empty;
                AllCalls.ForEach(c => callIdList += c.CallId + ", ");
                if (!string.IsNullOrEmpty(callIdList))
                {
                    callIdList = callIdList.Substring(0, callIdList.Length - 2);
                }
                return callIdList ?? string.Empty;
            }
            catch (Exception e)
            {
                return "Error converint string list " + e.Message;
            }
        }

        /// <summary>
        /// The comparison is exact, so a null conference ID matches only calls whose conference ID
        /// is null.
        /// </summary>
        public List<ICall> GetConferenceCalls(string conferenceId)
        {
            return allCalls.Where(c => c.ConferenceId == conferenceId).ToList();
        }

        public List<ICall> GetConferenceCalls()
        {
            return allCalls.Where(c => !string.IsNullOrEmpty(c.ConferenceId)).ToList();
        }

        /// <summary>
        /// Duplicate IDs are not checked here; CallManager looks the ID up before placing a call.
        /// </summary>
        public void PlaceCall(string callId, CallState callState, CallDirection callDirection, string callerId = null, string conferenceId = null)
        {
            var call = new Call { CallId = callId, CallState = callState, CallDirection = callDirection, CallerId = callerId, ConferenceId = conferenceId };

            allCalls.Add(call);
            if (callState == CallState.OnLocalHold)
            {
                onHoldCalls.Add(call);
            }
        }

        public ICall GetNextOnHoldCall()
        {
            return onHoldCalls.FirstOrDefault();
        }

        public bool Any(CallState callState)
        {
            return allCalls.Any(call => call.CallState == callState);
        }

        /// <summary>
        /// Returns the first call with this ID, or null.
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
        /// Unknown IDs are ignored; a held call is removed from both lists.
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

        /// <summary>
        /// Example: OnLocalHold to InProgress removes the call from the held list, and InProgress
        /// to OnLocalHold appends it, so it is resumed after calls held earlier. Unknown IDs are
        /// ignored.
        /// </summary>
        public void SetCallState(string callId, CallState newCallState)
        {
            ICall call = FindCall(callId);
            if (call != null)
            {
                if (call.CallState != CallState.OnLocalHold && newCallState == CallState.OnLocalHold)
                {
                    OnHoldCalls.Add(call);
                }

                if (call.CallState == CallState.OnLocalHold && newCallState != CallState.OnLocalHold)
                {
                    OnHoldCalls.Remove(call);
                }

                call.CallState = newCallState;
            }
        }
    }
}
