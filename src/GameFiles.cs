using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;

namespace GTAAdvanceLauncher
{
    /// <summary>
    /// The two files the game needs, what they are called and how to check them.
    /// The ROM and the BIOS are not shipped, so the launcher asks for them.
    /// </summary>
    static class GameFiles
    {
        public const string RomName  = "GTAAdvance.gba";
        public const string BiosName = "gba_bios.bin";
        public const string GameExe  = "GTAAdvanceRecomp.exe";

        /// <summary>Grand Theft Auto Advance (USA), 16 MiB of cartridge ROM.</summary>
        public const string RomSha1 = "742fc0062ad930253ffea449953061381577649e";
        /// <summary>The 16 KiB GBA BIOS dump.</summary>
        public const string BiosSha1 = "300c20df6731a33952ded8c436f7f186d25d3492";
        /// <summary>
        /// Installing checks this size before the hash so the message can give the actual length,
        /// and loose *.bin files of any other size are skipped without being read.
        /// </summary>
        public const int BiosSize = 16 * 1024;

        public const string DefaultServer = "server.example:27889";

        /// <summary>The folder the launcher and the game live in.</summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static string RomPath  { get { return Path.Combine(Dir, RomName); } }
        public static string BiosPath { get { return Path.Combine(Dir, BiosName); } }

        /// <summary>
        /// Gives 40 lowercase hex digits. The constants above are compared with ordinal ==, so they
        /// must stay lowercase or no file will ever match.
        /// </summary>
        public static string Sha1(byte[] data)
        {
            using (var h = SHA1.Create())
                return string.Concat(h.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        public static bool RomReady()  { return FileMatches(RomPath, RomSha1); }
        public static bool BiosReady() { return FileMatches(BiosPath, BiosSha1); }

        /// <summary>
        /// A missing, locked or unreadable file counts as not ready instead of throwing. The whole
        /// file is read and hashed on every call.
        /// </summary>
        private static bool FileMatches(string path, string sha1)
        {
            try { return File.Exists(path) && Sha1(File.ReadAllBytes(path)) == sha1; }
            catch { return false; }
        }

        /// <summary>
        /// Takes a .gba file (or a .zip containing one) and stores it where
        /// the game looks. Returns an error message, or null on success.
        /// </summary>
        public static string InstallRom(string source)
        {
            byte[] bytes;
            // A read error becomes a message here. A zip with no .gba entry comes back as null
            // rather than an exception.
            try { bytes = ReadRom(source); }
            catch (Exception e) { return "Could not read the file: " + e.Message; }
            if (bytes == null)
                return "There is no .gba file in that archive.";
            if (Sha1(bytes) != RomSha1)
                return "That is not the cartridge this build needs: Grand Theft Auto Advance (USA), " +
                    "16 MiB, SHA-1 " + RomSha1 + ". The file you picked has SHA-1 " + Sha1(bytes) + ".";
            // The ROM is only written once the hash matches, so an existing good ROM is never
            // replaced by a wrong file.
            try { File.WriteAllBytes(RomPath, bytes); }
            catch (Exception e) { return "Could not store the file: " + e.Message; }
            return null;
        }

        private static byte[] ReadRom(string source)
        {
            // The extension alone decides. A zip renamed to .gba is hashed as it is and rejected.
            if (!source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return File.ReadAllBytes(source);
            using (var zip = ZipFile.OpenRead(source))
            {
                // Only the first .gba entry in archive order is tried, at any folder depth because
                // Name drops the path. Later .gba entries are never looked at.
                var rom = zip.Entries.FirstOrDefault(e =>
                    e.Name.EndsWith(".gba", StringComparison.OrdinalIgnoreCase));
                if (rom == null) return null;
                using (var stream = rom.Open())
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    // The whole entry is held in memory, about 16 MiB for the expected cartridge.
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Stores the BIOS dump. Error message or null.</summary>
        public static string InstallBios(string source)
        {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(source); }
            catch (Exception e) { return "Could not read the file: " + e.Message; }
            if (bytes.Length != BiosSize)
                return "A GBA BIOS dump is exactly " + BiosSize + " bytes; that file has " + bytes.Length + ".";
            if (Sha1(bytes) != BiosSha1)
                return "That BIOS dump is not the one the game expects (SHA-1 " + BiosSha1 + ").";
            try { File.WriteAllBytes(BiosPath, bytes); }
            catch (Exception e) { return "Could not store the file: " + e.Message; }
            return null;
        }

        /// <summary>
        /// If a .gba or .bin is already sitting in the folder under a
        /// different name, copy it into place instead of asking.
        /// </summary>
        public static void AdoptLooseFiles()
        {
            try
            {
                // Runs only while the stored copy is absent or wrong. The stored path itself is
                // skipped because it has already failed the check.
                if (!RomReady())
                    foreach (var f in Directory.GetFiles(Dir, "*.gba"))
                    {
                        if (f.Equals(RomPath, StringComparison.OrdinalIgnoreCase)) continue;
                        // Files over 32 MiB are skipped without being read or hashed.
                        if (new FileInfo(f).Length > 32 * 1024 * 1024) continue;
                        // A file that fails the check is passed over quietly, and the first one
                        // that installs ends the search.
                        if (InstallRom(f) == null) break;
                    }
                // Any other IO error ends the search silently; the user can still pick the files
                // by hand.
                if (!BiosReady())
                    foreach (var f in Directory.GetFiles(Dir, "*.bin"))
                    {
                        if (f.Equals(BiosPath, StringComparison.OrdinalIgnoreCase)) continue;
                        if (new FileInfo(f).Length != BiosSize) continue;
                        if (InstallBios(f) == null) break;
                    }
            }
            catch { }
        }
    }
}
