/*
 * Mutable description of the product being deployed, filled in by the caller (Program builds one
 * for Quicksupport) and handed to the install logic together with the parsed options.
 */
using DaltaDor.Models.Enumerations;

namespace DaltaDor.Bootstrapper
{
    public class InstallingApp
    {
        public bool AllowDeployingForNonAdmin { get; set; } = false;
        public string ExeFilename { get; set; }
        public string ProductCode { get; set; }

        public PlatformType Platform { get; set; }
        public string ProductName { get; set; } = null;
        public string ShortcutFilename { get; set; }
        public string DllFilename { get; set; }
        public string UserProfileInstallDir { get; set; }
    }
}
