/*
 * Names and describes a command, and exports the class under the ICommand contract so that MEF
 * hands it to Program's command list.
 */
using System;
using System.ComponentModel.Composition;

namespace Commands
{
    /// <summary>
    /// Marks a class as the command CommandName and exports it as an ICommand.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class CommandAttribute : ExportAttribute
    {
        /// <summary>
        /// Creates the attribute; MaxArgs starts unbounded.
        /// </summary>
        /// <param name="commandName">The name that selects the command.</param>
        /// <param name="description">One line about what the command does.</param>
        public CommandAttribute(string commandName, string description)
            : base(typeof(ICommand))
        {
            CommandName = commandName;
            Description = description;
            MaxArgs = int.MaxValue;
        }

        /// <summary>
        /// The name that selects the command.
        /// </summary>
        public string CommandName { get; private set; }

        /// <summary>
        /// One line about what the command does.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// The fewest arguments the command accepts.
        /// </summary>
        public int MinArgs { get; set; }

        /// <summary>
        /// The most arguments the command accepts.
        /// </summary>
        public int MaxArgs { get; set; }

        /// <summary>
        /// A short name that also selects the command.
        /// </summary>
        public string AltName { get; set; }

        /// <summary>
        /// The arguments as the usage line shows them.
        /// </summary>
        public string UsageSummary { get; set; }

        /// <summary>
        /// What the arguments mean.
        /// </summary>
        public string UsageDescription { get; set; }
    }
}
