using System.Collections.Generic;

namespace ConfigLib
{
	/// <summary>
	/// Represents IR NB configuration 
	/// </summary>
	public class IrNBConfig {
		/// <summary>
		/// The configuration map entries
		/// </summary>
		public IEnumerable<ConfigMapEntry> ConfigMap { get; set; }
		/// <summary>
		/// The configuration blobs that the configuration map refers to
		/// </summary>
		public IEnumerable<IrConfig> Entries { get; set; }
	}
}
