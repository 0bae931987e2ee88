/*
 * The contract that every command-line verb is exported under. Program imports all of them,
 * registers them with the ICommandManager, checks the argument count against the attribute and
 * runs the one that the parser returns.
 */
using System.Collections.Generic;

namespace Commands
{
    /// <summary>
    /// A command that the parser can select, fill and run.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// The attribute that names and describes the command.
        /// </summary>
        CommandAttribute CommandAttribute { get; }

        /// <summary>
        /// The tokens of the command line that are neither the command name nor options.
        /// </summary>
        IList<string> Arguments { get; }

        /// <summary>
        /// Runs the command.
        /// </summary>
        void Execute();
    }
}
