/*
 * Runs request/response exchanges with one device over TCP port 10001. A connect method must
 * succeed first, because it sets the client field from which every Write takes its stream. Write
 * starts a background reader and then sends a framed request. It waits until that reader has
 * collected a whole reply by its length prefix, then splits the reply into a status and a payload.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FlashLib
{
    public class RRClient
    {
        const int XPORT_SERIAL_COMM_PORT = 10001;

        private TcpClient client = null;


        /// <summary>
        /// In this form of connection, we locate devices by UDP broadcast, then connect using the first one found.
        /// </summary>
        /// <param name="timeoutMs"></param>
        /// <returns></returns>
        public string ConnectToFirst(int timeoutMs = 1000)
        {
            // Discovery runs to completion before connecting, and the first device found is used.
            var ports = Locator.FindObvaRo4XPorts().ToArray();
            /* Device 1, for now... */
            var port = ports.FirstOrDefault();
            if (port == null)
                throw new InvalidOperationException("No irNetBox found.");
            return CreateClientAndConnect(port.IPEndPoint.Address, timeoutMs);
        }

        /// <summary>
        /// THis version of connect uses an address that has been obtained from a different context to connect
        /// the client.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="timeoutMs"></param>
        /// <returns></returns>
        public string ConnectTo(IPAddress address, int timeoutMs = 1000)
        {
            return CreateClientAndConnect(address, timeoutMs);
        }

        private string CreateClientAndConnect(IPAddress address, int timeoutms)
        {
            /* Connect the client that we'll use to load this device. */
            TcpClient lclient = new TcpClient();

            var t = Task.Factory.FromAsync(lclient.BeginConnect, lclient.EndConnect, address, XPORT_SERIAL_COMM_PORT, null);
            // The continuation runs only after a successful connect; it stores the new TcpClient
            // and returns the remote endpoint text. After a failed connect the continuation is
            // cancelled.
            Task<string> lt = t.ContinueWith((rt) =>
            {
                client?.Close();
                client = lclient;
                return lclient.Client.RemoteEndPoint.ToString();
            },
            TaskContinuationOptions.NotOnFaulted);

            /* Limit the wait time for the connection; a failed or late connect gives null. */
            Task.WaitAny(new Task[] { lt }, timeoutms);
            if (lt.Status != TaskStatus.RanToCompletion)
            {
                lclient.Close();
                return null;
            }

            return lt.Result;
        }

        /// <summary>
        /// Write will send and then recv (to a timeout).
        /// Write returns the status and data of the response.
        /// </summary>
        /// <param name="op"></param>
        /// <param name="module"></param>
        /// <param name="tgt"></param>
        /// <returns></returns>
        public NResponse Write(byte op, bool module = false, byte tgt = 0)
        {
            return Write(op, null, 0, 0, module, tgt);
        }

        public NResponse Write(byte op, byte[] data, bool module = false, byte tgt = 0)
        {
            return Write(op, data, 0, data.Length, module, tgt);
        }

        public NResponse Write(byte op, byte[] data, int dataOffset, int count, bool module = false, byte tgt = 0)
        {
            NetworkStream ns = client.GetStream();
            // Replies are gathered into this 1596-byte buffer, and the status and payload are cut
            // from it once the reader finishes.
            byte[] res = new byte[1596];
            int offset = 0;

            Task<int> readTask = Task<int>.Factory.StartNew(
                () =>
                {
                    // Reader.
                    bool keepGoing = true;
                    int state = 0;
                    int wanted = 0;

                    while (keepGoing)
                    {
                        // Each read appends at offset, and the continuation advances offset by the
                        // bytes received. The loop stops when a read takes longer than 5000 ms,
                        // when a read returns nothing because the connection closed or the buffer
                        // is full, or when the expected length is reached.
                        var t = Task<int>.Factory.FromAsync(ns.BeginRead, ns.EndRead, res, offset, res.Length - offset, null);
                        var t2 = t.ContinueWith(o => offset += o.Result);
                        keepGoing = t2.Wait(5000) && t.Result > 0;

                        if (keepGoing)
                        {
                            if (state == 0)
                            {
                                // Waiting for length.
                                if (offset >= 2)
                                {
                                    // The first two reply bytes hold a length, high byte first in
                                    // module mode and low byte first otherwise, and 3 is added to
                                    // it. For example, plain bytes 05 00 give wanted = 5 + 3 = 8.
                                    wanted = module ? res[0] * 0x100 + res[1] + 3 : res[1] * 0x100 + res[0] + 3;
                                    state = 1;
                                }
                            }

                            if (state > 0)
                            {
                                // Waiting for data.
                                if (offset >= wanted)
                                    break; // We have all we want.

                            }
                        }
                    }

                    return offset; // return number of bytes read.
                });

            byte[] controlByteArray;
            if (module)
            {
                // Module frame: 0x23, then the length count + 3 high byte first, then 0x51, the
                // target, 0xFF and the opcode. For example, a 1024-byte payload gives a length of
                // 1027, sent as 04 03.
                controlByteArray = new byte[7];
                controlByteArray[0] = 0x23;
                controlByteArray[1] = (byte)((count + 3) >> 8);
                controlByteArray[2] = (byte)((count + 3) & 0xFF);
                controlByteArray[3] = 0x51;
                controlByteArray[4] = tgt;
                controlByteArray[5] = 0xFF;
                controlByteArray[6] = op;
                ns.Write(controlByteArray, 0, 7);
            }
            else
            {
                // Plain frame: 0x25, then the length count + 1 low byte first, then the opcode.
                // For example, a 1024-byte payload gives a length of 1025, sent as 01 04.
                controlByteArray = new byte[4];
                controlByteArray[0] = 0x25;
                controlByteArray[1] = (byte)((count + 1) & 0xFF);
                controlByteArray[2] = (byte)((count + 1) >> 8);
                controlByteArray[3] = op;
                ns.Write(controlByteArray, 0, 4);
            }

            if (data != null && count > 0)
                ns.Write(data, dataOffset, count);


            readTask.Wait();
            // Task is complete - now check data read.
            int dataRead = readTask.Result;
            // A reply too short to hold a status, three bytes or fewer, or five in module mode,
            // gets the status -100 and no Data.
            if (dataRead <= (module ? 5 : 3))
            {
                Console.WriteLine("Unexpected response");
                return new NResponse() { Status = -100 };
            }

            if (module)
            {
                // In module replies the status is the sixth byte and the payload starts at the
                // seventh; in plain replies they are the fourth and fifth bytes. A reply that
                // holds only the status gives an empty Data array, which the readers treat as the
                // end of a transfer.
                return new NResponse()
                {
                    Status = res[5],
                    Data = res.Skip(6).Take(dataRead - 6).ToArray()
                };
            }
            else
            {
                return new NResponse()
                {
                    Status = res[3],
                    Data = res.Skip(4).Take(dataRead - 4).ToArray()
                };
            }
        }
    }
}
