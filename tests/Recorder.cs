// Test input: stands in for a suite installer or a newer AutoUpdate build; it writes how it was
// started to started.txt in its working folder.
internal static class Recorder
{
    private static void Main()
    {
        System.IO.File.AppendAllText("started.txt", System.Environment.CommandLine + "\n");
    }
}
