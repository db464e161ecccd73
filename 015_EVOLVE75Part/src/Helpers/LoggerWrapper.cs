using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace EVOLVE75_Part.Helpers
{
    /// <summary>
    /// The plug-in's logger, writing through the suite's logging.
    /// </summary>
    public class LoggerWrapper : ILogger
    {
        public void Write(string message)
        {
            Logger.Write(string.Format("{0}", message));
        }
    }
}
