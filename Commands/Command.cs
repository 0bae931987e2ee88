/*
 * Base class of the commands. It answers ICommand from the class's own [Command] attribute and the
 * arguments that the parser appends, and leaves the work to ExecuteCommand. MEF fills Console,
 * which is what Console.WriteLine inside a command resolves to.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;

namespace Commands
{
    /// <summary>
    /// A command whose work is done by ExecuteCommand.
    /// </summary>
    public abstract class Command : ICommand
    {
        private readonly List<string> arguments = new List<string>();

        /// <summary>
        /// The console that the command writes to. This is assigned by MEF.
        /// </summary>
        [Import]
        public IConsole Console { get; set; }

        /// <summary>
        /// The [Command] attribute of the derived class.
        /// </summary>
        public CommandAttribute CommandAttribute
        {
            get { return GetType().GetCustomAttribute<CommandAttribute>(); }
        }

        /// <summary>
        /// The arguments in the order they were given.
        /// </summary>
        public IList<string> Arguments
        {
            get { return arguments; }
        }

        /// <summary>
        /// Runs ExecuteCommand; its exceptions, a CmdLineException among them, reach the caller.
        /// </summary>
        public void Execute()
        {
            ExecuteCommand();
        }

        /// <summary>
        /// Does the command's work.
        /// </summary>
        public abstract void ExecuteCommand();
    }
}
