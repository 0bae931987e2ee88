/*
 * Sends firmware images and configuration data from a caller's stream to a connected device
 * through RRClient.Write. WriteImage and WriteDataRaw first send a header carrying the size. They
 * then push the bytes in 1024-byte chunks under the same opcode and stop at the first reply whose
 * status is not 1. WriteDataFormatted sends its whole payload in one request, and WriteData
 * chooses between the two data forms.
 */
using System;
using System.IO;
using System.Linq;
using FlashLib.FlashCommands;

namespace FlashLib
{
    public static class ImageWriter
    {


        public static void WriteImage(int imageNumber, RRClient client, Stream stream, byte module = 255)
        {
            // The buffer is sized from the stream's full length and filled by one Read call, so
            // the stream must be positioned at its start.
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);

            Console.WriteLine("Firmware size: 0x" + data.Length.ToString("X"));

            byte[] index = BitConverter.GetBytes(imageNumber);
            // The header is eight bytes: the image number followed by the image length, each laid
            // out as BitConverter gives an int.
            index = index.Concat(BitConverter.GetBytes(data.Length)).ToArray();

            NResponse result;
            if (module==255)
                result = client.Write((byte)TargetCommand.TargetCommandEnum.WRITE, index, false);
            else
                result = client.Write((byte)TargetCommand.TargetCommandEnum.WRITE, index, true,module);

            if (result.Status != 1)
            {
                Console.WriteLine("Write failed: {0}", result.Status);
                return;
            }


            int start = 0;
            int left = data.Length;
            while (true)
            {
                // Chunk number start takes bytes from start*1024 onward. For example, a 2500-byte
                // image goes out as chunks of 1024, 1024 and 452 bytes, and left drops to 1476,
                // 452 and then 0, which ends the loop.
                byte[] toSend = data.Skip(start * 1024).Take(1024).ToArray();

                Console.Write(".");
                if (module==255)
                    result = client.Write((byte)TargetCommand.TargetCommandEnum.WRITE, toSend, 0, toSend.Length, false);
                else
                    result = client.Write((byte)TargetCommand.TargetCommandEnum.WRITE, toSend, 0, toSend.Length, true,module);

                if (result.Status != 1)
                {
                    Console.WriteLine("\nWriting failed: {0}", result.Status);
                    return;
                }
                left -= toSend.Length;
                start++;
                // An empty stream still sends one empty chunk, because the check comes after the
                // first write.
                if (left <= 0) break;
            }
            Console.WriteLine();
            Console.WriteLine("Writing successful.");

        }


        public static void WriteData(RRClient client, Stream stream, bool formatted = true)
        {
            if (formatted)
                WriteDataFormatted(client, stream);
            else
                WriteDataRaw(client, stream);
        }

        private static void WriteDataRaw(RRClient client, Stream stream)
        {
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);

            Console.WriteLine("Data size: {0}.", data.Length);

            // A source shorter than 8192 bytes is rejected before anything reaches the device.
            if (data.Length < 8192)
            {
                Console.WriteLine("Insufficient data read from source ({0} bytes).", data.Length);
                return;
            }
            if (data.Length > 8192)
            {
                Console.WriteLine("Warning - Extra data at end of source ignored.");
                Array.Resize(ref data, 8192);
            }

            byte[] index = BitConverter.GetBytes(data.Length);

            NResponse result = client.Write((byte)TargetCommand.TargetCommandEnum.WRITE_DATA,index,false);

            if (result.Status != 1)
            {
                Console.WriteLine("Write failed: {0}", result.Status);
                return;
            }

            int start = 0;
            int left = data.Length;
            while (true)
            {
                byte[] toSend = data.Skip(start * 1024).Take(1024).ToArray();

                Console.Write(".");
                // Every chunk request declares 1024 bytes and left falls by 1024 each pass, so an
                // 8192-byte source goes out as eight full chunks.
                result = client.Write((byte)TargetCommand.TargetCommandEnum.WRITE_DATA, toSend, 0, 1024,false);

                if (result.Status != 1)
                {
                    Console.WriteLine("\nWriting failed: {0}", result.Status);
                    return;
                }
                left -= 1024;
                start++;
                if (left <= 0) break;
            }
            Console.WriteLine();
            Console.WriteLine("Writing successful.");
        }


        private static void WriteDataFormatted(RRClient client, Stream stream)
        {
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            Console.WriteLine("Data size: {0}.", data.Length);

            // Payloads up to 1384 bytes fit in a single request, so this path uses no header and
            // no chunking.
            if (data.Length > 1384)
            {
                Console.WriteLine("Unable to handle config information longer than 1384 bytes as the moment.");
                return;
            }

            int range = Math.Min(data.Length, 1384);

            NResponse result = client.Write((byte)TargetCommand.TargetCommandEnum.WRITE_DATA_FORMATTED, data, 0, range, false);

            // This call counts status 0 as success, whereas the image and raw paths require 1.
            if (result.Status == 0)
            {
                Console.WriteLine("\nWriting successful.");
            }
            else
            {
                Console.WriteLine("Write failed: {0}", result.Status);
            }
        }
    }
}
