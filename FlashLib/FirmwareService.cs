/*
 * Wraps one connected RRClient and exposes the flash operations the commands need. Info, image
 * read and write, and configuration data read and write go to InfoReader, ImageReader and
 * ImageWriter with the same client. Erase and the echo check send command codes straight through
 * the client. The constructor runs the echo check, so every instance has tried a handshake before
 * any other call.
 */
using System;
using System.IO;
using FlashLib.FlashCommands;

namespace FlashLib
{
    public class FirmwareService
    {
        private readonly RRClient client;

        public FirmwareService(RRClient client)
        {
            this.client = client;
            VerifyConnection();
        }

        public FlashInfo GetInfo(byte module = 255)
        {
            return InfoReader.GetInfo(client, module);
        }

        public void ReadImage(int imageNumber, Stream stream, byte module = 255)
        {
            ImageReader.ReadImage(imageNumber, client, stream, module);
        }

        public void WriteImage(int imageNumber, Stream stream, byte module = 255)
        {
            ImageWriter.WriteImage(imageNumber, client, stream, module);
        }

        /// <summary>
        /// Module 255 addresses the unit itself, so the command goes out without the module flag;
        /// any other value sends it flagged for that module. Only a reply status of 1 counts as
        /// erased.
        /// </summary>
        public bool Erase(int imageNumber, byte module = 255)
        {
            Console.WriteLine("Module"+module);
            NResponse resp = module == 255 ? client.Write((byte)TargetCommand.TargetCommandEnum.ERASE, BitConverter.GetBytes(imageNumber), false) : client.Write((byte)TargetCommand.TargetCommandEnum.ERASE, BitConverter.GetBytes(imageNumber), true, module);
            Console.WriteLine("Erase status: {0}.", resp.Status);
            return resp.Status == 1;
        }

        public void ReadData(Stream stream, bool formatted = true)
        {
            ImageReader.ReadData(client, stream, formatted);
        }

        public void WriteData(Stream stream, bool formatted = true)
        {
            ImageWriter.WriteData(client, stream, formatted);
        }

        /// <summary>
        /// Sends a random number with ECHO up to five times. It returns on the first reply of
        /// status 9 that carries that number plus one (41 comes back as 42), or on status 99, which
        /// is accepted without checking data. The bound 2147483646 keeps echoValue + 1 from
        /// overflowing. After five unmatched replies it returns without error, and notes print only
        /// when a retry was needed.
        /// </summary>
        private void VerifyConnection()
        {
            int echoValue = new Random().Next(2147483646);
            byte[] echoBytes = BitConverter.GetBytes(echoValue);
            int tryCount = 0;
            while (tryCount++ < 5)
            {
                NResponse resp = client.Write((byte)TargetCommand.TargetCommandEnum.ECHO, echoBytes);
                if (resp.Status == 9)
                {
                    int echoed = BitConverter.ToInt32(resp.Data, 0);
                    if (echoed == (echoValue + 1))
                    {
                        if (tryCount > 1)
                            Console.WriteLine("Firmware echo verified.");
                        return;
                    }
                    continue;
                }
                if (resp.Status == 99)
                {
                    if (tryCount > 1)
                        Console.WriteLine("Firmware echo assumed.");
                    return;
                }
            }
        }

    }
}
