using Microsoft.Win32;

namespace ShoretelIntegration_Part
{
    /// <summary>
    /// Looks for the softphone's install in the registry, as the other parts do: a ShoreTel key
    /// under HKLM\Software, or under its 32-bit view (Wow6432Node).
    /// </summary>
    internal static class ProbeHelper
    {
        public static bool CheckIsSoftphoneInstalled()
        {
            foreach (string name in new[] { @"Software\ShoreTel", @"Software\Wow6432Node\ShoreTel" })
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(name))
                {
                    if (key != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
