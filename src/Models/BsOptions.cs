/*
 * Holds one run's settings, copied from the parsed arguments in the constructor together with the
 * elevation state the caller supplies. The setters are public, so any holder can change a value
 * after construction. ToArgsString turns these properties back into switches for a child
 * installer.
 */
using System;

namespace DaltaDor.Bootstrapper.Models
{
    /// <summary>
    /// The options of a run: the parsed command line and whether the process runs as an
    /// administrator.
    /// </summary>
    public class BsOptions
    {
        /// <summary>
        /// A null arguments object throws NullReferenceException on the first copy.
        /// </summary>
        public BsOptions(BsArguments arguments, bool isRunningElevated)
        {
            this.IsAnUninstall = arguments.Uninstall;
            this.IsRunningElevated = isRunningElevated;
            this.CompanyId = arguments.CompanyId;
            this.GroupsIds = arguments.GroupsIds;
            this.AccessId = arguments.AccessId;
            this.IsElevating = arguments.Elevating;
            this.OpenAfterInstall = arguments.Open;
            this.AutoStart = arguments.AutoStart;
        }

        public bool IsAnUninstall { get; set; }
        public bool IsRunningElevated { get; set; }
        public Guid? CompanyId { get; set; }
        public string GroupsIds { get; set; }
        public long AccessId { get; set; }
        public bool IsElevating { get; set; }
        public bool OpenAfterInstall { get; set; }
        public bool AutoStart { get; set; }
    }
}
