using System;

namespace DevicePluginInterface
{
	/// <summary>
	/// Information about a softphone that is available to the device plugin.
	/// </summary>
	public class SoftphoneInfo
	{
		/// <summary />
		public Guid Id { get; set; }

		/// <summary />
		public string Name { get; set; }

		/// <summary />
		public bool IsLyncSoftphone { get; set; }

		/// <summary />
		public bool IsSdkSoftphone { get; set; }

		/// <summary />
		public int GnpPreferredSoftphoneId { get; set; }

		/// <summary />
		public SoftphoneInfo() {}
	}
}
