/*
 * Stand-in for the networked IR unit, a device that is not rebuilt here. It speaks the unit's
 * protocol on 127.0.0.1 only: flash and configuration requests on TCP 10001, discovery on UDP
 * 30718 and the maintenance commands that reset it on UDP 30704. It keeps its images, data
 * partition and configuration in memory, computes every answer from them, and prints one line for
 * each request it handles. Plain frames address the unit; module frames address a separate board
 * for each target byte, with images of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ObvaRo4Unit
{
    /// <summary>
    /// The unit's stand-in; Start listens, Dispose stops.
    /// </summary>
    public class Unit : IDisposable
    {
        private const int FLASH_PORT = 10001;
        private const int DISCOVERY_PORT = 30718;
        private const int MAINTENANCE_PORT = 30704;

        private const uint FLASH_SIZE = 524288;
        private const int FLASH_ID = 6;
        private const int SECTOR_SIZE = 65536;
        private const int MAX_IMAGE_ADDRESS = 458752;
        private const int PAGE_SIZE = 256;
        private const int DATA_SECTOR_SIZE = 4096;
        private const int CHUNK = 1024;
        private const byte PLAIN = 255;

        private const byte INFO_OLD = 1, READ = 2, WRITE = 3, ERASE = 4, READ_DATA = 5, WRITE_DATA = 6;
        private const byte INFO = 7, READ_DATA_FORMATTED = 8, ECHO = 9, WRITE_DATA_FORMATTED = 10;
        private const byte NOT_RECOGNISED = 0x63;

        private static readonly string[] OpNames = { "?", "INFO_OLD", "READ", "WRITE", "ERASE", "READ_DATA", "WRITE_DATA", "INFO", "READ_DATA_FORMATTED", "ECHO", "WRITE_DATA_FORMATTED" };

        private readonly bool legacy;
        private readonly TextWriter log;
        private readonly object sync = new object();
        private readonly Dictionary<byte, List<Image>> boards = new Dictionary<byte, List<Image>>();
        private readonly Dictionary<int, int> settings = new Dictionary<int, int>();
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private readonly byte[] dataPartition = Enumerable.Repeat((byte)0xFF, 8192).ToArray();
        private string formattedConfig = "{}";

        private TcpListener listener;
        private UdpClient discovery;
        private UdpClient maintenance;

        /// <summary>
        /// Creates the stand-in.
        /// </summary>
        /// <param name="legacy">True answers INFO with status 0x63, as older firmware does.</param>
        /// <param name="log">Where the line for each request goes.</param>
        public Unit(bool legacy, TextWriter log)
        {
            this.legacy = legacy;
            this.log = TextWriter.Synchronized(log);
        }

        /// <summary>
        /// Listens on the unit's three ports on 127.0.0.1.
        /// </summary>
        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, FLASH_PORT);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, DISCOVERY_PORT));
            maintenance = new UdpClient(new IPEndPoint(IPAddress.Loopback, MAINTENANCE_PORT));
            Run(Accept);
            Run(() => Answer(discovery, Discover));
            Run(() => Answer(maintenance, Maintain));
        }

        /// <summary>
        /// Stops listening and closes every connection.
        /// </summary>
        public void Dispose()
        {
            listener?.Stop();
            discovery?.Close();
            maintenance?.Close();
            CloseConnections();
        }

        private static void Run(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        private void CloseConnections()
        {
            lock (connections)
            {
                connections.ForEach(o => o.Close());
                connections.Clear();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (connections)
                        connections.Add(client);
                    Run(() => Serve(client));
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Reads frames until the connection closes: plain 25 lenLo lenHi op payload, or module
        /// 23 lenHi lenLo 51 target FF op payload. Transfers in progress belong to the connection.
        /// </summary>
        private void Serve(TcpClient client)
        {
            var session = new Dictionary<int, Transfer>();
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte[] head = ReadExactly(stream, 3);
                    bool module = head[0] == 0x23;
                    byte target = PLAIN;
                    int length;
                    if (module)
                    {
                        byte[] address = ReadExactly(stream, 3);
                        target = address[1];
                        length = head[1] * 0x100 + head[2] - 3;
                    }
                    else
                    {
                        length = head[2] * 0x100 + head[1] - 1;
                    }
                    byte op = ReadExactly(stream, 1)[0];
                    byte[] payload = ReadExactly(stream, length);

                    byte status;
                    byte[] data;
                    lock (sync)
                        data = Handle(session, target, op, payload, out status);

                    byte[] reply = module
                        ? new byte[] { (byte)((data.Length + 3) >> 8), (byte)((data.Length + 3) & 0xFF), 0x51, target, op, status }
                        : new byte[] { (byte)((data.Length + 1) & 0xFF), (byte)((data.Length + 1) >> 8), op, status };
                    stream.Write(reply.Concat(data).ToArray());
                    log.WriteLine("{0}: {1} with {2} bytes -> status {3}, {4} bytes.",
                        BoardName(target), op < OpNames.Length ? OpNames[op] : op.ToString(), payload.Length, status, data.Length);
                }
            }
            catch (Exception)
            {
                // The connection closed.
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        private static string BoardName(byte target)
        {
            return target == PLAIN ? "unit" : "module " + target;
        }

        /// <summary>
        /// A multi-request transfer: chunks still to send, or bytes still to receive.
        /// </summary>
        private class Transfer
        {
            public Queue<byte[]> Outgoing;
            public MemoryStream Incoming;
            public int Expected;
            public int ImageNumber;
        }

        /// <summary>
        /// A stored firmware image and where it starts in the flash.
        /// </summary>
        private class Image
        {
            public byte[] Bytes;
            public uint Start;
        }

        private byte[] Handle(Dictionary<int, Transfer> session, byte target, byte op, byte[] payload, out byte status)
        {
            List<Image> images = Images(target);
            int key = target * 256 + op;
            Transfer transfer;
            session.TryGetValue(key, out transfer);
            status = 1;

            switch (op)
            {
                case ECHO:
                    status = ECHO;
                    return BitConverter.GetBytes(BitConverter.ToInt32(payload, 0) + 1);

                case INFO_OLD:
                    return InfoRecord(target);

                case INFO:
                    if (legacy)
                    {
                        status = NOT_RECOGNISED;
                        return new byte[0];
                    }
                    return NextChunk(session, key, transfer, () => Encoding.UTF8.GetBytes(InfoJson(target)), 256);

                case READ_DATA_FORMATTED:
                    return NextChunk(session, key, transfer, () => Encoding.UTF8.GetBytes(formattedConfig), CHUNK);

                case READ:
                case READ_DATA:
                    if (transfer != null && payload.Length == 0)
                        return NextChunk(session, key, transfer, null, CHUNK);
                    int read = payload.Length == 4 ? BitConverter.ToInt32(payload, 0) : -1;
                    byte[] source = op == READ_DATA ? dataPartition
                        : read >= 0 && read < images.Count ? images[read].Bytes
                        : null;
                    if (source == null)
                    {
                        status = 2;
                        return new byte[0];
                    }
                    session[key] = new Transfer { Outgoing = Chunks(source, CHUNK) };
                    return new byte[0];

                case WRITE:
                case WRITE_DATA:
                    if (transfer == null)
                    {
                        int number = op == WRITE ? BitConverter.ToInt32(payload, 0) : -1;
                        if (payload.Length != (op == WRITE ? 8 : 4) || number < -1 || number >= images.Count)
                        {
                            status = 2;
                            return new byte[0];
                        }
                        session[key] = new Transfer { Incoming = new MemoryStream(), Expected = BitConverter.ToInt32(payload, payload.Length - 4), ImageNumber = number };
                        return new byte[0];
                    }
                    transfer.Incoming.Write(payload, 0, payload.Length);
                    if (transfer.Incoming.Length >= transfer.Expected)
                    {
                        session.Remove(key);
                        byte[] received = transfer.Incoming.ToArray().Take(transfer.Expected).ToArray();
                        if (op == WRITE_DATA)
                            Array.Copy(received, dataPartition, Math.Min(received.Length, dataPartition.Length));
                        else
                            StoreImage(target, transfer.ImageNumber, received);
                    }
                    return new byte[0];

                case ERASE:
                    int erase = BitConverter.ToInt32(payload, 0);
                    if (erase < 0 || erase >= images.Count)
                    {
                        status = 2;
                        return new byte[0];
                    }
                    images.RemoveAt(erase);
                    return new byte[0];

                case WRITE_DATA_FORMATTED:
                    formattedConfig = Encoding.UTF8.GetString(payload);
                    status = 0;
                    return new byte[0];

                default:
                    status = NOT_RECOGNISED;
                    return new byte[0];
            }
        }

        /// <summary>
        /// Sends the next chunk of a transfer that the first request starts, and an empty reply at
        /// its end.
        /// </summary>
        private static byte[] NextChunk(Dictionary<int, Transfer> session, int key, Transfer transfer, Func<byte[]> source, int size)
        {
            if (transfer == null)
            {
                transfer = new Transfer { Outgoing = Chunks(source(), size) };
                session[key] = transfer;
            }
            if (transfer.Outgoing.Count > 0)
                return transfer.Outgoing.Dequeue();
            session.Remove(key);
            return new byte[0];
        }

        private static Queue<byte[]> Chunks(byte[] source, int size)
        {
            var chunks = new Queue<byte[]>();
            for (int i = 0; i < source.Length; i += size)
                chunks.Enqueue(source.Skip(i).Take(size).ToArray());
            return chunks;
        }

        /// <summary>
        /// The images of a board; each starts with one factory image of generated bytes at 0.
        /// </summary>
        private List<Image> Images(byte target)
        {
            if (!boards.ContainsKey(target))
            {
                byte[] factory = Enumerable.Range(0, 3000).Select(i => (byte)(i * 31 + 7)).ToArray();
                BitConverter.GetBytes(0x00010003).CopyTo(factory, 0);
                boards[target] = new List<Image> { new Image { Bytes = factory, Start = 0 } };
            }
            return boards[target];
        }

        /// <summary>
        /// Number -1 adds the image at the next sector boundary after the last image; a number in
        /// range replaces that image at its start.
        /// </summary>
        private void StoreImage(byte target, int number, byte[] image)
        {
            List<Image> images = Images(target);
            if (number >= 0)
            {
                images[number].Bytes = image;
                return;
            }
            long end = images.Select(o => o.Start + o.Bytes.Length).DefaultIfEmpty(0).Max();
            images.Add(new Image { Bytes = image, Start = (uint)((end + SECTOR_SIZE - 1) / SECTOR_SIZE * SECTOR_SIZE) });
        }

        /// <summary>
        /// One entry of the flash info per image: its first four bytes as the version, image 0 as
        /// the factory image.
        /// </summary>
        private IEnumerable<FlashDetail> Details(byte target)
        {
            return Images(target).Select((o, i) => new FlashDetail
            {
                Version = o.Bytes.Length >= 4 ? BitConverter.ToUInt32(o.Bytes, 0) : 0,
                Size = (uint)o.Bytes.Length,
                Factory = i == 0 ? 1 : 0,
                Start = o.Start
            });
        }

        /// <summary>
        /// An image as the flash info describes it.
        /// </summary>
        private class FlashDetail
        {
            public uint Version { get; set; }
            public uint Size { get; set; }
            public int Factory { get; set; }
            public uint Start { get; set; }
        }

        private static string FirmwareVersion(byte target)
        {
            return "1.0.7 (" + BoardName(target) + ")";
        }

        private static int[] FlashInfoData(int dataSize)
        {
            return new[] { dataSize / PAGE_SIZE, dataSize / DATA_SECTOR_SIZE, PAGE_SIZE, dataSize, DATA_SECTOR_SIZE, SECTOR_SIZE, MAX_IMAGE_ADDRESS };
        }

        private string InfoJson(byte target)
        {
            int[] d = FlashInfoData(dataPartition.Length);
            return JsonSerializer.Serialize(new
            {
                FlashSize = FLASH_SIZE,
                FlashId = FLASH_ID,
                ImageCount = Images(target).Count,
                Details = Details(target),
                FirmwareVersion = FirmwareVersion(target),
                FlashInfoData = new
                {
                    NumDataPages = d[0], NumDataSectors = d[1], PageSize = d[2], DataPartitionSize = d[3],
                    DataSectorSize = d[4], BootPartitionSize = d[5], MaxImageAddress = d[6]
                }
            });
        }

        /// <summary>
        /// The binary record: size, id, count, 16 bytes per image, the version text after its
        /// 16-bit length, and the seven data-partition figures.
        /// </summary>
        private byte[] InfoRecord(byte target)
        {
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            writer.Write(FLASH_SIZE);
            writer.Write(FLASH_ID);
            writer.Write(Images(target).Count);
            foreach (FlashDetail detail in Details(target))
            {
                writer.Write(detail.Version);
                writer.Write(detail.Size);
                writer.Write(detail.Factory);
                writer.Write(detail.Start);
            }
            byte[] version = Encoding.UTF8.GetBytes(FirmwareVersion(target));
            writer.Write((ushort)version.Length);
            writer.Write(version);
            FlashInfoData(dataPartition.Length).ToList().ForEach(writer.Write);
            return ms.ToArray();
        }

        private static void Answer(UdpClient udp, Func<byte[], byte[]> answer)
        {
            try
            {
                while (true)
                {
                    IPEndPoint remote = null;
                    byte[] request = udp.Receive(ref remote);
                    byte[] reply = answer(request);
                    if (reply != null)
                        udp.Send(reply, reply.Length, remote);
                }
            }
            catch (Exception)
            {
                // The socket was closed.
            }
        }

        /// <summary>
        /// 00 00 00 F6 gets the 30-byte firmware block; 00 00 00 E4 gets D4 and the setup record,
        /// whose misc fields name the model.
        /// </summary>
        private byte[] Discover(byte[] request)
        {
            byte[] mac = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 };
            if (request.SequenceEqual(new byte[] { 0, 0, 0, 0xF6 }))
            {
                log.WriteLine("discovery: firmware block.");
                byte[] fwImage = new byte[16];
                fwImage[4] = (byte)'X';
                fwImage[5] = (byte)'5';
                return new byte[] { 0, 0, 0, 247 }.Concat(fwImage).Concat(new byte[4]).Concat(mac).ToArray();
            }
            if (request.SequenceEqual(new byte[] { 0, 0, 0, 0xE4 }))
            {
                log.WriteLine("discovery: setup record.");
                byte[] misc = Encoding.ASCII.GetBytes("OBVARO4\0");
                return new byte[] { 0, 0, 0, 0xD4 }.Concat(new byte[4]).Concat(mac).Concat(new byte[22])
                    .Concat(new[] { (byte)misc.Length }).Concat(misc).Concat(new byte[93 - misc.Length]).ToArray();
            }
            return null;
        }

        /// <summary>
        /// 1B p1 p2 stores p2 under p1 and answers 1B and the stored value. p1 = 1 falling from 1
        /// to 0 restarts the unit, into the factory image when p1 = 4 holds 4.
        /// </summary>
        private byte[] Maintain(byte[] request)
        {
            if (request.Length != 9 || request[0] != 0x1B)
                return null;
            int p1 = BitConverter.ToInt32(request, 1);
            int p2 = BitConverter.ToInt32(request, 5);
            int previous;
            lock (sync)
            {
                settings.TryGetValue(p1, out previous);
                settings[p1] = p2;
            }
            log.WriteLine("maintenance: {0} = {1}.", p1, p2);
            if (p1 == 1 && previous == 1 && p2 == 0)
            {
                int boot;
                settings.TryGetValue(4, out boot);
                log.WriteLine(boot == 4 ? "restart: booting the factory image." : "restart: booting normally.");
                CloseConnections();
            }
            return new byte[] { 0x1B }.Concat(BitConverter.GetBytes(p2)).ToArray();
        }
    }
}
