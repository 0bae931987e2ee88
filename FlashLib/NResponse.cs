/*
 * Holds one device reply: its status byte and the payload bytes after it.
 */
using System.Net.Sockets;

namespace FlashLib
{
    public class NResponse
    {
        public int Status { get; set; }

        public byte[] Data { get; set; }
    }
}
