/*
 * The protocol's rules and error paths that the unit commands rest on: the echo handshake, the
 * INFO fallback, the size limits of the data partition's two forms, a reset that nothing answers,
 * discovery replies that fall short, a connect that takes too long and a unit that hangs up.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RFlash.Tests
{
    public class ProtocolTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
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
            // Only one connection is accepted. The loop ends when a read yields fewer than four
            // header bytes, as when the program closes the connection.
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            {
                NetworkStream stream = client.GetStream();
                bool echoed = false;
                var head = new byte[4];
                while (await stream.ReadAsync(head, 0, 4) == 4)
                {
                    // The request length in bytes 1 and 2 also counts the command byte in head[3],
                    // so a length of 5, 0 means a 4-byte payload.
                    var payload = new byte[head[1] + head[2] * 0x100 - 1];
                    await stream.ReadExactlyAsync(payload, 0, payload.Length);
                    byte[] reply = { 1, 0, head[3], 0x63 };
                    if (head[3] == 9)
                    {
                        // The program's check wants the sent number plus one. For 41 the first
                        // answer is 43 and is refused; the retry gets 42.
                        int number = BitConverter.ToInt32(payload, 0) + (echoed ? 1 : 2);
                        reply = new byte[] { 5, 0, 9, 9 }.Concat(BitConverter.GetBytes(number)).ToArray();
                        echoed = true;
                    }
                    await stream.WriteAsync(reply, 0, reply.Length);
                }
            }
        }

        /// <summary>
        /// Runs the program as Cli.Run does, failing if it has not ended within 20 seconds.
        /// </summary>
        private static (int Code, string Output) RunWithin(string args)
        {
            // Task.Run lets a hung run be noticed instead of blocking the test forever.
            var run = Task.Run(() => Cli.Run(args));
            Assert.True(run.Wait(20000), "RFlash " + args + " did not end.");
            return run.Result;
        }

        /// <summary>
        /// A responder on UDP 30718 that answers discovery as an X5 unit, and the setup-record
        /// request with setupLength bytes, naming OBVARO4 when that is the full 130; 0 leaves the
        /// request unanswered.
        /// </summary>
        private static async Task ServeDiscovery(UdpClient udp, int setupLength)
        {
            // Loops until the using block disposes the UdpClient and ReceiveAsync fails.
            while (true)
            {
                UdpReceiveResult request = await udp.ReceiveAsync();
                byte[] reply;
                // 0xF6 marks the discovery request, which is answered with 0xF7 and X5. Any other
                // request gets setupLength bytes, with 0xD4 at offset 3 only when there is room
                // for it.
                if (request.Buffer[3] == 0xF6)
                {
                    reply = new byte[30];
                    reply[3] = 0xF7;
                    reply[8] = (byte)'X';
                    reply[9] = (byte)'5';
                }
                else
                {
                    reply = new byte[setupLength];
                    if (setupLength > 3)
                        reply[3] = 0xD4;
                }
                if (reply.Length == 130)
                {
                    reply[36] = 8;
                    Encoding.ASCII.GetBytes("OBVARO4").CopyTo(reply, 37);
                }
                // An empty reply is not sent, so a setupLength of 0 leaves the program waiting.
                if (reply.Length > 0)
                    await udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(10)]
        public void DiscoveryPassesOverAResponderWithoutAFullSetupRecord(int setupLength)
        {
            // Sends discovery to loopback so that the responder receives it. The variable stays
            // set for the rest of the process.
            Environment.SetEnvironmentVariable("RFLASH_BROADCAST_ADDRESS", "127.0.0.1");
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 30718)))
            {
                Task responder = ServeDiscovery(udp, setupLength);
                var (code, output) = RunWithin("info -first");

                // Both a missing setup record and a 10-byte one end with no unit found.
                Assert.Equal(1, code);
                Assert.Contains("No irNetBox found.", output);
            }
        }

        [Theory]
        [InlineData("-t 127.0.0.1", "Cannot connect to 127.0.0.1 - check hardware.")]
        [InlineData("-first", "Cannot connect to the first irNetBox found - check hardware.")]
        public void ConnectThatTakesLongerThanTheTimeout(string unit, string message)
        {
            Environment.SetEnvironmentVariable("RFLASH_BROADCAST_ADDRESS", "127.0.0.1");
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 30718)))
            using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            using (var queued = new TcpClient())
            {
                // The full setup record lets -first find a unit, so both cases reach the stalled
                // connect.
                Task responder = ServeDiscovery(udp, 130);
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 10001));
                // One waiting connection fills a queue of length 0, so later connects get no answer.
                listener.Listen(0);
                queued.Connect(IPAddress.Loopback, 10001);
                // -c 200 keeps the wait for the stalled connect short.
                var (code, output) = RunWithin("info -c 200 " + unit);

                Assert.Equal(1, code);
                Assert.Contains(message, output);
            }
        }

        [Fact]
        public void UnitThatHangsUpAfterTheFirstRequest()
        {
            var listener = new TcpListener(IPAddress.Loopback, 10001);
            listener.Start();
            try
            {
                // The peer reads the 8-byte echo request, a 4-byte header and a 4-byte number. It
                // then disposes the client without replying, which closes the connection.
                Task peer = listener.AcceptTcpClientAsync().ContinueWith(o =>
                {
                    using (TcpClient client = o.Result)
                        client.GetStream().ReadExactly(new byte[8], 0, 8);
                });

                Assert.Contains("Unexpected response", RunWithin("info -t 127.0.0.1").Output);
            }
            finally
            {
                // Stopping the listener frees port 10001 for later tests.
                listener.Stop();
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
                // 0x63 is 99. The INFO request is refused, and then the older request is refused
                // too, so no flash info is shown.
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
            // One byte short of the 8192 the partition holds.
            File.WriteAllBytes(file, new byte[8191]);
            using (Cli.StartUnit())
            {
                Assert.Contains("Insufficient data read from source (8191 bytes).", Cli.Run("putconfig -r " + file + " -t 127.0.0.1").Output);
                // The refused put left the partition erased, so reading it back fills the file
                // with 0xFF and overwrites the short input.
                Cli.Run("getconfig -r " + file + " -t 127.0.0.1");
            }

            Assert.All(File.ReadAllBytes(file), o => Assert.Equal(0xFF, o));
        }

        [Fact]
        public void JsonConfigOver1384BytesIsRefused()
        {
            string file = Path.Combine(dir, "long.json");
            // The text is 10 + 1375 + 2 = 1387 bytes, three over the limit.
            File.WriteAllText(file, "{\"text\": \"" + new string('x', 1375) + "\"}");
            using (Cli.StartUnit())
            {
                Assert.Contains("Unable to handle config information longer than 1384 bytes", Cli.Run("putconfig " + file + " -t 127.0.0.1").Output);
                Cli.Run("getconfig " + file + " -t 127.0.0.1");
            }

            // Getting the untouched partition as JSON writes {}, so the refused put stored
            // nothing.
            Assert.Equal("{}", File.ReadAllText(file));
        }

        [Fact]
        public void ResetThatNothingAnswers()
        {
            // Holding the reset port with a socket that never answers makes the program wait out
            // -c 200.
            using (var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 30704)))
            {
                var (code, output) = Cli.Run("reset 127.0.0.1 -c 200");

                Assert.Equal(1, code);
                Assert.Contains("No response from target.", output);
            }
        }
    }
}
