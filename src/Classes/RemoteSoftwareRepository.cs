/*
 * Builds repository objects from XML indexes. Retreive takes the semicolon-separated URLs in the
 * Repositories app setting and downloads each index with WebClient. It then passes the parsed root
 * element to Parse together with the index's folder URL. A repository that fails to download,
 * parse or convert is logged and left out, so the others still load.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Garranix.Classes
{
    /// <summary>
    /// A software repository: its index (SoftwareRepository.xml format) lists the AutoUpdate build
    /// and the Openstore suites, with URLs relative to the index's folder (SourceRoot).
    /// </summary>
    public class RemoteSoftwareRepository
    {
        public string SourceRoot { get; set; }
        public RemoteAutoUpdate AutoUpdate { get; set; }
        public List<RemoteOpenstoreSuite> OpenstoreSuites { get; set; }

        /// <summary>
        /// Reads the repositories whose index URLs the settings file lists.
        /// </summary>
        /// <returns>The repositories that could be read</returns>
        public static List<RemoteSoftwareRepository> Retreive()
        {
            var repositories = new List<RemoteSoftwareRepository>();
            // A missing setting reads as empty and yields an empty list.
            string urls = ConfigurationManager.AppSettings["Repositories"] ?? "";
            foreach (string url in urls.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()))
            {
                try
                {
                    TheLog.WriteLine("Reading software repository {0}", url);
                    using (var client = new WebClient())
                    {
                        // Resolving "." against the index URL drops the file name and keeps the
                        // trailing slash, so GetFullUrl later resolves suite URLs inside that
                        // folder. A relative index URL makes the Uri constructor throw, which the
                        // catch handles.
                        repositories.Add(Parse(XElement.Parse(client.DownloadString(url)), new Uri(new Uri(url), ".").AbsoluteUri));
                    }
                }
                catch (Exception ex)
                {
                    TheLog.WriteLine(LogType.Warning, "Unable to read software repository {0}: {1}", url, ex.Message);
                }
            }
            return repositories;
        }

        internal static RemoteSoftwareRepository Parse(XElement index, string sourceRoot)
        {
            // AutoUpdate stays null when the index has no AutoUpdate element, so callers must
            // check it.
            XElement autoUpdate = index.Element("AutoUpdate");
            // The string casts give null for absent attributes. Forced is false when absent, while
            // a value other than true, false, 1 or 0 throws and Retreive catches it.
            return new RemoteSoftwareRepository
            {
                SourceRoot = sourceRoot,
                AutoUpdate = autoUpdate == null ? null : new RemoteAutoUpdate
                {
                    Url = (string)autoUpdate.Attribute("Url"),
                    Version = (string)autoUpdate.Attribute("Version"),
                    Hash = (string)autoUpdate.Attribute("Hash"),
                },
                OpenstoreSuites = index.Elements("OpenstoreSuite").Select(suite => new RemoteOpenstoreSuite
                {
                    Name = (string)suite.Attribute("Name"),
                    Version = (string)suite.Attribute("Version"),
                    Hash = (string)suite.Attribute("Hash"),
                    Url = (string)suite.Attribute("Url"),
                    Description = (string)suite.Attribute("Description"),
                    Forced = (bool?)suite.Attribute("Forced") ?? false,
                }).ToList(),
            };
        }
    }
}
