/*
 * Holds the commands that Program registers, for the parser and the help command to look up.
 */
using System.Collections.Generic;

namespace Commands
{
    /// <summary>
    /// The registry of commands.
    /// </summary>
    public interface ICommandManager
    {
        /// <summary>
        /// Adds a command to the registry.
        /// </summary>
        void RegisterCommand(ICommand command);

        /// <summary>
        /// Finds the command whose CommandName or AltName is name, ignoring case.
        /// </summary>
        /// <returns>The command, or null when none has that name.</returns>
        ICommand GetCommand(string name);

        /// <summary>
        /// Gets every registered command, ordered by name.
        /// </summary>
        IEnumerable<ICommand> GetCommands();
    }
}
