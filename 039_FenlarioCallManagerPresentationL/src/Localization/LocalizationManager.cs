using System.Globalization;
using System.Resources;
using System.Threading;

namespace Fenlario.CallManager.Localization
{
    /// <summary>
    /// The call manager's screen texts (Strings.resx; English is the neutral language) and the
    /// culture they are shown in.
    /// </summary>
    public static class LocalizationManager
    {
        private static readonly ResourceManager _ResourceManager =
            new ResourceManager("Fenlario.CallManager.Localization.Strings", typeof(LocalizationManager).Assembly);

        public static ResourceManager ResourceManager
        {
            get { return _ResourceManager; }
        }

        /// <summary>
        /// The culture of the calling (UI) thread, which ResourceManager lookups use; a culture
        /// without its own texts falls back to English.
        /// </summary>
        public static CultureInfo UICulture
        {
            set { Thread.CurrentThread.CurrentUICulture = value; }
        }
    }
}
