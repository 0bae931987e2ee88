/*
 * Builds the dacMapping and ledMode XML elements that ConfigWriter nests in each entry, with all
 * values stored as attributes.
 */
using System;
using System.Xml.Linq;

namespace ConfigLib
{
    static class XmlConfigExtensions
    {
        public static XElement ToXElement(this DacMapping map, XNamespace ns)
        {
            return new XElement(ns + "dacMapping",
                new XAttribute("low", map.Low),
                new XAttribute("medium", map.Medium),
                new XAttribute("high", map.High)
                );
        }

        public static XElement ToXElement(this LedMode mode, XNamespace ns)
        {
            // bool.ToString gives True or False, and lowercasing yields the true and false that
            // XML booleans use; the enum name is lowercased the same way.
            var disabled = mode.Disabled.ToString().ToLowerInvariant();
            var idleMode = mode.IdleMode.ToString().ToLowerInvariant();
            return new XElement(ns + "ledMode",
                new XAttribute("disabled", disabled),
                new XAttribute("idleMode", idleMode)
                );
        }
    }
}
