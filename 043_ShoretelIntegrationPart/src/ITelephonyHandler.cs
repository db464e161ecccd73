/*
 * Declares handler operations: overloaded UpdateState and Refresh, plus Disconnect and Reset.
 */
using FenlarioTelephonyApi;

internal interface ITelephonyHandler
{
    void UpdateState(ITelephonyDevice device);

    void UpdateState(bool value);

    void Refresh();

    void Disconnect();

    void Reset();

    void UpdateState(char key, bool value);

    void Refresh(bool value);
}
