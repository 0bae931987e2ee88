/*
 * Plain data classes describing the flash as GetInfo reports it. FlashInfo holds whole-chip
 * figures, one FlashDetail per image and an optional FlashInfoData block. The commands read them
 * to print info and to check space before adding an image.
 */
namespace FlashLib
{
    /// <summary>
    /// CheckSpace treats Start + Size as the image's end before rounding it to a 65536-byte sector;
    /// ShowInfo prints Factory as True only when it equals 1.
    /// </summary>
    public class FlashDetail
    {
        /// <summary>
        /// The firmware version
        /// </summary>
        public uint Version { get; set; }

        /// <summary>
        /// The actual size of the firmware
        /// </summary>
        /// <remarks>version=0x1003f Copy=65536 @ 0x0 FirmId 0xbf258d checksum 0x72c4b27d (VALID) flashsize 1048464</remarks>
        public uint Size { get; set; }

        /// <summary>
        /// basic check that the app is not in the factory section.
        /// </summary>
        public int Factory { get; set; }

        /// <summary>
        /// The start of the image in the flash
        /// </summary>
        public uint Start { get; set; }
    }

    /// <summary>
    /// May be null on FlashInfo; ShowInfo then skips this block, and CheckSpace reports no space.
    /// </summary>
    public class FlashInfoData
    {
        /// <summary>
        ///  The total number of secure data pages
        /// </summary>
        public int NumDataPages { get; set; }
        /// <summary>
        /// The total number of secure data sectors
        /// </summary>
        public int NumDataSectors { get; set; }
        /// <summary>
        /// Page Sise
        /// </summary>
        public int PageSize { get; set; }
        /// <summary>
        /// Secure Data partition size 
        /// </summary>
        public int DataPartitionSize { get; set; }
        /// <summary>
        /// Secure Sector size
        /// </summary>
        public int DataSectorSize { get; set; }
        /// <summary>
        /// Boot partition size
        /// </summary>
        public int BootPartitionSize { get; set; }
        /// <summary>
        /// maximum storage for a boot partition image
        /// </summary>
        public int MaxImageAddress { get; set; }
    }

    /// <summary>
    /// ImageCount and Details must agree: CheckSpace indexes Details up to ImageCount - 1, ShowInfo
    /// lists every Details entry, and the add command refuses at seven images. An empty
    /// FirmwareVersion makes ShowInfo print a plain heading instead of the version.
    /// </summary>
    public class FlashInfo
    {
        /// <summary>
        /// The total size of the flash
        /// </summary>
        public uint FlashSize { get; set; }
        /// <summary>
        /// The Flash Chip Id
        /// </summary>
        public int FlashId { get; set; }
        /// <summary>
        /// The total number of images
        /// </summary>
        public int ImageCount { get; set; }

        /// <summary>
        /// The details of the individual images
        /// </summary>
        public FlashDetail[] Details { get; set; }

        /// <summary>
        /// The Firmware Version
        /// </summary>
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// The Flash Info data section
        /// </summary>
        public FlashInfoData FlashInfoData { get; set; }
    }
}
