using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace GTAAdvanceLauncher
{
    /// <summary>
    /// Asks the release feed for the newest build and installs it over the game's folder. The
    /// feed's address is the UpdateFeed setting in the launcher's config file; it answers with the
    /// newest release as JSON, or 404 while nothing has been published.
    /// </summary>
    static class Updater
    {
        [DataContract]
        public sealed class Release
        {
            [DataMember(Name = "tag")] public string Tag { get; set; }
            /// <summary>The build's zip, absolute or relative to the feed's address.</summary>
            [DataMember(Name = "zip")] public string Zip { get; set; }
        }

        private const string LauncherExe = "GTAAdvanceLauncher.exe";

        private static readonly HttpClient Http = new HttpClient();

        private static Uri Feed { get { return new Uri(ConfigurationManager.AppSettings["UpdateFeed"]); } }

        /// <summary>The tag an update wrote here last.</summary>
        private static string VersionPath { get { return Path.Combine(GameFiles.Dir, "version.txt"); } }

        /// <summary>The installed build's tag, or null when no update installed it.</summary>
        public static string LocalVersion
        {
            get
            {
                try { return File.Exists(VersionPath) ? File.ReadAllText(VersionPath).Trim() : null; }
                catch { return null; }
            }
        }

        /// <summary>The newest published build, or null when there is none. Any other failure throws.</summary>
        public static async Task<Release> LatestAsync()
        {
            using (var response = await Http.GetAsync(Feed))
            {
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                using (var body = await response.Content.ReadAsStreamAsync())
                    return (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(body);
            }
        }

        /// <summary>Any release that is not the installed one counts, so an own build always may update.</summary>
        public static bool IsNewer(Release release)
        {
            return release.Tag != LocalVersion;
        }

        /// <summary>
        /// Downloads the release's zip and unpacks it over the folder. True when it held the
        /// launcher itself, which must then be started again.
        /// </summary>
        public static async Task<bool> ApplyAsync(Release release, IProgress<double> progress)
        {
            var zip = new MemoryStream();
            using (var response = await Http.GetAsync(new Uri(Feed, release.Zip), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? 0;
                using (var body = await response.Content.ReadAsStreamAsync())
                {
                    var buffer = new byte[81920];
                    int n;
                    while ((n = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        zip.Write(buffer, 0, n);
                        if (total > 0) progress.Report((double)zip.Length / total);
                    }
                }
            }
            progress.Report(1);
            bool relaunch = await Task.Run(() => Unpack(zip));
            File.WriteAllText(VersionPath, release.Tag);
            return relaunch;
        }

        private static bool Unpack(Stream zip)
        {
            bool launcher = false;
            using (var archive = new ZipArchive(zip))
                foreach (var entry in archive.Entries)
                {
                    var path = Path.Combine(GameFiles.Dir, entry.FullName);
                    // A folder entry has no name of its own.
                    if (entry.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (entry.FullName.Equals(LauncherExe, StringComparison.OrdinalIgnoreCase))
                    {
                        // Windows will not overwrite the running exe but lets it be renamed.
                        launcher = true;
                        if (File.Exists(path))
                        {
                            File.Delete(path + ".old");
                            File.Move(path, path + ".old");
                        }
                    }
                    entry.ExtractToFile(path, true);
                }
            return launcher;
        }
    }
}
