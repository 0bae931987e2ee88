/*
 * Marks a command property as an option that the parser fills from -Name or -AltName.
 */
using System;

namespace Commands
{
    /// <summary>
    /// Marks a property as a command-line option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        /// <summary>
        /// Creates the attribute.
        /// </summary>
        /// <param name="description">What the option does.</param>
        public OptionAttribute(string description)
        {
            Description = description;
        }

        /// <summary>
        /// What the option does.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// A short name that also selects the option.
        /// </summary>
        public string AltName { get; set; }
    }
}
