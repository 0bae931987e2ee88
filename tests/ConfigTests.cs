/*
 * The rules the config commands rest on: XML and the 8192-byte binary layout converted both ways,
 * and what the XML reader and the binary loader refuse.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ConfigLib;
using Xunit;

namespace RFlash.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// The only namespace these tests give the reader as valid; urn:other is refused.
        /// </summary>
        private const string Ns = "http://obvaro.co.uk/irnb/config/2012";

        /// <summary>
        /// Builds a zero-filled 8192-byte image with the signature at offset 0, the number of pairs
        /// at 4 and the pairs as ints from 8. Binary(s, 1, 3, 2, 0, 3, 3) gives count 3 and the
        /// pairs (1,3), (2,0) and (3,3). ToArray returns all 8192 bytes because the stream wraps
        /// the fixed buffer.
        /// </summary>
        private static byte[] Binary(uint signature, params int[] versionAndEntry)
        {
            var ms = new MemoryStream(new byte[8192]);
            var writer = new BinaryWriter(ms);
            writer.Write(signature);
            writer.Write(versionAndEntry.Length / 2);
            versionAndEntry.ToList().ForEach(writer.Write);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes one 16-byte slot at 512 + slot * 512, so slot 3 is at 2048. The slot holds
        /// offset, DAC word, LED word and version, and the stream is exactly 16 bytes long, so a
        /// fifth value would throw.
        /// </summary>
        private static void Slot(byte[] image, int slot, int offset, uint dac, uint led, int version)
        {
            var writer = new BinaryWriter(new MemoryStream(image, 512 + slot * 512, 16));
            writer.Write(offset);
            writer.Write(dac);
            writer.Write(led);
            writer.Write(version);
        }

        [Fact]
        public void BinaryToXmlAndBackRenumbersSparseEntries()
        {
            // The map uses slots 3, 0 and 3, leaving slots 1 and 2 empty.
            byte[] image = Binary(2779054337u, 1, 3, 2, 0, 3, 3);
            Slot(image, 0, -5, 0x30201000, 0, 7);
            Slot(image, 3, 12, 0x03020100, 0x80000001, 9);

            IrNBConfig loaded = new BinaryConfigFiler().LoadFrom(new MemoryStream(image));
            var xml = new MemoryStream();
            new XmlConfigFiler().Write(loaded, xml);
            xml.Position = 0;
            IrNBConfig reloaded = new XmlConfigFiler().LoadFrom(xml);
            var written = new MemoryStream();
            new BinaryConfigFiler().Write(reloaded, written);

            // After the round trip slot 0 stays 0 and slot 3 becomes 1. Both pairs that named 3
            // now name 1, and slot 3's old area is zero.
            byte[] expected = Binary(2779054337u, 1, 1, 2, 0, 3, 1);
            Slot(expected, 0, -5, 0x30201000, 0, 7);
            Slot(expected, 1, 12, 0x03020100, 0x80000001, 9);
            Assert.Equal(expected, written.ToArray());
            Assert.Contains("idleMode=\"cylon\"", Encoding.UTF8.GetString(xml.ToArray()));
        }

        private static IrNBConfig LoadXml(string ns, string entries, string map)
        {
            string xml = "<config xmlns=\"" + ns + "\"><map>" + map + "</map><entries>" + entries + "</entries></config>";
            return new XmlConfigFiler().LoadFrom(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        private static string Entry(string name, string type = "eiger", string dac = "low=\"1\" medium=\"2\" high=\"3\"")
        {
            return "<entry configType=\"" + type + "\" name=\"" + name + "\" version=\"1\"><dacMapping " + dac +
                " /><ledMode disabled=\"false\" idleMode=\"none\" /></entry>";
        }

        [Fact]
        public void SchemaRefusesABrokenFile()
        {
            // The schema problems are printed to the console before the exception, so Console.Out
            // is captured and restored even if an assertion fails.
            var captured = new StringWriter();
            TextWriter output = Console.Out;
            Console.SetOut(captured);
            try
            {
                // A low value of 300 breaks the schema, and the printed line names the attribute.
                var ex = Assert.Throws<InvalidOperationException>(() => LoadXml(Ns, Entry("a", dac: "low=\"300\" medium=\"2\" high=\"3\""), ""));
                Assert.Equal("Invalid configuration.", ex.Message);
            }
            finally
            {
                Console.SetOut(output);
            }
            Assert.StartsWith("Line 1: ", captured.ToString());
            Assert.Contains("'low'", captured.ToString());
        }

        [Theory]
        [InlineData(Ns, "a", "", "<add version=\"1\" name=\"b\" />", "Unknown entry name b at line 1.")]
        [InlineData(Ns, "a", "a", "", "Entry name a already defined.")]
        [InlineData("urn:other", "a", "", "", "Unknown namespace urn:other.")]
        [InlineData(Ns, "a", "", "", "Unsupported configType spark in entry a.", "spark")]
        public void XmlReaderRefusals(string ns, string first, string second, string map, string message, string type = "eiger")
        {
            // The second entry is added only when a name is given. In the map case the map points
            // at b, which no entry defines.
            string entries = Entry(first, type) + (second == "" ? "" : Entry(second));

            var ex = Assert.Throws<InvalidOperationException>(() => LoadXml(ns, entries, map));
            Assert.Equal(message, ex.Message);
        }

        [Theory]
        [InlineData(8191, 2779054337u, 0, "Insufficient data, expected at least 8192 bytes.")]
        [InlineData(8192, 0xFFFFFFFFu, 0, "Unrecognised config signature: FFFFFFFF.")]
        [InlineData(8192, 2779054337u, 32, "Invalid mapping count 32.")]
        public void BinaryLoaderRefusals(int length, uint signature, int count, string message)
        {
            // The count field at offset 4 is overwritten after the image is built. In the first
            // case the length argument cuts the stream one byte short.
            byte[] image = Binary(signature);
            BitConverter.GetBytes(count).CopyTo(image, 4);

            var ex = Assert.Throws<InvalidOperationException>(() => new BinaryConfigFiler().LoadFrom(new MemoryStream(image, 0, length)));
            Assert.Equal(message, ex.Message);
        }
    }
}
