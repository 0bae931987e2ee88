/*
 * Copies stored firmware images and configuration data from a connected device into a caller's
 * stream, using RRClient.Write. Each reader sends an opening request and then keeps resending the
 * same opcode with no payload. It appends every reply payload until a status-1 reply arrives
 * empty, which marks the end. A reply with any other status stops the transfer with a console
 * message and leaves whatever was already written in the stream.
 */
using System;
using System.IO;
using System.Text;
using FlashLib.FlashCommands;

namespace FlashLib
{
    /// <summary>
    /// This class reads an image from the device.
    /// </summary>
    public static class ImageReader
    {

        /// <summary>
        /// This function reads an image from the device and writes it to the stream.
        /// </summary>
        /// <param name="imageNumber"></param>
        /// <param name="client"></param>
        /// <param name="stream"></param>
        /// <param name="module"></param>
        public static void ReadImage(int imageNumber, RRClient client, Stream stream, byte module)
        {
            // The image number is sent as the four bytes BitConverter produces for an int.
            byte[] index = BitConverter.GetBytes(imageNumber);
            int totalBytesRead = 0;

            NResponse result;
            // A module value of 255 selects the plain frame; any other value becomes the target
            // byte of a module-addressed frame.
            if (module == 255)
                result = client.Write((byte)TargetCommand.TargetCommandEnum.READ, index, false);
            else
                result = client.Write((byte)TargetCommand.TargetCommandEnum.READ, index, true, module);
            if (result.Status != 1)
            {
                Console.WriteLine("Can't read firmware {0}, ({1}).", imageNumber, result.Status);
                return;
            }

            while (true)
            {
                if (module == 255)
                    result = client.Write((byte)TargetCommand.TargetCommandEnum.READ, false);
                else
                    result = client.Write((byte)TargetCommand.TargetCommandEnum.READ, true, module);
                byte[] data = result.Data;
                if (result.Status != 1)
                {
                    Console.WriteLine("Failure whilst reading: {0}", result.Status);
                    return;
                }
                // The total is added before the empty-reply check, and the final empty chunk adds
                // zero to it.
                totalBytesRead += data.Length;

                if (data.Length == 0) break;
                stream.Write(data, 0, data.Length);

                Console.Write(".");
            }
            Console.WriteLine();
            Console.WriteLine("Read complete, {0} bytes.", totalBytesRead);

        }


        private static void ReadDataRaw(RRClient client, Stream stream)
        {
            // The opening request here uses the same payload-free opcode as the loop, and only its
            // status is checked.
            NResponse result = client.Write((byte)TargetCommand.TargetCommandEnum.READ_DATA, false);

            int totalBytesRead = 0;

            if (result.Status != 1)
            {
                Console.WriteLine("Can't read data partition ({0}).", result.Status);
                return;
            }

            while (true)
            {
                result = client.Write((byte)TargetCommand.TargetCommandEnum.READ_DATA, false);
                byte[] data = result.Data;
                if (result.Status != 1)
                {
                    Console.WriteLine("Failure whilst reading: {0}", result.Status);
                    return;
                }
                totalBytesRead += data.Length;

                if (data.Length == 0) break;
                stream.Write(data, 0, data.Length);

                Console.Write(".");
            }
            Console.WriteLine();
            Console.WriteLine("Data read complete, {0} bytes.", totalBytesRead);
        }

  
        private static void ReadDataFormatted(RRClient client, Stream stream)
        {
            var received = new MemoryStream();
            NResponse result;
            while (true)
            {
                result = client.Write((byte)TargetCommand.TargetCommandEnum.READ_DATA_FORMATTED, false);
                byte[] data = result.Data;
                if (result.Status != 1)
                {
                    Console.WriteLine("Failure whilst reading: {0}", result.Status);
                    return;
                }

                if (data.Length == 0) break;
                // The chunks are gathered as bytes and decoded as UTF-8 together, and the text is
                // written only after the empty reply, so a mid-way failure writes nothing.
                received.Write(data, 0, data.Length);

                Console.Write(".");
            }
            // The writer is flushed but not disposed, so the caller's stream stays open.
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(Encoding.UTF8.GetString(received.ToArray()));
            writer.Flush();

            Console.WriteLine();
            Console.WriteLine("Data read complete.");
        }


        public static void ReadData(RRClient client, Stream stream, bool formatted = true)
        {
            // formatted defaults to true, which gives the UTF-8 text form; false copies the bytes
            // unchanged.
            if (formatted)
                ReadDataFormatted(client, stream);
            else
                ReadDataRaw(client, stream);
        }
    }
}
