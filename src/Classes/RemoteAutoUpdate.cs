namespace Garranix.Classes
{
    /// <summary>
    /// The AutoUpdate build a repository offers.
    /// </summary>
    public class RemoteAutoUpdate
    {
        public string Url { get; set; }
        public string Version { get; set; }
        public string Hash { get; set; }
    }
}
