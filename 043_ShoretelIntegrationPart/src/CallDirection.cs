/// <summary>
/// Direction of a call, with incoming and outgoing as two numbered values.
/// </summary>
internal enum CallDirection
{
    IncomingCall = 0,
    OutgoingCall = 1,
}
