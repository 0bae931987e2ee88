/*
 * Lists the registered commands, or shows the usage, description and options of one of them.
 * Program imports it as itself to run it by default and after an invalid argument count.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

namespace Commands
{
    /// <summary>
    /// The help command.
    /// </summary>
    [Export]
    [Command("help", "Show the commands, or the usage of one command.", MaxArgs = 1, AltName = "h", UsageSummary = "[command]", UsageDescription = "Specify a command to see its usage and options.")]
    public class HelpCommand : Command
    {
        /// <summary>
        /// The registry of commands. This is assigned by MEF.
        /// </summary>
        [Import]
        public ICommandManager Manager { get; set; }

        /// <summary>
        /// Lists every command, or shows the help of the command given as the argument.
        /// </summary>
        public override void ExecuteCommand()
        {
            if (Arguments.Count > 0)
            {
                ViewHelpForCommand(Arguments[0]);
                return;
            }

            Console.WriteLine("Commands:");
            foreach (ICommand command in Manager.GetCommands())
            {
                CommandAttribute attribute = command.CommandAttribute;
                Console.WriteLine("  {0,-10} {1,-3} {2}", attribute.CommandName, attribute.AltName, attribute.Description);
            }
            Console.WriteLine();
            Console.WriteLine("Options are written -name or -alt; help <command> shows a command's options.");
        }

        /// <summary>
        /// Shows the usage line, description and options of the named command.
        /// </summary>
        public void ViewHelpForCommand(string commandName)
        {
            ICommand command = Manager.GetCommand(commandName);
            if (command == null)
            {
                Console.WriteLine("No such command '{0}'.", commandName);
                return;
            }

            CommandAttribute attribute = command.CommandAttribute;
            Console.WriteLine("Usage: {0} {1}", attribute.CommandName, attribute.UsageSummary);
            Console.WriteLine(attribute.Description);
            if (attribute.UsageDescription != null)
                Console.WriteLine(attribute.UsageDescription);

            var options = from o in command.GetType().GetProperties()
                          let option = o.GetCustomAttribute<OptionAttribute>()
                          where option != null
                          select new { o.Name, option };
            foreach (var o in options)
            {
                string altName = o.option.AltName == null ? "" : "-" + o.option.AltName;
                Console.WriteLine("  -{0,-10} {1,-3} {2}", o.Name.ToLowerInvariant(), altName, o.option.Description);
            }
        }
    }
}
