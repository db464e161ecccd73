/*
 * Implements ILogger by passing each message, unchanged, to the Enterprise Library static
 * Logger.Write.
 */
namespace AvayaOneXV3Integration
{
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    [ExcludeFromCodeCoverage]
    public class Log : ILogger
    {
        public void Write(string logItem)
        {
            Logger.Write(string.Format("{0}", logItem));
        }
    }
}
