/*
 * Starts the stand-in for the networked IR unit (a device, not rebuilt here) on 127.0.0.1 and
 * keeps it running until the process is stopped. --legacy answers INFO as older firmware does.
 */
using System;
using System.Linq;
using System.Threading;

namespace ObvaRo4Unit
{
    /// <summary>
    /// The stand-in's console program.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the stand-in, printing one line per request, until Ctrl+C.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var unit = new Unit(args.Contains("--legacy"), Console.Out))
            {
                unit.Start();
                Console.WriteLine("Unit stand-in on 127.0.0.1: TCP 10001, UDP 30718 and 30704. Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
