/*
 * The output that commands write to, imported by MEF.
 */
namespace Commands
{
    /// <summary>
    /// Writes lines and warnings for the user.
    /// </summary>
    public interface IConsole
    {
        /// <summary>
        /// Writes an empty line.
        /// </summary>
        void WriteLine();

        /// <summary>
        /// Writes a line of text.
        /// </summary>
        void WriteLine(string value);

        /// <summary>
        /// Writes a line formatted as string.Format does.
        /// </summary>
        void WriteLine(string format, params object[] args);

        /// <summary>
        /// Writes a line that warns the user.
        /// </summary>
        void WriteWarning(string value);
    }
}
