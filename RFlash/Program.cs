using System;
using System.Linq;
using System.IO;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Reflection;
using Commands;
using FlashLib;

namespace RFlash
{
    /// <summary>
    /// Main Program system for R-Flash
    /// </summary>
    internal class Program
    {
        #region Properties
        /// <summary>
        /// Defines the CommandManager object for this application. This is assigned by MEF.
        /// </summary>
        [Import]
        public ICommandManager Manager { get; set; }

        /// <summary>
        /// Defines the HelpCommand object for this application. This is assigned by MEF.
        /// </summary>
        [Import]
        public HelpCommand HelpCommand { get; set; }

        /// <summary>
        /// Defines the CConsole object for this application. This is assigned by MEF.
        /// </summary>
        [Import]
        public IConsole CConsole { get; set; }

        /// <summary>
        /// Gets or sets the commands that are part of this application.
        /// </summary>
        [ImportMany]
        public List<ICommand> Commands { get; set; }
        #endregion

        /// <summary>
        /// The main execution point of commands for this application.
        /// </summary>
        /// <param name="args">The arguments that were passed to this application.</param>
        /// <returns>The returned value of the application.</returns>
        public static int Main(string[] args)
        {
            // Registered before anything else runs, because the bundled libraries are not on disk
            // and the runtime asks this handler for them the first time a type such as FlashLib or
            // Commands is touched, which happens in Initialize.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, a) =>
            {
                // Resource names are the root namespace plus the simple assembly name, so
                // "FlashLib, Version=..." maps to "RFlash.FlashLib.dll"; version and culture are
                // ignored.
                string resourceName = "RFlash." + new AssemblyName(a.Name).Name + ".dll";
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        // Returning null lets the runtime continue its normal probing, so
                        // assemblies that are not embedded still resolve or fail as usual.
                        return null;
                    }

                    byte[] assemblyData = new Byte[stream.Length];
                    // A single Read is relied on to fill the whole buffer; the result count is not
                    // checked.
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };

            try
            {
                Program p = new Program();
                p.Initialize();
                p.run(args);
            }
            catch (Exception exp)
            {
                // Gray is the fallback in case reading the current colour itself throws.
                ConsoleColor originalConsoleColor = ConsoleColor.Gray;
                try
                {
                    originalConsoleColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine(exp.ToString());
                }
                finally
                {
                    Console.ForegroundColor = originalConsoleColor;
                }

                // Any failure during composition or command execution ends with exit code 1; a
                // normal run, including the invalid-argument path, returns 0.
                return 1;
            }

            return 0;
        }
        
        /// <summary>
        ///     Initialize the library, load parts, etc.
        /// </summary>
        public void Initialize()
        {
            // Disposing the container after ComposeParts leaves the imported objects assigned to
            // this instance, and run uses them afterwards.
            using (var catalog = new AggregateCatalog())
            {
                catalog.Catalogs.Add(new AssemblyCatalog(typeof(FirmwareService).Assembly));
                catalog.Catalogs.Add(new AssemblyCatalog(typeof(Command).Assembly));

                using (var container = new CompositionContainer(catalog))
                {
                    // The factory is supplied directly because it is not discovered from either
                    // catalog.
                    container.ComposeExportedValue<IFirmwareServiceFactory>(new FirmwareServiceFactory());
                    container.ComposeParts(this);
                }
            }
        }

        /// <summary>
        /// Run the specified args.
        /// </summary>
        /// <param name="args">The args.</param>
        private void run(string[] args)
        {
            Console.WriteLine("{0} Version: {1}\n",
                Assembly.GetEntryAssembly().GetName().Name,
                Assembly.GetEntryAssembly().GetName().Version.ToString(2));

            foreach (ICommand command in Commands)
            {
                Manager.RegisterCommand(command);
            }

            var commandLine = new CommandLineParser(Manager);
            // With no recognised command the help command runs, so empty input shows help.
            ICommand parsedCommand = commandLine.ParseCommandLine(args) ?? HelpCommand; // the default command.
            if (!ArgumentCountValid(parsedCommand))
            {
                string commandName = parsedCommand.CommandAttribute.CommandName;
                Console.WriteLine("{0}: invalid arguments.", commandName);
                HelpCommand.ViewHelpForCommand(commandName);
                return;
            }

            parsedCommand.Execute();
        }

        /// <summary>
        /// Queries to see if the number of arguments given is valid for the command given.
        /// </summary>
        /// <param name="command">The command.</param>
        public bool ArgumentCountValid(ICommand command)
        {
            CommandAttribute attribute = command.CommandAttribute;
            // Both bounds are inclusive.
            if (command.Arguments.Count < attribute.MinArgs || command.Arguments.Count > attribute.MaxArgs)
            {
                return false;
            }

            return true;
        }
    }
}
