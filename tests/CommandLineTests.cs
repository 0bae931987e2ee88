/*
 * The program as it starts: help, the argument-count check, options reaching a command, and the
 * target refusals. Nothing here reaches a unit.
 */
using Xunit;

namespace RFlash.Tests
{
    public class CommandLineTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("nosuch")]
        [InlineData("help")]
        public void NoCommandUnknownCommandAndHelpListTheCommands(string args)
        {
            // An empty string reaches Program.Main as an empty array rather than one empty
            // argument, so this case means no command at all.
            var (code, output) = Cli.Run(args);

            Assert.Equal(0, code);
            // Each name is wrapped in two leading spaces and one trailing space, so it has to
            // appear as an entry of the listing, not just inside other words.
            foreach (string command in new[] { "add", "erase", "getconfig", "help", "info", "putconfig", "read", "reset", "write" })
                Assert.Contains("  " + command + " ", output);
        }

        [Fact]
        public void HelpForACommandShowsItsUsageAndInheritedOptions()
        {
            var (code, output) = Cli.Run("help info");

            Assert.Equal(0, code);
            Assert.Contains("Usage: info", output);
            Assert.Contains("Get general flash information.", output);
            Assert.Contains("-target     -t  a.b.c.d", output);
            Assert.Contains("-first      -f", output);
            Assert.DoesNotContain("Upload a new firmware image.", output);
        }

        [Fact]
        public void WrongArgumentCountShowsTheCommandsHelp()
        {
            var (code, output) = Cli.Run("read 1");

            // A wrong argument count is not an error exit: the code is 0, and the command's usage
            // follows the message.
            Assert.Equal(0, code);
            Assert.Contains("read: invalid arguments.", output);
            Assert.Contains("Usage: read <image number> <filename>", output);
        }

        [Theory]
        [InlineData("info -m 7 -t 127.0.0.1 -c 200", "Module:7")]
        [InlineData("info -m -first -target 127.0.0.1", "Module:10", "CmdLineException: Specify one of either -target or -first.")]
        [InlineData("info -M", "Module:10", "CmdLineException: Either the IP address of irNetBox or the option \"-first\" must be specified.")]
        [InlineData("info -c", "CmdLineException: Option -c needs a value.")]
        [InlineData("i -bogus", "CmdLineException: Unknown option -bogus.")]
        public void OptionsReachTheCommandOrAreRefused(string args, params string[] expected)
        {
            var (code, output) = Cli.Run(args);

            Assert.Equal(1, code);
            foreach (string text in expected)
                Assert.Contains(text, output);
        }
    }
}
