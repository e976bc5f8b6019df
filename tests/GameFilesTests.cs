/*
 * Checks that GameFiles refuses a wrong ROM, a wrong BIOS and wrong loose files, and that a
 * refusal installs nothing. Each install call returns an error string instead of throwing, and the
 * tests check its opening, its ending or its whole text. The installed path is deleted first, so a
 * later File.Exists check shows that the refused input was never copied.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace GTAAdvanceLauncher.Tests
{
    public class GameFilesTests
    {
        /// <summary>
        /// Writes the bytes to a fixed name in the temp folder, overwriting any file left there
        /// earlier, and returns that path for the install calls.
        /// </summary>
        private static string Temp(string name, byte[] bytes)
        {
            var path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void RomThatIsNotTheCartridgeIsRefused()
        {
            // With the installed ROM cleared first, the final File.Exists check proves that none
            // of the three refusals below wrote one.
            File.Delete(GameFiles.RomPath);
            var wrong = new byte[1024];
            var error = GameFiles.InstallRom(Temp("wrong.gba", wrong));
            Assert.StartsWith("That is not the cartridge", error);
            // The message names the hash of the file that was given, so it must end with this
            // block's own SHA-1.
            Assert.EndsWith("has SHA-1 " + GameFiles.Sha1(wrong) + ".", error);

            var zip = Path.Combine(Path.GetTempPath(), "nogba.zip");
            // ZipFile.Open in Create mode fails if the archive already exists, so a copy left from
            // an earlier run is removed first.
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                archive.CreateEntry("readme.txt");
            Assert.Equal("There is no .gba file in that archive.", GameFiles.InstallRom(zip));

            // A path that nothing was written to yields a read-error message, not an exception.
            Assert.StartsWith("Could not read the file: ", GameFiles.InstallRom(Path.Combine(Path.GetTempPath(), "missing.gba")));
            Assert.False(File.Exists(GameFiles.RomPath));
        }

        [Fact]
        public void BiosOfWrongSizeOrHashIsRefused()
        {
            File.Delete(GameFiles.BiosPath);
            // Length is checked before the hash, so a 100-byte file is refused on its size alone.
            Assert.Equal("A GBA BIOS dump is exactly 16384 bytes; that file has 100.",
                GameFiles.InstallBios(Temp("short.bin", new byte[100])));
            // A file of exactly BiosSize bytes passes the length check and reaches the hash
            // comparison; the message quotes the expected hash.
            Assert.Equal("That BIOS dump is not the one the game expects (SHA-1 " + GameFiles.BiosSha1 + ").",
                GameFiles.InstallBios(Temp("zeros.bin", new byte[GameFiles.BiosSize])));
            Assert.False(File.Exists(GameFiles.BiosPath));
        }

        [Fact]
        public void WrongLooseFilesAreNotAdopted()
        {
            var gba = Path.Combine(GameFiles.Dir, "loose.gba");
            var bin = Path.Combine(GameFiles.Dir, "loose.bin");
            File.WriteAllBytes(gba, new byte[1024]);
            File.WriteAllBytes(bin, new byte[GameFiles.BiosSize]);
            try
            {
                GameFiles.AdoptLooseFiles();
                Assert.False(GameFiles.RomReady());
                Assert.False(GameFiles.BiosReady());
            }
            finally { File.Delete(gba); File.Delete(bin); }
        }
    }
}
