/*
 * The binary flash-info record that older firmware answers with, as InfoReader.GetFlashInfo
 * parses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FlashLib;
using Xunit;

namespace RFlash.Tests
{
    public class InfoReaderTests
    {
        /// <summary>
        /// Writes the record in the order the parser reads it: flash size, flash ID and image
        /// count, then four ints per image (version 100+i, size 3000+i, factory 1 only for image 0,
        /// start i*65536). An optional ushort length with UTF-8 text follows, then an optional
        /// block of the ints 1 to 7. A versionLength of 0 or more replaces the true text length.
        /// </summary>
        private static NResponse Record(int imageCount, int images, string version, bool dataBlock, int versionLength = -1)
        {
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            writer.Write(524288u);
            writer.Write(6);
            writer.Write(imageCount);
            for (int i = 0; i < images; i++)
                new[] { 100 + i, 3000 + i, i == 0 ? 1 : 0, i * 65536 }.ToList().ForEach(writer.Write);
            if (version != null)
            {
                writer.Write((ushort)(versionLength < 0 ? version.Length : versionLength));
                writer.Write(Encoding.UTF8.GetBytes(version));
            }
            if (dataBlock)
                Enumerable.Range(1, 7).ToList().ForEach(writer.Write);
            // Status 1 is the value given to every record here.
            return new NResponse { Status = 1, Data = ms.ToArray() };
        }

        [Fact]
        public void RecordWithVersionTextAndDataBlock()
        {
            FlashInfo info = InfoReader.GetFlashInfo(Record(2, 2, "4.1", true));

            Assert.Equal(524288u, info.FlashSize);
            Assert.Equal(6, info.FlashId);
            Assert.Equal(2, info.ImageCount);
            // Image 1 gives version 101, size 3001 and start 65536 from its i = 1 values.
            Assert.Equal(new uint[] { 101, 3001, 65536 }, new[] { info.Details[1].Version, info.Details[1].Size, info.Details[1].Start });
            Assert.Equal(1, info.Details[0].Factory);
            Assert.Equal("4.1", info.FirmwareVersion);
            var d = info.FlashInfoData;
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, new[] { d.NumDataPages, d.NumDataSectors, d.PageSize, d.DataPartitionSize, d.DataSectorSize, d.BootPartitionSize, d.MaxImageAddress });
        }

        [Fact]
        public void RecordWithoutTheOptionalParts()
        {
            // With neither optional part written, the record ends after the one image, and both
            // parts come back null.
            FlashInfo info = InfoReader.GetFlashInfo(Record(1, 1, null, false));

            Assert.Single(info.Details);
            Assert.Null(info.FirmwareVersion);
            Assert.Null(info.FlashInfoData);
        }

        [Theory]
        [InlineData(3, 2, -1, "Invalid image count in flash info: 3")]
        [InlineData(1, 1, 40, "Invalid firmware version length in flash info: 40")]
        public void RecordRefusals(int imageCount, int images, int versionLength, string message)
        {
            // The first case states 3 images but writes only 2. The second states 40 bytes of
            // version text where only 3 follow.
            var ex = Assert.Throws<InvalidOperationException>(() => InfoReader.GetFlashInfo(Record(imageCount, images, "4.1", false, versionLength)));
            Assert.Equal(message, ex.Message);
        }
    }
}
