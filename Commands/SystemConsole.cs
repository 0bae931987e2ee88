/*
 * The IConsole that MEF exports: it writes to System.Console, warnings in yellow.
 */
using System;
using System.ComponentModel.Composition;

namespace Commands
{
    /// <summary>
    /// Writes to System.Console.
    /// </summary>
    [Export(typeof(IConsole))]
    public class SystemConsole : IConsole
    {
        /// <inheritdoc />
        public void WriteLine()
        {
            Console.WriteLine();
        }

        /// <inheritdoc />
        public void WriteLine(string value)
        {
            Console.WriteLine(value);
        }

        /// <inheritdoc />
        public void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        /// <summary>
        /// Writes the line in yellow, then restores the colour that was set before.
        /// </summary>
        public void WriteWarning(string value)
        {
            ConsoleColor originalConsoleColor = Console.ForegroundColor;
            try
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(value);
            }
            finally
            {
                Console.ForegroundColor = originalConsoleColor;
            }
        }
    }
}
