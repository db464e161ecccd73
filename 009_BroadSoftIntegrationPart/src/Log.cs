/*
 * A thin wrapper over Enterprise Library's Logger; the exception overload writes the message, a
 * colon and the exception's ToString text as one entry.
 */
using System;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace BroadSoftIntegration_Part
{
    /// <summary>The part's log, written through Enterprise Library's Logger.</summary>
    public static class Log
    {
        public static void Write(string message)
        {
            Logger.Write(message);
        }

        public static void Write(string message, Exception e)
        {
            Logger.Write(string.Format("{0}: {1}", message, e));
        }
    }
}
