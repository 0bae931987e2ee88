/*
 * The ICommandManager that MEF exports; Program and the help command share its one instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Commands
{
    /// <summary>
    /// Keeps the registered commands in a list.
    /// </summary>
    [Export(typeof(ICommandManager))]
    public class CommandManager : ICommandManager
    {
        private readonly List<ICommand> commands = new List<ICommand>();

        /// <inheritdoc />
        public void RegisterCommand(ICommand command)
        {
            commands.Add(command);
        }

        /// <inheritdoc />
        public ICommand GetCommand(string name)
        {
            return commands.FirstOrDefault(o =>
                string.Equals(o.CommandAttribute.CommandName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(o.CommandAttribute.AltName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <inheritdoc />
        public IEnumerable<ICommand> GetCommands()
        {
            return commands.OrderBy(o => o.CommandAttribute.CommandName);
        }
    }
}
