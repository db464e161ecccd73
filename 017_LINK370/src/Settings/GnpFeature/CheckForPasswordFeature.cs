/*
 * Asks the device at the given address for its login password and reports whether one is set,
 * treating any non-zero byte as a password.
 */
using System;
using System.Linq;

using LINK370.GnProtocolCommands;
using GnProtocol;
using LINK370.Helpers;

namespace LINK370.Settings.GnpFeature
{
    static class CheckForPasswordFeature
    {
        public static bool CheckForPassword(IGnProtocol gnProtocol, byte gnpDestinationAddress, ILogger logger)
        {
            bool passwordEntered = false;
            try
            {
                var gnpConfigLoginPassword = GnpConfigLoginPassword.Read(gnProtocol, gnpDestinationAddress).ToList();
                // An empty reply or all-zero bytes leave the result false; a failed read is logged
                // and swallowed, so it also yields false.
                if (gnpConfigLoginPassword.Any(t => t != 0))
                {
                    passwordEntered = true;
                }
            }
            catch (Exception e)
            {
                logger.Write("LINK 370: CheckforPassword exception:" + e.Message);
            }

            return passwordEntered;
        }
    }
}
