using System.Collections.Generic;

namespace DiagnosticsDataFeatureInterface
{
	/// <summary>
	/// A device that reports lines of diagnostics data, or null when it has none to give.
	/// </summary>
	public interface IDiagnosticsDataFeature
	{
		List<string> DiagnosticsData { get; }
	}
}
