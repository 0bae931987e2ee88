/*
 * Holds the map entries for binary writing, plus the signature checked when reading.
 */
namespace ConfigLib
{
    public class ConfigMap
    {
        /// <summary>
        /// Must equal ConfigExtensions._signature, which is the value the writer emits.
        /// </summary>
        public static readonly uint _signature = 2779054337u;

        ConfigMapEntry[] _entries;

        public ConfigMapEntry[] Entries
        {
            get { return _entries; }
            set { _entries = value; }
        }
    }
}
