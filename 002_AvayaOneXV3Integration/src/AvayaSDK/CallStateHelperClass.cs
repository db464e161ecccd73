/*
 * Holds a phone line's id with its remote party, which starts as an empty CallParticipant until
 * set.
 */
namespace AvayaOneXV3Integration.AvayaSDK
{
    public class CallStateHelperClass
    {

        public class PhoneLine
        {
            public string Id;
            public AvayaPipeAPI.CallParticipant RemoteParty;

            public PhoneLine(string id)
            {
                this.Id = id;
                RemoteParty = new AvayaPipeAPI.CallParticipant();
            }
        }
    }
}
