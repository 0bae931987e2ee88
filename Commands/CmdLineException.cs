/*
 * Raised for a command line that cannot be used: an unknown option, an option without its value,
 * or a command's own refusal of its options.
 */
using System;

namespace Commands
{
    /// <summary>
    /// An error in the command line.
    /// </summary>
    public class CmdLineException : Exception
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        /// <param name="message">What is wrong with the command line.</param>
        public CmdLineException(string message)
            : base(message)
        {
        }
    }
}
