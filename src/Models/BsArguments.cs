/*
 * Declares the bootstrapper's switches for the CommandLine library, which fills one property per
 * option. BsOptions copies every value one to one. Absent switches leave defaults: false, null or
 * 0.
 */
using System;
using CommandLine;

namespace DaltaDor.Bootstrapper.Models
{
    /// <summary>
    /// The bootstrapper's command line, as ProgramHelper.ReadCommandLine parses it.
    /// </summary>
    public class BsArguments
    {
        [Option('u', "uninstall", HelpText = "Removes the per-user install.")]
        public bool Uninstall { get; set; }

        /// <summary>
        /// Null when absent. ToArgsString passes it on only when it is neither null nor Guid.Empty,
        /// and only for "ag" and "qs".
        /// </summary>
        [Option("cid", HelpText = "Company identifier (a GUID) handed to the agent or Quicksupport installer.")]
        public Guid? CompanyId { get; set; }

        [Option("gid", HelpText = "Groups identifiers handed to the agent or Quicksupport installer.")]
        public string GroupsIds { get; set; }

        /// <summary>
        /// The default of 0 is not passed on, because ToArgsString writes the access identifier
        /// only when it is above zero.
        /// </summary>
        [Option('a', "accessid", HelpText = "Access identifier handed to the product launched after install.")]
        public long AccessId { get; set; }

        [Option('e', "elevating", HelpText = "The product launched after install asks for elevation.")]
        public bool Elevating { get; set; }

        [Option('o', "open", HelpText = "Launches the product after install.")]
        public bool Open { get; set; }

        [Option('s', "autostart", HelpText = "Starts installing without waiting for the user.")]
        public bool AutoStart { get; set; }
    }
}
