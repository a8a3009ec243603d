/*
 * Severity shown in brackets on each log line; Info is the default.
 */
namespace Garranix.Classes
{
    public enum LogType
    {
        Info,
        Warning,
        Error,
    }
}
