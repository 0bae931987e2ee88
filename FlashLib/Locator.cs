/*
 * Discovers devices on the local network in two rounds of UDP. FindObvaRo4XPorts broadcasts a
 * request to port 30718 and collects every datagram until one second passes without a new one.
 * dgToLocationInfo then filters the datagrams by block type and firmware tag. checkSetupRecord4
 * queries each survivor directly and names its model from the identifier text in its setup record.
 * Only responders that pass all three checks become LocationInfo results; the two structs hold the
 * fixed binary layouts being parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FlashLib
{

    public class LocationInfo
    {
        public byte[] MacAddress { get; set; }
        public IPEndPoint IPEndPoint { get; set; }

        public string FwType { get; set; }

        public ObvaRoType ObvaRoType { get; set; }
    }

    public class ReturnedDatagram
    {
        public IPEndPoint IPEndpoint { get; set; }

        public byte[] Data { get; set; }
    }
    public class Locator
    {
        private const int XPORT_UDP_LISTENER_PORT = 30718;

        private const string ID_STRING = "OBVARO4";
        private const string ID_STRING_MKII = "OBVARO4-II";
        private const string ID_STRING_MKIII = "OBVARO4-III";

        private const string DHCP_ID_STRING = "irNetBox";


        private static byte[] FW_INFO_CMD_BLOCK = { 0, 0, 0, 0xF6 };

        private static byte[] SETUP4_CMD_BLOCK = { 0, 0, 0, 0xE4 };


        private static int udpBroadcastWaitTime = 1500;

        public static IEnumerable<LocationInfo> FindObvaRo4XPorts()
        {
            UdpClient uc = new UdpClient();
            uc.EnableBroadcast = true;

            // RFLASH_BROADCAST_ADDRESS, when set, replaces the broadcast address, e.g. with 127.0.0.1.
            string broadcastAddress = Environment.GetEnvironmentVariable("RFLASH_BROADCAST_ADDRESS");
            IPEndPoint epout = new IPEndPoint(string.IsNullOrEmpty(broadcastAddress) ? IPAddress.Broadcast : IPAddress.Parse(broadcastAddress), XPORT_UDP_LISTENER_PORT);

            // Send version request to broadcast EP.
            uc.Send(FW_INFO_CMD_BLOCK, FW_INFO_CMD_BLOCK.Length, epout);

            bool keepGoing = true;

            var retData = new List<ReturnedDatagram>();

            while (keepGoing)
            {
                // Wait for some responses.
                IPEndPoint remoteEndpoint = new IPEndPoint(IPAddress.Any, XPORT_UDP_LISTENER_PORT);

                // Each pass posts one receive, and its continuation copies the sender's address
                // into a fresh endpoint before storing the datagram.
                var t = Task<byte[]>.Factory.FromAsync(uc.BeginReceive, ar => uc.EndReceive(ar, ref remoteEndpoint), null);
                t.ContinueWith((o) =>
                {
                    var rd = new ReturnedDatagram()
                    {
                        Data = o.Result,
                        IPEndpoint = new IPEndPoint(remoteEndpoint.Address, remoteEndpoint.Port)
                    };
                    lock (retData)
                        retData.Add(rd);
                });

                // Collection ends at the first receive that does not finish within 1000 ms.
                keepGoing = t.Wait(1000);
            }
            uc.Close();

            /* Find the responses that actually identify ObvaRo4 ports. */
            lock (retData)
                return retData.Select(o => dgToLocationInfo(o)).Where(w => w != null).ToArray();
        }

        private static LocationInfo dgToLocationInfo(ReturnedDatagram rdg)
        {
            var data = rdg.Data;
            // Thirty bytes is the minimum the reads below need: 3 + 1 + 16 + 4 + 6.
            if (data.Length < 30)
                return null;

            XPortFirmwareBlock fwBlock;
            using (MemoryStream ms = new MemoryStream(data))
            {
                BinaryReader reader = new BinaryReader(ms);
                fwBlock.emptyData = reader.ReadBytes(3);
                fwBlock.dataBlockType = reader.ReadByte();
                fwBlock.fwImage = reader.ReadBytes(16);
                fwBlock.deviceInfo = reader.ReadBytes(4);
                fwBlock.macAddr = reader.ReadBytes(6);
            }

            if (fwBlock.dataBlockType != 247)
                return null;

            // Bytes 4 and 5 of the firmware-image field form the two-character FwType, which must
            // read X5.
            char[] type = new char[2];
            type[0] = (char)fwBlock.fwImage[4];
            type[1] = (char)fwBlock.fwImage[5];

            if (type[0] != 'X' || type[1] != '5')
                return null;

            // Each candidate needs a second round trip, and it is kept only when that reply names
            // a known model.
            ObvaRoType deviceType = checkSetupRecord4(rdg.IPEndpoint);
            if (deviceType == ObvaRoType.Unknown)
                return null;

            return new LocationInfo()
            {
                MacAddress = fwBlock.macAddr,
                IPEndPoint = rdg.IPEndpoint,
                FwType = new string(type),
                ObvaRoType = deviceType
            };
        }

        private static ObvaRoType checkSetupRecord4(IPEndPoint iPEndpoint)
        {
            using UdpClient uc = new UdpClient();

            // Connecting sets the default remote, so both Send and the receive below address only
            // this responder.
            uc.Connect(iPEndpoint);

            uc.Send(SETUP4_CMD_BLOCK, SETUP4_CMD_BLOCK.Length);

            IPEndPoint endpoint = null;
            IAsyncResult ar = uc.BeginReceive(null, null);
            var t = Task<byte[]>.Factory.FromAsync(ar, a => uc.EndReceive(ar, ref endpoint));

            var check = t.ContinueWith((o) =>
            {
                if (o.Result.Length != 130)
                    throw new InvalidOperationException(string.Format("Unexpected data length: {0}", o.Result.Length));
            }, TaskContinuationOptions.NotOnFaulted);

            // No reply within 1000 ms, a failed receive or a reply of the wrong length all end here.
            Task.WaitAny(new Task[] { check }, 1000);

            if (check.Status != TaskStatus.RanToCompletion)
            {
                Console.WriteLine("Fault getting response checking setup record.");
                return ObvaRoType.Unknown;
            }
            else
            {
                byte[] data = t.Result;
                // The reply must carry 0xD4 in its fourth byte. The 126 bytes after the four-byte
                // prefix are read as the setup record: 4 + 6 + 1 + 21 + 1 + 93 = 126.
                if (data[3] != 0xD4)
                    return ObvaRoType.Unknown;

                SetupRecord4 rec;
                using (MemoryStream ms = new MemoryStream(data, 4, 126))
                {
                    BinaryReader reader = new BinaryReader(ms);
                    rec.OEM_ID = reader.ReadBytes(4);
                    rec.OEM_MAC_Addr = reader.ReadBytes(6);
                    rec.countryCode = reader.ReadByte();
                    rec.res1 = reader.ReadBytes(21);
                    rec.lenOfMiscFields = reader.ReadByte();
                    rec.miscFields = reader.ReadBytes(93);
                }

                // The misc fields begin with a zero-terminated string, and each byte becomes one
                // char until the first zero.
                if (rec.lenOfMiscFields > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    int pos = 0;
                    while (rec.miscFields[pos] != 0)
                    {
                        sb.Append((char)rec.miscFields[pos++]);
                    }

                    string idString = sb.ToString();
                    // Matching is exact and case-sensitive, so each identifier maps to one model
                    // and any other text gives Unknown.
                    if (idString.Equals(ID_STRING))
                        return ObvaRoType.ObvaRo4_IP;
                    if (idString.Equals(ID_STRING_MKII))
                        return ObvaRoType.ObvaRo4_II_IP;
                    if (idString.Equals(ID_STRING_MKIII))
                        return ObvaRoType.ObvaRo4_III_IP;
                }
            }
            return ObvaRoType.Unknown;
        }

        /// <summary>
        /// The field widths follow the read order in checkSetupRecord4: 4, 6, 1, 21, 1 and 93
        /// bytes.
        /// </summary>
        public struct SetupRecord4
        {
            public byte[] OEM_ID;
            public byte[] OEM_MAC_Addr;
            public byte countryCode;
            public byte[] res1;
            public byte lenOfMiscFields;
            public byte[] miscFields;
        }

        /// <summary>
        /// Filled in dgToLocationInfo from the first 30 bytes of a discovery reply, with widths of
        /// 3, 1, 16, 4 and 6 bytes.
        /// </summary>
        public struct XPortFirmwareBlock
        {
            public byte[] emptyData;
            public byte dataBlockType;
            public byte[] fwImage;
            public byte[] deviceInfo;
            public byte[] macAddr;
        }
    }
}
