/// <summary>
/// Eight numbered call states, covering ringing, active, held and pending transitions.
/// </summary>
internal enum CallState
{
    OutgoingRing = 0,
    IncomingRing = 1,
    InProgress = 2,
    OnLocalHold = 3,
    FinishPending = 4,
    InProgressPending = 5,
    OnHoldPending = 6,
    IncomingRingInProgressPending = 7,
}
