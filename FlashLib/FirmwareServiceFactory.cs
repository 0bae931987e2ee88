/*
 * Builds a FirmwareService from an RRClient connected either to a given address or to the first
 * unit found, and prints the connection message.
 */
using System;
using System.Net;

namespace FlashLib
{
    public class FirmwareServiceFactory : IFirmwareServiceFactory
    {
        public FirmwareService CreateFirmwareService(IPAddress target, int timeoutMs)
        {
            // Zero or negative timeouts fall back to 1000 ms.
            if (timeoutMs <= 0 )
                timeoutMs = 1000;

            RRClient client = new RRClient();
            String msg = null;
            if (target != null)
            { // IP address option as target
                msg = client.ConnectTo(target, timeoutMs);
                // A null message means no connection was made.
                if (msg == null)
                    throw new InvalidOperationException(string.Format("Cannot connect to {0} - check hardware.", target.ToString()));
            }
            else
            {
                msg = client.ConnectToFirst(timeoutMs);
                if (msg == null)
                    throw new InvalidOperationException("Cannot connect to the first irNetBox found - check hardware.");
            }
            Console.WriteLine("Connected: {0}", msg);
            
            return new FirmwareService(client);
        }
    }
}
