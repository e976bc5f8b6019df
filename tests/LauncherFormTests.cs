/*
 * Round-trips the two ini files through LauncherForm: values in the files appear in its controls
 * when it opens, and edits are written back when it closes. The checks depend on control order,
 * since the first TextBox found holds the name and the second the server.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GTAAdvanceLauncher.Tests
{
    public class LauncherFormTests
    {
        /// <summary>
        /// Walks the control tree depth-first, each parent before its children, so the TextBox
        /// order follows the order of each Controls collection.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var child in All(c)) yield return child;
            }
        }

        [Fact]
        public void ShowsTheIniValuesAndWritesThemBackOnClosing()
        {
            var online = Path.Combine(GameFiles.Dir, "gta_online.ini");
            var pc = Path.Combine(GameFiles.Dir, "gta_pc.ini");
            // The spaces around the server's equals sign must be tolerated, and the relay line,
            // which no control shows, must survive the save unchanged.
            File.WriteAllLines(online, new[] { "name=Ann", "server = rooms.test:1234", "relay=keep me" });
            File.WriteAllLines(pc, new[] { "fullscreen=2", "smooth_motion=0" });

            // As Main does it.
            GameFiles.AdoptLooseFiles();
            using (var form = new LauncherForm())
            {
                var texts = All(form).OfType<TextBox>().ToList();
                var screen = All(form).OfType<ComboBox>().Single();
                var smooth = All(form).OfType<CheckBox>().Single();
                Assert.Equal("Ann", texts[0].Text);
                Assert.Equal("rooms.test:1234", texts[1].Text);
                Assert.Equal(2, screen.SelectedIndex);
                Assert.False(smooth.Checked);

                // The asserted result is "Zo 7": the outer spaces are trimmed and the ë is
                // dropped. The blank server falls back to GameFiles.DefaultServer.
                texts[0].Text = " Zoë 7 ";
                texts[1].Text = " ";
                screen.SelectedIndex = 0;
                smooth.Checked = true;
                // Closing a shown form is what triggers the write-back checked below.
                form.Show();
                form.Close();
            }

            Assert.Equal(new[] { "name=Zo 7", "server=" + GameFiles.DefaultServer, "relay=keep me" },
                File.ReadAllLines(online));
            Assert.Equal(new[] { "fullscreen=0", "smooth_motion=1" }, File.ReadAllLines(pc));
        }
    }
}
