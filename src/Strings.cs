/*
 * Holds the fixed texts of the updater window: the title and button captions in English and the
 * status messages in Dutch. Tests look up several of these texts in the log.
 */
namespace Garranix.Tools
{
    /// <summary>
    /// The texts the window shows.
    /// </summary>
    internal static class Strings
    {
        public const string Title = "LORROLIO Auto Update";
        public const string ToolDescription = "Met de tool werk je LORROLIO software bij naar de nieuwste versie.";
        /// <summary>
        /// An ampersand before a letter makes it the button's Alt access key in WinForms.
        /// </summary>
        public const string Start = "&Start";
        public const string Minimize = "&Minimize";
        public const string Abort = "&Abort";
        public const string UpdatingSystem = "Het systeem wordt bijgewerkt naar de nieuwste versie...";
        /// <summary>
        /// The {0} placeholder is filled with the name of the item being downloaded.
        /// </summary>
        public const string Downloading = "{0} wordt gedownload...";
        /// <summary>
        /// Tests expect the open tills' names to follow in a second notification line, with
        /// StartImmediately as the skip text.
        /// </summary>
        public const string NotAllTerminalsClosed = "De installatie begint zodra alle kassa's zijn afgesloten, nog actief:";
        public const string StartImmediately = "Direct starten";
        public const string NoInternetAccess = "Geen internettoegang: de LORROLIO servers zijn niet bereikbaar.";
        public const string NoUpdateRequired = "Er is geen update nodig, de software is al bijgewerkt.";
        public const string DownloadFailed = "Het downloaden of installeren van de update is mislukt.";
    }
}
