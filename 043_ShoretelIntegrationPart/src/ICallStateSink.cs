/// <summary>
/// Receives call details: SetCallState, SetCallerId and SetDisplayName take int or string
/// overloads, plus a parameterless SetCallState.
/// </summary>
internal interface ICallStateSink
{
    void SetCallState(int value);

    void SetCallState();

    void SetCallerId(int value);

    void SetDisplayName(int value);

    void SetDuration(int value);

    void SetCallIndex(int value);

    void SetCallState(string value);

    void SetCallerId(string value);

    void SetDisplayName(string value);
}
