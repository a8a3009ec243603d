namespace Garranix.Tools
{
    /// <summary>
    /// The switches of the command line; CmdLineToClass sets a bool member for /name and a string
    /// member for /name=value.
    /// </summary>
    public class CommandLine
    {
        public bool Autorun { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public bool Beta { get; set; }
        public bool SkipStoreClosedCheck { get; set; }
        public bool StartMinimized { get; set; }
        public bool InstallOnly { get; set; }
        public bool NoInstall { get; set; }
        public bool DotNet45Installed { get; set; }
    }
}
