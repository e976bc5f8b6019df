/*
 * Runs Updater against a ReleaseFeed built from a temp folder. The tests cover finding the newest
 * build, installing its files into GameFiles.Dir with progress, replacing the running launcher,
 * and failing when no feed answers. Feed clears version.txt, so each test starts with no local
 * version. LatestAsync, IsNewer and ApplyAsync are called in that order, against a feed that
 * exists only inside its using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace GTAAdvanceLauncher.Tests
{
    public class UpdaterTests
    {
        // The port of UpdateFeed in this project's App.config.
        private const int Port = 27890;

        /// <summary>
        /// Progress may be reported off the test thread, so Add runs under a lock on the list
        /// itself.
        /// </summary>
        private sealed class Reports : List<double>, IProgress<double>
        {
            public void Report(double v) { lock (this) Add(v); }
        }

        /// <summary>A feed folder holding one build, TAG.zip, with the given files.</summary>
        private static string Feed(string tag, Dictionary<string, byte[]> files)
        {
            // A fresh GUID-named folder for each call keeps the builds of different tests apart.
            var folder = Path.Combine(Path.GetTempPath(), "feed-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A null tag leaves the folder empty, which is how the empty-feed case is built.
            if (tag != null)
                using (var zip = ZipFile.Open(Path.Combine(folder, tag + ".zip"), ZipArchiveMode.Create))
                    foreach (var f in files)
                        using (var s = zip.CreateEntry(f.Key).Open())
                            s.Write(f.Value, 0, f.Value.Length);
            File.Delete(Path.Combine(GameFiles.Dir, "version.txt"));
            return folder;
        }

        [Fact]
        public async Task ChecksAndInstallsTheNewestBuild()
        {
            // Seeded random bytes make the payload repeatable and let the installed file be
            // compared byte for byte.
            var game = new byte[300000];
            new Random(1).NextBytes(game);
            var folder = Feed("v2", new Dictionary<string, byte[]>
            {
                { GameFiles.GameExe, game }, { "data/map.txt", new byte[] { 1, 2, 3 } }
            });
            using (new ReleaseFeed(folder, Port))
            {
                var release = await Updater.LatestAsync();
                Assert.Equal("v2", release.Tag);
                Assert.Null(Updater.LocalVersion);
                Assert.True(Updater.IsNewer(release));

                var progress = new Reports();
                // False means the build did not contain the launcher, so no relaunch is requested.
                // The nested data/map.txt entry must land in a data subfolder.
                Assert.False(await Updater.ApplyAsync(release, progress));
                Assert.Equal(game, File.ReadAllBytes(Path.Combine(GameFiles.Dir, GameFiles.GameExe)));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(GameFiles.Dir, "data", "map.txt")));
                Assert.True(progress.Count > 1);
                // The last report is exactly 1, the finished state.
                Assert.Equal(1, progress[progress.Count - 1]);
                Assert.Equal("v2", Updater.LocalVersion);
                Assert.False(Updater.IsNewer(release));
            }
        }

        [Fact]
        public async Task ABuildHoldingTheLauncherMovesTheRunningOneAsideAndRelaunches()
        {
            // The running launcher's own bytes become the new build, so both the moved-aside .old
            // copy and the replacement can be compared against them.
            var exe = Path.Combine(GameFiles.Dir, "GTAAdvanceLauncher.exe");
            var launcher = File.ReadAllBytes(exe);
            using (new ReleaseFeed(Feed("v3", new Dictionary<string, byte[]> { { "GTAAdvanceLauncher.exe", launcher } }), Port))
                Assert.True(await Updater.ApplyAsync(await Updater.LatestAsync(), new Reports()));
            Assert.Equal(launcher, File.ReadAllBytes(exe + ".old"));
            Assert.Equal(launcher, File.ReadAllBytes(exe));
            // Removing the .old copy keeps the next run from finding a leftover file.
            File.Delete(exe + ".old");
        }

        [Fact]
        public async Task AnEmptyFeedGivesNullAndAnUnreachableOneThrows()
        {
            using (new ReleaseFeed(Feed(null, null), Port))
                Assert.Null(await Updater.LatestAsync());
            // The feed was disposed at the end of the using block, so nothing answers on Port and
            // the call must fail instead of returning null.
            await Assert.ThrowsAnyAsync<Exception>(() => Updater.LatestAsync());
        }
    }
}
