/*
 * Resets the headset's settings to their default values over the GN protocol, but only after the
 * device grants configuration mode. The method asks for config-mode permission, sends the
 * set-default command, then polls every half second until the device reports defaults. Once
 * permission has been granted, config mode is ended whether or not the reset succeeded. Every
 * failure is logged and rethrown to the caller.
 */
using System;
using System.Threading;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Helpers;

namespace EVOLVE75_Part.Settings.GnpFeature
{
    static class ResetSettingsToDefaultValuesFeature
    {
        public static void Reset(IGnProtocol gnProtocol, byte gnpDestinationAddress, ILogger logger)
        {
            try
            {
                if (GnpDeviceGetConfigModePermission.Read(gnProtocol, gnpDestinationAddress))
                {
                    try
                    {
                        // This call only starts the reset; completion is verified by the polling
                        // below.
                        GnpConfigSetdefault.Write(gnProtocol, gnpDestinationAddress);
                        
                        try
                        {
                            int timeOutCounter = 0;
                            bool defaults;
                            
                            // Polls at most 20 times, 500 ms apart, so it gives up after about 10
                            // seconds. For example, defaults reported on the third read end the
                            // loop after about 1.5 s.
                            do
                            {
                                Thread.Sleep(500);
                                timeOutCounter++;
                                defaults = GnpConfigSetdefault.Read(gnProtocol, gnpDestinationAddress);
                            } while (!defaults && timeOutCounter < 20);

                            if (!defaults)
                            {
                                // Thrown inside the innermost try, so the same message is logged
                                // once by each of the three catch blocks it passes on its way out.
                                throw new Exception("EVOLVE 75: It was not possible to verify that settings were set to default values.");
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Write("EVOLVE 75: ResetSettingsToDefaultValuesFeature.Reset() exception:" + e.Message);
                            throw;
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Write("EVOLVE 75: ResetSettingsToDefaultValuesFeature.Reset() exception:" + e.Message);
                        throw;
                    }
                    finally
                    {
                        // Runs whether the reset succeeded or threw, so a granted config mode is
                        // always closed. If this call itself throws, its exception replaces any
                        // exception already in flight.
                        GnpDeviceEndConfigMode.Write(gnProtocol, gnpDestinationAddress);
                    }
                }
                else
                {
                    logger.Write("EVOLVE 75: ResetSettingsToDefaultValuesFeature.Reset() Configuration mode permission denied ");
                    // Denied permission surfaces as an exception whose message asks the user to
                    // retry when the device is idle. The outer catch logs it once more.
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception e)
            {
                logger.Write("EVOLVE 75: ResetSettingsToDefaultValuesFeature.Reset() exception:" + e.Message);
                throw;
            }
        }
    }
}
