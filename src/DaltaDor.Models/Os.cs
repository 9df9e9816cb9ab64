namespace DaltaDor.Models
{
    /// <summary>
    /// The operating system the bootstrapper runs on, sent with each download request.
    /// </summary>
    public class Os
    {
        public string Name { get; set; }
        public string Edition { get; set; }
        public string Version { get; set; }
        public string Build { get; set; }
    }
}
