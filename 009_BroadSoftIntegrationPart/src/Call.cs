namespace BroadSoftIntegration_Part
{
    /// <summary>One call, made by Calls.PlaceCall.</summary>
    public class Call : ICall
    {
        public string CallId { get; set; }

        public CallState CallState { get; set; }

        public CallDirection CallDirection { get; set; }

        /// <summary>The caller id shown on the headset, trimmed of its SIP scheme and host.</summary>
        public string CallerId { get; set; }

        public string ConferenceId { get; set; }

        /// <summary>Hold placed by the far end, kept apart from CallState.</summary>
        public bool OnRemotehold { get; set; }

        public override string ToString()
        {
            return string.Format("Id: {0}, type: {1}, state: {2}, callerId: {3}, conferenceId: {4}, onRemoteHold: {5}",
                CallId, CallDirection, CallState, CallerId, ConferenceId, OnRemotehold);
        }
    }
}
