// Stand-in for Enterprise Library's Logging block (Microsoft.Practices.EnterpriseLibrary.Logging),
// which no package registry serves. Only the one member the code calls: Logger.Write(object),
// written to the trace listeners and, when FENLARIO_LOG is set, to the console's error stream.
using System;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
	public static class Logger
	{
		private static readonly bool toConsole = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENLARIO_LOG"));

		public static void Write(object message)
		{
			string line = string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, message);
			Trace.WriteLine(line);
			if (toConsole)
				Console.Error.WriteLine(line);
		}
	}
}
