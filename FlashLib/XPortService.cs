/*
 * Resets a device by sending maintenance commands over UDP port 30704. Each command is a nine-byte
 * datagram that must be answered by a five-byte reply. ResetIrNb sends a fixed sequence of
 * commands over one UdpClient from connect, adding a pause and a final step when the factory image
 * is requested.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FlashLib
{
    /// <summary>
    /// This class provides a service on 30704 that allows the client to perform maintainenace command such
    /// as reset on the device.
    /// </summary>
    public class XPortService
    {
        const int XPORT_UDP_MAINTENANCE_PORT = 30704;

        private IPEndPoint remote;
        private IPAddress target;
        int timeoutMs;

        public XPortService(IPAddress target, int timeoutMs)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            if (timeoutMs <= 0)
                timeoutMs = 1000;

            this.target = target;
            this.timeoutMs = timeoutMs;
        }
        
        public void ResetIrNb(bool bootFactoryImage)
        {
            using var client = connect();

            // The factory path sets p1 = 4 to 4 before the p1 = 1 pulse, waits 100 ms, then sets
            // it back to 0. The normal path sets p1 = 4 to 0 before the pulse.
            if (bootFactoryImage)
            {
                Console.WriteLine("Reseting IrNB to factory image: {0}.", target);
                doCommand(client, 27, 4, 4);
                toggleCP1(client);
                System.Threading.Thread.Sleep(100);
                doCommand(client, 27, 4, 0);
            }
            else
            {
                Console.WriteLine("Reseting IrNB: {0}.", target);
                doCommand(client, 27, 4, 0);
                toggleCP1(client);
            }
        }

        private void toggleCP1(UdpClient client)
        {
            // Sets p1 = 1 to 1 and then back to 0, waiting for a reply after each step.
            doCommand(client, 27, 1, 1);
            doCommand(client, 27, 1, 0);
        }

        private UdpClient connect()
        {
            if (remote == null)
            {
                remote = new IPEndPoint(target, XPORT_UDP_MAINTENANCE_PORT);
            }
            UdpClient c = new UdpClient();
            c.Connect(remote);
            return c;
        }

        private byte[] doCommand(UdpClient client, byte command, int p1, int p2)
        {
            // The command byte is followed by p1 and p2 as four-byte ints in BitConverter's order,
            // nine bytes in all.
            var send = new byte[] { command }.Concat(BitConverter.GetBytes(p1)).Concat(BitConverter.GetBytes(p2)).ToArray();
            byte[] data = null;

            client.Send(send, 9);

            /* Read response. */
            var t = Task<byte[]>.Factory.FromAsync(client.BeginReceive, i => client.EndReceive(i, ref remote), null);
            var t2 = t.ContinueWith((r) =>
                    {
                        if (r.Result.Length != 5)
                            throw new InvalidOperationException("Failure reading command result.");
                        data = r.Result;
                    });
            t2.Wait(timeoutMs);

            // data stays null unless a five-byte reply arrives within the timeout, so both silence
            // and a reply of the wrong size end in this exception.
            if (data == null)
                throw new InvalidOperationException("No response from target.");

            return data;
        }
    }
}
