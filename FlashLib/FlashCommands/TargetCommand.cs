/*
 * Defines the command-line verbs that act on a unit. Each command reads its arguments and options,
 * asks the imported IFirmwareServiceFactory for a FirmwareService bound to the unit chosen by
 * GetTarget, and then drives that service; reset instead talks to XPortService directly.
 * TargetCommand holds the shared target, module, timeout and first-found options, plus the command
 * codes FirmwareService sends. Add checks the image count and free space from the flash info
 * before uploading. Putconfig and getconfig convert configuration between JSON, XML or raw files
 * and the binary or formatted data the unit exchanges.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel.Composition;
using System.Net;
using System.ComponentModel;
using Commands;

namespace FlashLib.FlashCommands
{
    /// <summary>
    /// Base for commands that address one unit: the Commands library fills the option properties,
    /// and MEF fills FirmwareServiceFactory through [Import]. Composition must happen before
    /// ExecuteCommand, which calls the factory without a null check.
    /// </summary>
    public abstract class TargetCommand : Command
    {
        private string target;
        private byte module;
        private int timeoutMs;
        private bool first;
        private IFirmwareServiceFactory firmwareServiceFactory;

        /// <summary>
        /// GetTarget parses this text with IPAddress.Parse, so a malformed value throws
        /// FormatException there.
        /// </summary>
        [Commands.Option("a.b.c.d, the IPv4 address of irNetBox.", AltName = "t")]
        public string Target 
        {
            get { return target; }
            set { target = value; }
        }

        [Commands.Option("Issue to an attached module board", AltName = "m")]
        [DefaultValue(10)]
        public byte Module
        {
            get { return module; }
            set { module = value; }
        }

        /// <summary>
        /// Zero, the unset value, is passed on to the factory, which replaces any value of zero or
        /// below with 1000.
        /// </summary>
        [Commands.Option("connection timeout milliseconds (default 1000)", AltName = "c")]
        public int TimeoutMs
        {
            get { return timeoutMs; }
            set { timeoutMs = value; }
        }

        [Commands.Option("command uses the first irNetBox found on the network.", AltName = "f")]
        public bool First
        {
            get { return first; }
            set { first = value; }
        }


        /// <summary>
        /// Module starts at 255, the value FirmwareService.Erase treats as the unit itself rather
        /// than a module board; -m overrides it.
        /// </summary>
        public TargetCommand()
        {
            Module = 255;
        }



        [Import]
        public IFirmwareServiceFactory FirmwareServiceFactory
        {
            get { return firmwareServiceFactory; }
            set { firmwareServiceFactory = value; }
        }

        /// <summary>
        /// Exactly one of -target and -first must be given. An address returns the parsed
        /// IPAddress, -first alone returns null, which the factory reads as connect-to-first, and
        /// both or neither throw CmdLineException.
        /// </summary>
        protected IPAddress GetTarget()
        {
            if (!string.IsNullOrEmpty(Target))
            {
                if (First) // -first
                    throw new CmdLineException("Specify one of either -target or -first.");
                return IPAddress.Parse(Target); // explicit target
            }
            if (First)
                return null;  // flag for first
            throw new CmdLineException("Either the IP address of irNetBox or the option \"-first\" must be specified.");
        }

        /// <summary>
        /// Codes sent as the command byte. Values count up from INFO_OLD = 1, so ERASE is 4 and
        /// ECHO is 9, and inserting or reordering members shifts every later code.
        /// VerifyConnection's success status 9 is the same number as ECHO.
        /// </summary>
        public enum TargetCommandEnum : byte
        {
            INFO_OLD = 1,
            READ,
            WRITE,
            ERASE,
            READ_DATA,
            WRITE_DATA,
            INFO,
            READ_DATA_FORMATTED,
            ECHO,
            WRITE_DATA_FORMATTED,
            READ_CURRENT_CONFIG
        };
    }

    [Commands.Command("add", "Upload a new firmware image.", MinArgs = 1, MaxArgs = 1, AltName = "a", UsageSummary = "<filename>", UsageDescription = "Specify the name of the file with the firmware to upload.")]
    public class AddCommand : TargetCommand
    {
        #region ICommand Members  
        /// <summary>
        /// Alignment unit for CheckSpace: 1024*1024/16 = 65536 bytes.
        /// </summary>
        int _sectorSize = 1024*1024/16;
        public override void ExecuteCommand()
        {
            string filename = Arguments[0];
            // The service, and so the connection and echo check, is created before the file is
            // checked, so a missing file is reported only after connecting.
            FirmwareService service = FirmwareServiceFactory.CreateFirmwareService(GetTarget(), TimeoutMs);
            
            if (!File.Exists(filename))
                Console.WriteLine("No such file {0} found.", filename);
            else
            {
                FlashInfo info = service.GetInfo(Module);
                if (info == null)
                {
                    Console.WriteLine("No info, cannot add image.");
                }
                else if (info.ImageCount >= 7)
                {
                    Console.WriteLine("No space to add an image. Replace (overwrite) a firmware image instead.");
                }
                else
                {
                    using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                    {
                        bool ok = CheckSpace((int)fs.Length, info);
                        if (!ok)
                            Console.WriteLine("No space for an image of {0} bytes.", fs.Length);
                        else
                            // Passes -1 rather than a slot number, unlike the write command.
                            service.WriteImage(-1, fs, Module);
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether requiredSpace bytes fit after the last image or in a gap between images,
        /// with every image end rounded up to a 65536-byte boundary. It needs FlashInfoData, and a
        /// non-empty Details holding at least ImageCount entries unless there are no images, when
        /// the space is measured from the start of flash.
        /// </summary>
        private bool CheckSpace(int requiredSpace, FlashInfo info)
        {
            if (info.FlashInfoData == null)
                return false;

            if (info.ImageCount == 0)
                return 458752 > requiredSpace;

            if (info.Details == null || info.Details.Length < 1)
            {
                return false;
            }
            FlashDetail last = info.Details[info.ImageCount - 1];
            int lasttail = (int)(last.Start + last.Size);
            // Rounds up to the next sector. A last image at 0x10000 of 100000 bytes ends at
            // 165536, which rounds to 196608. Against 458752 that leaves 262144 bytes, and the
            // test needs strictly more than requiredSpace.
            lasttail = (lasttail + _sectorSize - 1) / _sectorSize * _sectorSize;
            if (458752 - lasttail > requiredSpace) return true;

            // With no room at the end, gaps are measured between neighbouring entries in array
            // order, each from the previous image's rounded end to the next image's start.
            FlashDetail prev = info.Details[0];
            int bestfit = 0;
            // Find a space after a flashsector boundary
            // *Technically, this isn't needed. A bootloader can boot any arbitrary address, but
            // we do require some discipline on the bounds of flash image partitions.
            for (int i = 1; i < info.ImageCount; ++i)
            {
                FlashDetail cur = info.Details[i];
                int prevOfs = (int)(prev.Start + prev.Size);
                prevOfs = (prevOfs + _sectorSize - 1) / _sectorSize * _sectorSize;

                int hole = (int)(cur.Start - prevOfs);
                // bestfit never exceeds requiredSpace without returning, so any gap larger than
                // requiredSpace also passes this test, and the first such gap returns true.
                if (hole > bestfit)
                {
                    bestfit = hole;
                    if (hole > requiredSpace)
                    {
                        return true;
                    }
                }
                prev = cur;
            }
            return false;
        }

        #endregion
    }

    /// <summary>
    /// Uploads a configuration file. Raw sends the file bytes as they are, Xml converts XML to the
    /// binary layout first, and JSON is used whenever neither Raw nor Xml is set. Raw wins over
    /// Xml.
    /// </summary>
    [Commands.Command("putconfig", "Overwrite configuration data from given file.", MinArgs = 1, MaxArgs = 1, AltName = "p", UsageSummary = "<filename>", UsageDescription = "Specify filename to write to data partition.")]
    public class WriteDataCommand : TargetCommand
    {
        private bool json;
        private bool raw;
        private bool xml;

        [Commands.Option("command reads from file in JSON format (default).", AltName = "j")]
        public bool Json
        {
            get { return json; }
            set { json = value; }
        }

        [Commands.Option("command reads from file in raw (binary) format.", AltName = "r")]
        public bool Raw
        {
            get { return raw; }
            set { raw = value; }
        }

        [Commands.Option("command reads from file in xml format.", AltName = "x")]
        public bool Xml
        {
            get { return xml; }
            set { xml = value; }
        }

        public override void ExecuteCommand()
        {
            string filename = Arguments[0];
            FirmwareService service = FirmwareServiceFactory.CreateFirmwareService(GetTarget(), TimeoutMs);

            if (!File.Exists(filename))
            {
                Console.WriteLine("No such file {0} found.", filename);
            }
            else if (Raw)
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                    service.WriteData(fs, false);
            }
            else
            {
                if (Xml)
                {
                    // The XML is loaded into an IrNBConfig, serialised to the binary layout in
                    // memory, rewound so WriteData reads from its start, and sent with formatted
                    // false.
                    ConfigLib.XmlConfigFiler reader = new ConfigLib.XmlConfigFiler();
                    ConfigLib.IrNBConfig config = reader.LoadFrom(filename);
                    ConfigLib.BinaryConfigFiler writer = new ConfigLib.BinaryConfigFiler();
                    using (MemoryStream ms = new MemoryStream())
                    {
                        writer.Write(config, ms);
                        ms.Position = 0;
                        service.WriteData(ms, false);
                    }
                }
                else
                {
                    // The JSON text goes out UTF-8-encoded with formatted true.
                    ConfigLib.JsonConfigFiler jsonReader = new ConfigLib.JsonConfigFiler();
                    string jsonstr = jsonReader.LoadFrom(filename);
                    using (MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(jsonstr)))
                    {
                        ms.Position = 0;
                        service.WriteData(ms, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Downloads configuration and saves it to the file. Raw stores the unformatted bytes directly,
    /// and Xml reads unformatted bytes and converts them to XML. Otherwise the formatted data is
    /// decoded as UTF-8 text and written through JsonConfigFiler. FileMode.Create replaces any
    /// existing file.
    /// </summary>
    [Commands.Command("getconfig", "Get configuration data and write to file.", MinArgs = 1, MaxArgs = 1, AltName = "g", UsageSummary = "<filename>", UsageDescription = "Read data partition sector")]
    public class ReadDataCommand : TargetCommand
    {
        private bool json;
        private bool raw;
        private bool xml;

        [Commands.Option("command writes file in JSON format (default).", AltName = "j")]
        public bool Json
        {
            get { return json; }
            set { json = value; }
        }

        [Commands.Option("command writes file in raw (binary) format.", AltName = "r")]
        public bool Raw
        {
            get { return raw; }
            set { raw = value; }
        }

        [Commands.Option("command writes file in xml format.", AltName = "x")]
        public bool Xml
        {
            get { return xml; }
            set { xml = value; }
        }

        public override void ExecuteCommand()
        {
            string filename = Arguments[0];
            FirmwareService service = FirmwareServiceFactory.CreateFirmwareService(GetTarget(), TimeoutMs);
            try
            {
                if (Raw)
                {
                    using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                        service.ReadData(fs, false);
                }
                else
                {
                    if (Xml)
                    {
                        ConfigLib.BinaryConfigFiler reader = new ConfigLib.BinaryConfigFiler();
                        ConfigLib.XmlConfigFiler writer = new ConfigLib.XmlConfigFiler();
                        using (MemoryStream ms = new MemoryStream())
                        {
                            service.ReadData(ms, false);
                            // Rewinds so the binary loader parses from the first byte read rather
                            // than from the end.
                            ms.Position = 0;
                            var config = reader.LoadFrom(ms);
                            using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                                writer.Write(config, fs);
                        }
                    }
                    else
                    {
                        ConfigLib.JsonConfigFiler jsonWriter = new ConfigLib.JsonConfigFiler();
                        using (MemoryStream ms = new MemoryStream())
                        {
                            service.ReadData(ms);
                            using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                            {
                                string json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                                jsonWriter.Write(json, fs);
                            }
                        }
                    }
                }
                Console.WriteLine("Data writen to file '{0}'.", filename);
            }
            catch (InvalidOperationException ex)
            {
                // Only an InvalidOperationException whose message starts with "Unrecognised config
                // signature", compared ignoring case, is taken as no config present, and the
                // success message is then skipped. Any other exception is rethrown.
                if (!ex.Message.StartsWith("Unrecognised config signature", System.StringComparison.OrdinalIgnoreCase))
                    throw;
                // report an absence of config data, ..
                Console.WriteWarning("Valid config data not found.");
            }
        }

    }

    /// <summary>
    /// Stands apart from TargetCommand: the address is a required argument, -first and -m are not
    /// offered, and XPortService is used instead of the firmware factory. TimeoutMs is passed
    /// unchanged, zero included, with no 1000 ms fallback here.
    /// </summary>
    [Commands.Command("reset", "Reset irNB.", MinArgs = 1, MaxArgs = 1, AltName="s", UsageSummary = "a.b.c.d - IPAddress", UsageDescription= "Reset irNB.")]
    public class ResetCommand : Command, ICommand
    {
        private bool factory;
        private int timeoutMs;

        [Commands.Option("Boot factory image if true.")]
        public bool Factory
        {
            get { return factory; }
            set { factory = value; }
        }

        [Commands.Option("connection timeout milliseconds (default 1000)", AltName = "c")]
        public int TimeoutMs
        {
            get { return timeoutMs; }
            set { timeoutMs = value; }
        }
        public override void ExecuteCommand()
        {
            IPAddress addr = IPAddress.Parse(Arguments[0]);
            XPortService service = new XPortService(addr, TimeoutMs);
            service.ResetIrNb(Factory);
        }
    }

    [Commands.Command("write", "Overwrite specifed firmware image from given file.", MinArgs = 2, MaxArgs = 2, AltName = "w", UsageSummary = "<image number> <filename>", UsageDescription = "Specify the firmware image number to overwrite with contents from a file.")]
    public class WriteCommand : TargetCommand
    {
        #region ICommand Members
        public override void ExecuteCommand()
        {
            // Convert.ToInt32 throws FormatException for non-numeric text, before any connection
            // is made.
            int imageNumber = Convert.ToInt32(Arguments[0]);
            string filename = Arguments[1];
            FirmwareService service = FirmwareServiceFactory.CreateFirmwareService(GetTarget(), TimeoutMs);
            
            if (!File.Exists(filename))
                Console.WriteLine("No such file {0} found.", filename);
            else
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                    service.WriteImage(imageNumber, fs, Module);
            }
        }
        #endregion
    }

    [Commands.Command("erase", "Erase a firmware image.", MinArgs = 1, MaxArgs = 1, AltName = "e", UsageSummary = "<image number>", UsageDescription = "Erase specified firmware image number.")]
    public class EraseCommand : TargetCommand, ICommand
    {
        public override void ExecuteCommand()
        {
            int imageNumber = Convert.ToInt32(Arguments[0]);
            FirmwareService service = FirmwareServiceFactory.CreateFirmwareService(GetTarget(), TimeoutMs);

            // True only when the unit answers status 1; any other status prints "not erased"
            // without raising an error.
            bool erased = service.Erase(imageNumber, Module);
            Console.WriteLine("Image {0} {1}.", imageNumber, erased ? "erased" : "not erased");
        }
    }

    [Commands.Command("info", "Get general flash information.", MaxArgs = 0, AltName="i")]
    public class InfoCommand : TargetCommand
    {
        #region ICommand Members

        public override void ExecuteCommand()
        {
            // Prints the module in use, which is 255 unless -m is given.
            Console.WriteLine("Module:"+Module.ToString());
            FirmwareService service = FirmwareServiceFactory.CreateFirmwareService(GetTarget(), TimeoutMs);
            
            ShowInfo(service.GetInfo(Module));
        }

        #endregion

        /// <summary>
        /// Prints "not available" for a null info. Otherwise it prints the version or a plain
        /// heading, then capacity, chip type, the optional FlashInfoData block and one entry per
        /// element of Details. The image list follows Details, not ImageCount, and Details must not
        /// be null because Select throws on null.
        /// </summary>
        private void ShowInfo(FlashInfo flashInfo)
        {
            if (flashInfo == null)
            {
                Console.WriteLine("Flash info not available.");
                return;
            }
            if (!String.IsNullOrEmpty(flashInfo.FirmwareVersion))
                Console.WriteLine("Firmware Version: {0}.", flashInfo.FirmwareVersion);
            else
                Console.WriteLine("Flash Info:");

            Console.WriteLine("  Capacity: {0} bytes.", flashInfo.FlashSize);
            // Enum.GetName returns null for an id that FlashId doesn't define, so the name falls
            // back to Unknown's while the raw number still prints beside it.
            string flashName = Enum.GetName(typeof(FlashId), flashInfo.FlashId) ?? Enum.GetName(typeof(FlashId), FlashId.UNKNOWN);
            Console.WriteLine("  Type: '{0}' ({1}).", flashName, flashInfo.FlashId);

            
            if (flashInfo.FlashInfoData != null)
            {
                Console.WriteLine("  PageSize: {0}.", flashInfo.FlashInfoData.PageSize);
                // {0:X8} reuses the same value as eight hex digits, so 65536 prints as 0x00010000.
                Console.WriteLine("  Boot Partition: {0} (0x{0:X8}) bytes.", flashInfo.FlashInfoData.BootPartitionSize);
                Console.WriteLine("  Data Partition: {0} bytes.", flashInfo.FlashInfoData.DataPartitionSize);
                Console.WriteLine("    SectorSize: {0}.", flashInfo.FlashInfoData.DataSectorSize);
                Console.WriteLine("    NumDataPages: {0}.", flashInfo.FlashInfoData.NumDataPages);
                Console.WriteLine("    NumDataSectors: {0}.", flashInfo.FlashInfoData.NumDataSectors);
                Console.WriteLine("  MaxImageAddress: 0x{0:X8}.", flashInfo.FlashInfoData.MaxImageAddress);
            }
            Console.WriteLine();
            Console.WriteLine("  Bootable Images: {0}.", flashInfo.ImageCount);

            flashInfo.Details.Select((o, i) => new { i, o }).ToList().ForEach(a =>
            {
                Console.WriteLine("    {0}:", a.i);
                Console.WriteLine("     Size: {0}", a.o.Size);
                Console.WriteLine("     Version: {0}", a.o.Version);
                // Only a Factory value of exactly 1 shows as True.
                Console.WriteLine("     IsFactory: {0}", a.o.Factory == 1 ? "True" : "False");
                Console.WriteLine("     Start: 0x{0:X8}", a.o.Start);
            });
        }
    }

    [Commands.Command("read", "Read firmware image.", MinArgs = 2, MaxArgs = 2, AltName = "r", UsageSummary = "<image number> <filename>", UsageDescription = "Specify the firmware image number and file to write.")]
    public class ReadCommand : TargetCommand
    {
        #region ICommand Members
        public override void ExecuteCommand()
        {
            int imageNumber = Convert.ToInt32(Arguments[0]);
            string filename = Arguments[1];
            FirmwareService service = FirmwareServiceFactory.CreateFirmwareService(GetTarget(), TimeoutMs);

            // FileMode.Create creates or truncates the file before reading, so a failing read
            // leaves an empty or partial file behind.
            using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                service.ReadImage(imageNumber, fs, Module);
        }
        #endregion
    }
}
