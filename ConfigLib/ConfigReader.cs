/*
 * Turns a validated XML settings tree into an IrNBConfig. Entries are parsed first, in document
 * order, and each name's position is recorded. Map add elements then refer to entries by name, and
 * each name becomes the index of that entry in the Entries list. Only the eiger entry type is
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ConfigLib
{
    public class ConfigReader
    {
        private XNamespace ns;

        public ConfigReader(XNamespace ns)
        {
            this.ns = ns;
        }

        public IrNBConfig ReadFrom(XElement root)
        {
            IEnumerable<XElement> entriesElement = root.Element(ns + "entries").Descendants(ns + "entry");
            var nameMap = new List<String>();
            // ParseEntries runs eagerly, so nameMap is complete before the map query below looks
            // names up. Example: with entries named a and b, an add element with name b gets
            // EntryNumber 1.
            IEnumerable<EigerConfig> cfg = ParseEntries(entriesElement, nameMap);
            // Descendants matches add elements at any depth under map, not only direct children;
            // the query is lazy and runs at the ToList below.
            IEnumerable<ConfigMapEntry> cfgMap = from o in root.Element(ns + "map").Descendants(ns + "add")
                select new ConfigMapEntry
                {
                    Version = XmlConvert.ToInt32(o.AttributeValue("version")),
                    EntryNumber = GetEntryNumberForName(nameMap, o)
                };
            return new IrNBConfig
            {
                ConfigMap = cfgMap.ToList(),
                Entries = cfg.ToList()
            };
        }

        private static int GetEntryNumberForName(List<String> nameMap, XElement o)
        {
            String entryName = o.AttributeValue("name");
            int entryNumber = nameMap.IndexOf(entryName);
            if (entryNumber < 0)
            {
                // The line number comes from the SetLineInfo option used when loading; without
                // line info it reads 0.
                throw new InvalidOperationException(String.Format("Unknown entry name {0} at line {1}.", entryName, ((IXmlLineInfo)o).LineNumber));
            }
            return entryNumber;
        }

        private IEnumerable<EigerConfig> ParseEntries(IEnumerable<XElement> entries, List<string> nameMap)
        {
            var cfgs = new List<EigerConfig>();
            foreach (XElement entry in entries)
            {
                XAttribute nameAttr = entry.Attribute("name");
                // Names must be unique because the map resolves a name to its first match.
                if (nameMap.Contains(nameAttr.Value))
                {
                    throw new InvalidOperationException(String.Format("Entry name {0} already defined.", nameAttr.Value));
                }
                nameMap.Add(nameAttr.Value);
                XAttribute typeAttr = entry.Attribute("configType");
                // The type is lowercased before matching, so casing such as Eiger also matches.
                switch (typeAttr.Value.ToLower())
                {
                    case "eiger":
                        {
                            cfgs.Add(ParseEigerEntry(entry));
                        }
                        break;
                    default:
                        throw new InvalidOperationException(String.Format("Unsupported configType {0} in entry {1}.", typeAttr.Value, nameAttr.Value));
                }
            }
            return cfgs;
        }

        private EigerConfig ParseEigerEntry(XElement entry)
        {
            var version = entry.AttributeValue<int>("version");
            DacMapping dacMap = GetDacMapping(entry.Element(ns + "dacMapping"));
            LedMode ledMode = GetLedMode(entry.Element(ns + "ledMode"));
            return new EigerConfig
            {
                Version = version,
                ModFrequencyOffset = entry.Element(ns + "modFrequencyOffset").ValueOrDefault(0),
                DacMapping = dacMap,
                LedMode = ledMode
            };
        }

        private LedMode GetLedMode(XElement mode)
        {
            var disabled = mode.AttributeValue<bool>("disabled");
            var modeval = mode.AttributeValue<LedIdleMode>("idleMode");
            return new LedMode() { Disabled = disabled, IdleMode = modeval };
        }

        private DacMapping GetDacMapping(XElement map)
        {
            // The levels are requested as bytes, so each one must fit 0-255.
            var low = map.AttributeValue<byte>("low");
            var med = map.AttributeValue<byte>("medium");
            var high = map.AttributeValue<byte>("high");
            return new DacMapping { Low = low, Medium = med, High = high };
        }
    }
}
