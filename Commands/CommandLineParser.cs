/*
 * Turns the command line into a filled command. The first token names the command; a token that
 * starts with '-' sets the [Option] property of that name or alternative name; every other token
 * is appended to the command's arguments in order.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Commands
{
    /// <summary>
    /// Parses a command line against the registered commands.
    /// </summary>
    public class CommandLineParser
    {
        private readonly ICommandManager manager;

        /// <summary>
        /// Creates a parser that looks commands up in manager.
        /// </summary>
        public CommandLineParser(ICommandManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Finds the command that the first token names and fills its options and arguments. A bool
        /// option is a flag; any other option takes the next token, converted to its type, or its
        /// [DefaultValue] when no value follows.
        /// </summary>
        /// <returns>The command, or null when there are no tokens or the first names no command.</returns>
        public ICommand ParseCommandLine(string[] args)
        {
            if (args.Length == 0)
                return null;

            ICommand command = manager.GetCommand(args[0]);
            if (command == null)
                return null;

            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-"))
                {
                    command.Arguments.Add(args[i]);
                    continue;
                }

                string name = args[i].Substring(1);
                PropertyInfo option = command.GetType().GetProperties().FirstOrDefault(o => IsOption(o, name));
                if (option == null)
                    throw new CmdLineException(string.Format("Unknown option {0}.", args[i]));

                object value;
                if (option.PropertyType == typeof(bool))
                {
                    value = true;
                }
                else if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    value = args[++i];
                }
                else
                {
                    DefaultValueAttribute defaultValue = option.GetCustomAttribute<DefaultValueAttribute>();
                    if (defaultValue == null)
                        throw new CmdLineException(string.Format("Option {0} needs a value.", args[i]));
                    value = defaultValue.Value;
                }
                option.SetValue(command, Convert.ChangeType(value, option.PropertyType, CultureInfo.InvariantCulture));
            }
            return command;
        }

        private static bool IsOption(PropertyInfo property, string name)
        {
            OptionAttribute option = property.GetCustomAttribute<OptionAttribute>();
            return option != null &&
                (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(option.AltName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
