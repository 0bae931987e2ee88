/*
 * Every unit command run as a user runs it, through Program.Main, against the unit's stand-in on
 * 127.0.0.1.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RFlash.Tests
{
    public class UnitCommandTests : IDisposable
    {
        /// <summary>
        /// Appended to each command line, so it starts with a space.
        /// </summary>
        private const string T = " -t 127.0.0.1";
        private readonly string dir = Cli.TempDir();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string File(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Fails the test on any exit code other than 0, with the program's output as the message.
        /// </summary>
        private static (int Code, string Output) Run(string args)
        {
            var result = Cli.Run(args);
            Assert.True(result.Code == 0, result.Output);
            return result;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InfoByTargetFromJsonOrTheLegacyRecord(bool legacy)
        {
            // Both values of legacy must print the same lines.
            using (Cli.StartUnit(legacy))
            {
                string output = Run("info" + T).Output;

                // Without -m the module is 255; InfoOfAModuleBoard shows -m choosing 10.
                Assert.Contains("Module:255", output);
                Assert.Contains("Firmware Version: 1.0.7 (unit).", output);
                Assert.Contains("Capacity: 524288 bytes.", output);
                Assert.Contains("Type: 'WINBOND_W25X40' (6).", output);
                Assert.Contains("Data Partition: 8192 bytes.", output);
                Assert.Contains("Bootable Images: 1.", output);
                Assert.Contains("IsFactory: True", output);
            }
        }

        [Fact]
        public void InfoOfTheFirstUnitFound()
        {
            // -first finds the unit by discovery, which this variable sends to loopback.
            Environment.SetEnvironmentVariable("RFLASH_BROADCAST_ADDRESS", "127.0.0.1");
            using (Cli.StartUnit())
            {
                string output = Run("info -first").Output;

                Assert.Contains("Connected: ", output);
                Assert.Contains("Bootable Images: 1.", output);
            }
        }

        [Fact]
        public void InfoOfAModuleBoard()
        {
            using (Cli.StartUnit())
            {
                string output = Run("info -m" + T).Output;

                Assert.Contains("Module:10", output);
                Assert.Contains("Firmware Version: 1.0.7 (module 10).", output);
            }
        }

        [Fact]
        public void ReadAnImageToAFileOrAMissingOne()
        {
            using (Cli.StartUnit())
            {
                // Image 0 on a new unit is 3000 bytes, and the file gets exactly that many.
                Assert.Contains("Read complete, 3000 bytes.", Run("read 0 " + File("0.bin") + T).Output);
                Assert.Equal(3000, new FileInfo(File("0.bin")).Length);

                // A missing image is reported, yet the exit code is still 0, as Run checks.
                Assert.Contains("Can't read firmware 5, (2).", Run("read 5 " + File("5.bin") + T).Output);
            }
        }

        [Fact]
        public void WriteOverAnImageAndReadItBack()
        {
            // The image is 2500 bytes, fewer than the 3000 stored before, so the read-back equals
            // the file only if the write replaced the size as well.
            byte[] image = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
            System.IO.File.WriteAllBytes(File("new.bin"), image);
            using (Cli.StartUnit())
            {
                Assert.Contains("Writing successful.", Run("write 0 " + File("new.bin") + T).Output);
                Run("read 0 " + File("back.bin") + T);

                Assert.Equal(image, System.IO.File.ReadAllBytes(File("back.bin")));
            }
        }

        [Fact]
        public void AddImagesUntilSevenAreStored()
        {
            // The first four bytes read as a little-endian int give 4 + 3*256 + 2*65536 +
            // 1*16777216 = 16909060, the version checked below.
            System.IO.File.WriteAllBytes(File("new.bin"), new byte[] { 4, 3, 2, 1, 9 });
            System.IO.File.WriteAllBytes(File("big.bin"), new byte[460000]);
            using (Cli.StartUnit())
            {
                // The 460000-byte image is refused for its size before anything is added.
                Assert.Contains("No space for an image of 460000 bytes.", Run("add " + File("big.bin") + T).Output);
                Run("add " + File("new.bin") + T);
                string info = Run("info" + T).Output;
                Assert.Contains("Bootable Images: 2.", info);
                Assert.Contains("Version: 16909060", info);
                Assert.Contains("Start: 0x00010000", info);

                // i runs from 2 to 6, five more adds, for seven images in all. The eighth add is
                // refused with a message different from the size refusal.
                for (int i = 2; i < 7; i++)
                    Run("add " + File("new.bin") + T);
                Assert.Contains("No space to add an image.", Run("add " + File("new.bin") + T).Output);
                Assert.Contains("Bootable Images: 7.", Run("info" + T).Output);
            }
        }

        [Fact]
        public void EraseAnImageOrAMissingOne()
        {
            using (Cli.StartUnit())
            {
                // The second erase of the same number finds nothing and reports it, still with
                // exit code 0.
                Assert.Contains("Image 0 erased.", Run("erase 0" + T).Output);
                Assert.Contains("Image 0 not erased.", Run("erase 0" + T).Output);
                Assert.Contains("Bootable Images: 0.", Run("info" + T).Output);
            }
        }

        [Fact]
        public void PutAndGetJsonConfig()
        {
            // Umlaut, BMP and non-BMP characters check that the text survives as UTF-8 in both
            // directions.
            System.IO.File.WriteAllText(File("in.json"), "{\"name\": \"Küche ☕ 😀\", \"ports\": [1, 2]}");
            using (Cli.StartUnit())
            {
                Assert.Contains("Writing successful.", Run("putconfig " + File("in.json") + T).Output);
                Run("getconfig " + File("out.json") + T);

                // getconfig rewrites the JSON with two-space indentation and one value per line.
                // \r is removed so the check holds with either line ending.
                Assert.Equal("{\n  \"name\": \"Küche ☕ 😀\",\n  \"ports\": [\n    1,\n    2\n  ]\n}",
                    System.IO.File.ReadAllText(File("out.json")).Replace("\r", ""));
            }
        }

        [Fact]
        public void PutAndGetRawConfigOfAFileWithExtraData()
        {
            // The 9000 bytes are patterned by i % 251, so a shifted or reordered copy would not
            // match.
            byte[] raw = Enumerable.Range(0, 9000).Select(i => (byte)(i % 251)).ToArray();
            System.IO.File.WriteAllBytes(File("in.bin"), raw);
            using (Cli.StartUnit())
            {
                string output = Run("putconfig -r " + File("in.bin") + T).Output;
                Assert.Contains("Warning - Extra data at end of source ignored.", output);
                Assert.Contains("Writing successful.", output);
                Run("getconfig -r " + File("out.bin") + T);

                // Only the first 8192 bytes are stored.
                Assert.Equal(raw.Take(8192), System.IO.File.ReadAllBytes(File("out.bin")));
            }
        }

        [Fact]
        public void PutAndGetXmlConfigAndGetFromTheErasedPartition()
        {
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<config xmlns=\"http://obvaro.co.uk/irnb/config/2012\">\n" +
                "  <map>\n    <add version=\"2\" name=\"entry-0\" />\n  </map>\n" +
                "  <entries>\n    <entry configType=\"eiger\" name=\"entry-0\" version=\"5\">\n" +
                "      <modFrequencyOffset>-20</modFrequencyOffset>\n" +
                "      <dacMapping low=\"1\" medium=\"2\" high=\"3\" />\n" +
                "      <ledMode disabled=\"true\" idleMode=\"cylon\" />\n    </entry>\n  </entries>\n</config>";
            System.IO.File.WriteAllText(File("in.xml"), xml);
            using (Cli.StartUnit())
            {
                // Before any put, the new unit's partition holds no config, and getconfig reports
                // that with exit code 0.
                Assert.Contains("Valid config data not found.", Run("getconfig -x " + File("none.xml") + T).Output);

                Run("putconfig -x " + File("in.xml") + T);
                Assert.Contains("Data writen to file", Run("getconfig -x " + File("out.xml") + T).Output);

                // The XML written back must equal the input text exactly, apart from \r, so the
                // writer fixes the declaration, the indentation and the attribute order.
                Assert.Equal(xml, System.IO.File.ReadAllText(File("out.xml")).Replace("\r", ""));
            }
        }

        [Fact]
        public void PutXmlConfigThatTheSchemaRefuses()
        {
            // A document with only an empty map, which the schema refuses.
            System.IO.File.WriteAllText(File("bad.xml"), "<config xmlns=\"http://obvaro.co.uk/irnb/config/2012\"><map /></config>");
            using (Cli.StartUnit())
            {
                // Cli.Run is called directly, since this run must end with 1.
                var (code, output) = Cli.Run("putconfig -x " + File("bad.xml") + T);

                Assert.Equal(1, code);
                Assert.Contains("Line 1: ", output);
                Assert.Contains("Invalid configuration.", output);
            }
        }

        [Fact]
        public void ResetAndResetToTheFactoryImage()
        {
            // The unit's log records which restart it performed, so the test also checks the
            // unit's side of the reset.
            var log = new StringWriter();
            using (Cli.StartUnit(log: log))
            {
                // reset takes the address as its argument, not through -t.
                Assert.Contains("Reseting IrNB: 127.0.0.1.", Run("reset 127.0.0.1").Output);
                Assert.Contains("restart: booting normally.", log.ToString());

                // -factory asks for a boot of the factory image, as the unit's log shows.
                Assert.Contains("Reseting IrNB to factory image: 127.0.0.1.", Run("reset 127.0.0.1 -factory").Output);
                Assert.Contains("restart: booting the factory image.", log.ToString());
            }
        }
    }
}
