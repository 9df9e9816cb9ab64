using System.Collections.Generic;

namespace DaltaDor.Models
{
    /// <summary>
    /// What the update server tells of a product: its name, its version and the dependencies to
    /// deploy first, in order, each with the version it needs (null meaning no preference).
    /// </summary>
    public class PackageInfos
    {
        public string Name { get; set; }
        public SamVer Version { get; set; }
        public Dictionary<string, SamVer> Deps { get; set; } = new Dictionary<string, SamVer>();
    }
}
