/*
 * Retrieves a device's flash layout as a FlashInfo object. GetInfo repeats the info request and
 * inspects each reply. A payload whose first byte is zero is a binary record, which GetFlashInfo
 * decodes at once. Any other payload is JSON text, which is gathered until an empty reply and then
 * deserialized with Newtonsoft.Json. A device that rejects the newer opcode is retried with the
 * older one, and a non-1 status returns null.
 */
using System;
using System.Linq;
using System.Text;
using FlashLib.FlashCommands;
using Newtonsoft.Json;

namespace FlashLib
{
    public static class InfoReader
    {

        /// <summary>
        /// Get flash information from ObvaRo device.
        /// </summary>
        /// <param name="client"></param>
        public static FlashInfo GetInfo(RRClient client, byte module)
        {
            // Starts at INFO (7) and changes to INFO_OLD (1) at most once, since the fallback test
            // fires only while the value is still INFO.
            byte op_get_flash_info = (byte)TargetCommand.TargetCommandEnum.INFO;

            StringBuilder sb = new StringBuilder();
            NResponse result;
            while (true)
            {
                if (module==255)
                    result = client.Write(op_get_flash_info, false);
                else
                    result = client.Write(op_get_flash_info, true,module);

                if (op_get_flash_info == (byte)TargetCommand.TargetCommandEnum.INFO && result.Status == 0x63) // Command not recognised in IAP world.
                {
                    // Fall-back on the old op_read_flashinfo call if the IAP world does not
                    // recognise op_get_flash_info.
                    op_get_flash_info = (byte)TargetCommand.TargetCommandEnum.INFO_OLD;

                    continue; // Resend command to invoke fall-back.
                }

                byte[] data = result.Data;

                // The status is checked only after the fallback test, so a 0x63 reply to opcode 1
                // ends here with null.
                if (result.Status != 1)
                {
                    Console.WriteLine("Failure whilst reading: {0}", result.Status);
                    return null;
                }

                if (data.Length == 0)
                    break;

                // If the first byte in the data is 0, then the flash info is encoded
                // using the original flash-info-record-structure format, else it is
                // json encoded...
                if (data[0] != 0)
                    sb.Append(Encoding.UTF8.GetString(data));
                else
                    return GetFlashInfo(result);
            }

            // JSON that arrives across several replies is joined as text before parsing, so an
            // object split between chunks still deserializes.
            return JsonConvert.DeserializeObject<FlashInfo>(sb.ToString());
        }


        /// <summary>
        /// Parses pre-JSON flash info...
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public static FlashInfo GetFlashInfo(NResponse result)
        {
            // r is the read cursor: each field advances it by its byte width, and every field is
            // decoded in BitConverter's byte order.
            int r = 0;

            byte[] data = result.Data;

            FlashInfo output = new FlashInfo();

            output.FlashSize = BitConverter.ToUInt32(data, r);
            r += 4;

            output.FlashId = BitConverter.ToInt32(data, r);
            r += 4;

            output.ImageCount = BitConverter.ToInt32(data, r);
            r += 4;

            // Each image detail record occupies 16 bytes.
            if (output.ImageCount < 0 || output.ImageCount > (data.Length - r) / 16)
                throw new InvalidOperationException(string.Format("Invalid image count in flash info: {0}", output.ImageCount));

            // The count is bounded by the bytes left after the 12-byte header. For example, a
            // 60-byte payload allows at most (60 - 12) / 16 = 3 records. A negative or larger
            // count throws before the array is allocated.
            output.Details = new FlashDetail[output.ImageCount];

            for (int ic = 0; ic < output.ImageCount; ic++)
            {
                var next = new FlashDetail();
                next.Version = BitConverter.ToUInt32(data, r);
                r += 4;

                next.Size = BitConverter.ToUInt32(data, r);
                r += 4;

                next.Factory = BitConverter.ToInt32(data, r);
                r += 4;

                next.Start = BitConverter.ToUInt32(data, r);
                r += 4;

                output.Details[ic] = next;
            }

            // The fields after the image records are optional and are read only while bytes
            // remain. First comes a 16-bit length followed by that many UTF-8 bytes of version
            // text, then seven ints of data-partition sizes.
            if (data.Length > r)
            {
                // Check for presence of firmware version string:
                ushort fwvLen = BitConverter.ToUInt16(data, r);
                r += 2;

                // A length that runs past the payload end throws; a length of zero leaves
                // FirmwareVersion unset.
                if (fwvLen > data.Length - r)
                    throw new InvalidOperationException(string.Format("Invalid firmware version length in flash info: {0}", fwvLen));

                if (fwvLen > 0)
                {
                    output.FirmwareVersion = Encoding.UTF8.GetString(data, r, fwvLen);
                    r += fwvLen;
                }
            }

            if (data.Length > r)
            {
                FlashInfoData info = new FlashInfoData();

                info.NumDataPages = BitConverter.ToInt32(data, r);
                r += 4;
                info.NumDataSectors = BitConverter.ToInt32(data, r);
                r += 4;

                info.PageSize = BitConverter.ToInt32(data, r);
                r += 4;
                info.DataPartitionSize = BitConverter.ToInt32(data, r);
                r += 4;
                info.DataSectorSize = BitConverter.ToInt32(data, r);
                r += 4;
                info.BootPartitionSize = BitConverter.ToInt32(data, r);
                r += 4;
                info.MaxImageAddress = BitConverter.ToInt32(data, r);
                r += 4;

                output.FlashInfoData = info;
            }

            return output;
        }

    }
}
