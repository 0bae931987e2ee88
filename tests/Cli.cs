/*
 * Runs RFlash's Program.Main in-process with its console captured, and starts the unit's stand-in
 * on 127.0.0.1. Console is process-wide, so the tests run one at a time.
 */
using System;
using System.IO;
using ObvaRo4Unit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RFlash.Tests
{
    internal static class Cli
    {
        /// <summary>
        /// Runs the program with the arguments, split at spaces; returns its exit code and
        /// everything it printed.
        /// </summary>
        public static (int Code, string Output) Run(string args)
        {
            TextWriter output = Console.Out, error = Console.Error;
            var captured = new StringWriter();
            try
            {
                Console.SetOut(captured);
                Console.SetError(captured);
                int code = Program.Main(args.Length == 0 ? new string[0] : args.Split(' '));
                return (code, captured.ToString());
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }
        }

        /// <summary>
        /// Starts the unit's stand-in; disposing it stops it.
        /// </summary>
        public static Unit StartUnit(bool legacy = false, TextWriter log = null)
        {
            var unit = new Unit(legacy, log ?? TextWriter.Null);
            unit.Start();
            return unit;
        }

        /// <summary>
        /// A new empty folder for the files a test writes.
        /// </summary>
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rflash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
