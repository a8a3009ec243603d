// Test input: stands in for a suite installer or a newer AutoUpdate build; it writes how it was
// started (its command line, then the password that a restart hands on) to started.txt in its
// working folder.
internal static class Recorder
{
    private static void Main()
    {
        System.IO.File.AppendAllText("started.txt", System.Environment.CommandLine + " | " + System.Environment.GetEnvironmentVariable("AutoUpdatePassword") + "\n");
    }
}
