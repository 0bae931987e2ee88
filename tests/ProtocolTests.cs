/*
 * The protocol's rules and error paths that the unit commands rest on: the echo handshake, the
 * INFO fallback, the size limits of the data partition's two forms, and a reset that nothing
 * answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace RFlash.Tests
{
    public class ProtocolTests : IDisposable
    {
        private readonly string dir = Cli.TempDir();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A peer on TCP 10001 that answers its first echo with the wrong number, the next one
        /// correctly, and every other request with 0x63, "not recognised".
        /// </summary>
        private static async Task ServeUnrecognised(TcpListener listener)
        {
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            {
                NetworkStream stream = client.GetStream();
                bool echoed = false;
                var head = new byte[4];
                while (await stream.ReadAsync(head, 0, 4) == 4)
                {
                    var payload = new byte[head[1] + head[2] * 0x100 - 1];
                    await stream.ReadExactlyAsync(payload, 0, payload.Length);
                    byte[] reply = { 1, 0, head[3], 0x63 };
                    if (head[3] == 9)
                    {
                        int number = BitConverter.ToInt32(payload, 0) + (echoed ? 1 : 2);
                        reply = new byte[] { 5, 0, 9, 9 }.Concat(BitConverter.GetBytes(number)).ToArray();
                        echoed = true;
                    }
                    await stream.WriteAsync(reply, 0, reply.Length);
                }
            }
        }

        [Fact]
        public void EchoIsRetriedAndInfoFallsBackToTheOldRequest()
        {
            var listener = new TcpListener(IPAddress.Loopback, 10001);
            listener.Start();
            try
            {
                Task peer = ServeUnrecognised(listener);
                string output = Cli.Run("info -t 127.0.0.1").Output;

                Assert.Contains("Firmware echo verified.", output);
                Assert.Contains("Failure whilst reading: 99", output);
                Assert.Contains("Flash info not available.", output);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void RawDataUnder8192BytesIsRefused()
        {
            string file = Path.Combine(dir, "short.bin");
            File.WriteAllBytes(file, new byte[8191]);
            using (Cli.StartUnit())
            {
                Assert.Contains("Insufficient data read from source (8191 bytes).", Cli.Run("putconfig -r " + file + " -t 127.0.0.1").Output);
                Cli.Run("getconfig -r " + file + " -t 127.0.0.1");
            }

            Assert.All(File.ReadAllBytes(file), o => Assert.Equal(0xFF, o));
        }

        [Fact]
        public void JsonConfigOver1384BytesIsRefused()
        {
            string file = Path.Combine(dir, "long.json");
            File.WriteAllText(file, "{\"text\": \"" + new string('x', 1375) + "\"}");
            using (Cli.StartUnit())
            {
                Assert.Contains("Unable to handle config information longer than 1384 bytes", Cli.Run("putconfig " + file + " -t 127.0.0.1").Output);
                Cli.Run("getconfig " + file + " -t 127.0.0.1");
            }

            Assert.Equal("{}", File.ReadAllText(file));
        }

        [Fact]
        public void ResetThatNothingAnswers()
        {
            using (var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 30704)))
            {
                var (code, output) = Cli.Run("reset 127.0.0.1 -c 200");

                Assert.Equal(1, code);
                Assert.Contains("No response from target.", output);
            }
        }
    }
}
