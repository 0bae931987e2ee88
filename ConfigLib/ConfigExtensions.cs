/*
 * Serialises the map block and the entry slots for BinaryConfigFiler.Write, each padded to a fixed
 * size so the slots stay aligned.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ConfigLib
{
    public static class ConfigExtensions
    {
        /// <summary>
        /// Written as the map signature; it must equal ConfigMap._signature, which
        /// BinaryConfigFiler checks on load.
        /// </summary>
        public static readonly uint _signature = ConfigMap._signature;

        public static void Write(this ConfigMap map, Stream stream)
        {
            var bytes = toArray(map);
            stream.Write(bytes, 0, bytes.Length);
        }

        public static void Write(this EigerConfig eiger, Stream stream)
        {
            var bytes = toArray(eiger);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static byte[] toArray(EigerConfig eiger)
        {
            // The order must match BinaryConfigFiler.ReadConfig, and padding to 512 makes each
            // entry fill exactly one slot.
            return BitConverter.GetBytes(eiger.ModFrequencyOffset)
                .Concat(eiger.DacMapping.ToBytes())
                .Concat(eiger.LedMode.ToBytes())
                .Concat(BitConverter.GetBytes(eiger.Version))
                .Pad<byte>(512)
                .ToArray();
        }

        private static byte[] toArray(ConfigMap map)
        {
            // The signature and the entry count come first as 4-byte values, then the entry pairs;
            // the loader rejects more than 31 entries, the most that fit in 256 bytes.
            return BitConverter.GetBytes(_signature)
                .Concat(BitConverter.GetBytes(map.Entries.Length))
                .Concat(map.Entries.SelectMany(o => o.ToBytes()))
                .Pad<byte>(256) // fill with padding to 256 bytes
                .ToArray();
        }
    }
}
