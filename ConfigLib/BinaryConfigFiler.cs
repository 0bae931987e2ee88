/*
 * Reads and writes the fixed 8192-byte binary image. The image has a 256-byte map block, then 256
 * zero bytes, then one 512-byte slot per entry starting at offset 512. Loading reads the map, then
 * seeks to the slot of each distinct entry number in ascending order and renumbers the map so it
 * indexes the returned list. Writing emits the map, the zero gap, each entry in list order and
 * zero padding to 8192 bytes, so an entry's slot is its list position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ConfigLib
{
    public class BinaryConfigFiler
    {
        public IrNBConfig LoadFrom(Stream stream)
        {
            // Reading Length needs a seekable stream; readConfigs also seeks by setting Position.
            if (stream.Length < 8192)
            {
                throw new InvalidOperationException("Insufficient data, expected at least 8192 bytes.");
            }
            // Disposing the BinaryReader also closes the stream passed in.
            using (var reader = new BinaryReader(stream))
            {
                IEnumerable<ConfigMapEntry> configMap = readMap(reader);
                // ToList runs the lazy readConfigs now, while the reader is still open; it also
                // rewrites EntryNumber in configMap's entries, so the map stored below is already
                // renumbered.
                List<IrConfig> configs = readConfigs(reader, configMap).ToList();
                return new IrNBConfig
                {
                    ConfigMap = configMap,
                    Entries = configs
                };
            }
        }

        public void Write(IrNBConfig config, Stream stream)
        {
            var map = new ConfigMap{ Entries = config.ConfigMap.ToArray() };
            map.Write(stream);
            stream.Write(Enumerable.Repeat((byte) 0, 256).ToArray(), 0, 256);

            // Cast throws InvalidCastException for any entry that is not an EigerConfig. No slot
            // index is written, so the i-th entry lands at 512 + i*512 and the map's EntryNumber
            // values must equal list positions.
            foreach (EigerConfig cfg in config.Entries.Cast<EigerConfig>())
            {
                cfg.Write(stream);
            }

            // make sure that we pad to 8KB
            if (stream.Position < 8192)
            {
                var padding = Enumerable.Repeat((byte)0, (int)(8192 - stream.Position)).ToArray();
                stream.Write(padding, 0, padding.Length);
            }
        }

        private EigerConfig ReadConfig(BinaryReader reader)
        {
            // Field order mirrors ConfigExtensions.toArray(EigerConfig): offset, DAC word, LED
            // word, version; the rest of the 512-byte slot is ignored.
            int offset = reader.ReadInt32();

            DacMapping map = getDacMapping(reader.ReadUInt32());

            LedMode ledMode = getLedMode(reader.ReadUInt32());

            uint version = reader.ReadUInt32();

            return new EigerConfig
            {
                Version = (int)version,
                ModFrequencyOffset = offset,
                DacMapping = map,
                LedMode = ledMode
            };
        }

        /// <summary>
        /// Bit 31 is the disabled flag and the low byte is the idle mode; bits 8-30 are ignored.
        /// Example: 0x80000002 gives Disabled true and IdleMode (LedIdleMode)2.
        /// </summary>
        private LedMode getLedMode(uint mode)
        {
            return new LedMode
            {
                Disabled = (mode & (1u << 31)) != 0,
                IdleMode = (LedIdleMode)(mode & 0xff)
            };
        }

        /// <summary>
        /// The low byte is ignored and bytes 1-3 hold Low, Medium and High. Example: 0x30201000
        /// gives Low 0x10, Medium 0x20, High 0x30.
        /// </summary>
        private DacMapping getDacMapping(uint powerMap)
        {
            var low = (byte)((powerMap >> 8) & 0xff);
            var med = (byte)((powerMap >> 16) & 0xff);
            var high = (byte)((powerMap >> 24) & 0xff);

            return new DacMapping{Low = low, Medium = med, High = high};
        }

        private IEnumerable<ConfigMapEntry> readMap(BinaryReader reader)
        {
            var signature = reader.ReadUInt32();
            if (signature != ConfigMap._signature)
            {
                throw new InvalidOperationException(String.Format("Unrecognised config signature: {0:X8}.", signature));
            }

            var count = reader.ReadInt32();
            // An 8-byte header plus 31 pairs of 8 bytes fill the 256-byte map block exactly; a
            // count of zero or less yields an empty map.
            if (count > 31)
            {
                throw new InvalidOperationException(String.Format("Invalid mapping count {0}.", count));
            }

            // ToList reads the pairs now; left lazy, they would be read later from wherever
            // readConfigs has moved the stream.
            return readMapEntries(count, reader)
                .ToList();
        }

        /// <summary>
        /// Slots come from entry numbers: entries 0, 3 and 7 are read at 512, 2048 and 4096 and
        /// become list items 0, 1 and 2. Every map entry pointing at 3 is set to 1, and every one
        /// pointing at 7 is set to 2, while unused slots are skipped.
        /// </summary>
        private IEnumerable<IrConfig> readConfigs(BinaryReader reader, IEnumerable<ConfigMapEntry> configMap)
        {
            int index = 0;
            // OrderBy buffers the numbers on first use, so the renumbering below cannot change
            // which slots are read.
            var entryNumberList = configMap
                .Select(o => o.EntryNumber)
                .Distinct()
                .OrderBy(b => b);
            foreach (int entryNumber in entryNumberList)
            {
                int offset = entryNumber*512 + 512;
                reader.BaseStream.Position = offset;
                EigerConfig config = ReadConfig(reader);
                foreach (ConfigMapEntry e in from o in configMap where o.EntryNumber == entryNumber && entryNumber != index select o)
                {
                    e.EntryNumber = index;
                }
                yield return config;
                index++;
            }
        }

        private IEnumerable<ConfigMapEntry> readMapEntries(int count, BinaryReader reader)
        {
            while (count > 0)
            {
                int version = reader.ReadInt32();
                int entryNumber = reader.ReadInt32();
                yield return new ConfigMapEntry { Version = version, EntryNumber = entryNumber };
                --count;
            }
        }
    }
}
