namespace Garranix.Classes
{
    /// <summary>
    /// An Openstore suite a repository offers.
    /// </summary>
    public class RemoteOpenstoreSuite
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Hash { get; set; }
        public string Url { get; set; }
        public string Description { get; set; }
        public bool Forced { get; set; }
    }
}
