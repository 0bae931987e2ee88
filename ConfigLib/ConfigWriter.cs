/*
 * Writes an IrNBConfig as indented XML that the schema check and ConfigReader can read back.
 * Entries get generated names entry-0, entry-1 and so on from their list position. Each map add
 * element refers to entry-EntryNumber, so map numbers must be valid list indexes for the output to
 * reload.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;

namespace ConfigLib
{
    internal class ConfigWriter
    {
        private readonly XNamespace ns;

        public ConfigWriter(XNamespace targetNamespace)
        {
            ns = targetNamespace;
        }

        internal void Write(IrNBConfig config, Stream stream, bool closeOutput)
        {
            // The map is written before the entries; the reader resolves names whatever the order.
            var doc = new XDocument(
                new XElement(ns + "config",
                    getMap(config.ConfigMap),
                    GetEntries(config.Entries)
                ));
            // CloseOutput decides whether disposing the writer also closes the caller's stream.
            var settings = new XmlWriterSettings
                               {
                                   Indent = true,
                                   IndentChars = "  ",
                                   CloseOutput = closeOutput
                               };
            using (var writer = XmlWriter.Create(stream, settings))
            {
                doc.WriteTo(writer);
            }
        }

        private XElement GetEntries(IEnumerable<IrConfig> entries)
        {
            // Cast throws InvalidCastException for any entry that is not an EigerConfig, raised
            // while the element is being built.
            return new XElement(ns + "entries",
                entries.Cast<EigerConfig>().Select((config, i) =>
                    new XElement(ns + "entry",
                        new XAttribute("configType", "eiger"),
                        new XAttribute("name", "entry-" + i), // must match the config map
                        new XAttribute("version", config.Version),
                        new XElement(ns + "modFrequencyOffset", config.ModFrequencyOffset),
                        config.DacMapping.ToXElement(ns),
                        config.LedMode.ToXElement(ns)
                    ))
                );
        }

        private XElement getMap(IEnumerable<ConfigMapEntry> configMap)
        {
            // Example: EntryNumber 2 writes name entry-2, which ConfigReader maps back to index 2
            // because the third entry written is named entry-2.
            return new XElement(ns + "map", from o in configMap
                                            select
                                                new XElement(ns + "add",
                                                             new XAttribute("version", o.Version),
                                                             new XAttribute("name", "entry-" + o.EntryNumber)));
        }
    }
}
