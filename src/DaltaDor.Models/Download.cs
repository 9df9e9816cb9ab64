using System;
using DaltaDor.Models.Enumerations;

namespace DaltaDor.Models
{
    /// <summary>
    /// A download request sent to the update server's "locate" call, and its answer once located
    /// (Uri, Format and the located Version filled).
    /// </summary>
    public class Download
    {
        public string ProductCode { get; set; }
        public string Version { get; set; }
        public Architecture Architecture { get; set; }
        public PlatformType Platform { get; set; }
        public string Language { get; set; }
        public Os Os { get; set; }
        public bool AvoidInstaller { get; set; }
        public Uri Uri { get; set; }
        public string Format { get; set; }

        public override string ToString()
        {
            return "Download '" + this.ProductCode + "' version '" + this.Version + "' (" + this.Architecture + ", " + this.Platform
                + ", " + this.Language + ", avoid installer: " + this.AvoidInstaller + ")"
                + (this.Uri == null ? " not located" : " located at '" + this.Uri + "' as " + this.Format);
        }
    }
}
