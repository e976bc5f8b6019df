/*
 * Checks that MapScene paints its background and then the PaintOver callback on top of it. It also
 * checks that the scene stays still until Start and keeps invalidating itself afterwards. Messages
 * are pumped by hand, so no application loop needs to run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

// Every test works in the one folder GameFiles.Dir, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GTAAdvanceLauncher.Tests
{
    public class MapSceneTests
    {
        [Fact]
        public void PaintsTheMapThenPaintOverAndMovesOnceStarted()
        {
            using (var form = new Form { ClientSize = new Size(200, 100) })
            using (var scene = new MapScene(1f) { Dock = DockStyle.Fill })
            using (var bmp = new Bitmap(200, 100))
            {
                form.Controls.Add(scene);
                scene.PaintOver = g => g.FillRectangle(Brushes.Red, 0, 0, 10, 10);
                scene.DrawToBitmap(bmp, new Rectangle(0, 0, 200, 100));
                // The centre pixel lies away from the red square, so it shows the scene's own
                // background colour.
                Assert.Equal(Color.FromArgb(38, 48, 44).ToArgb(), bmp.GetPixel(100, 50).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(5, 5).ToArgb());

                form.Show();
                Pump(200);
                int steps = 0;
                // Counting starts only after a 200 ms settle, so the first paint after Show is not
                // mistaken for motion.
                scene.Invalidated += (s, e) => steps++;
                Pump(300);
                Assert.Equal(0, steps);
                scene.Start();
                Pump(300);
                // More than one invalidation in 300 ms means repeated redraws rather than a single
                // repaint.
                Assert.True(steps > 1);
            }
        }

        private static void Pump(int ms)
        {
            // Spins on Application.DoEvents for the given milliseconds, so timer and paint
            // messages are handled on this thread.
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms) Application.DoEvents();
        }
    }
}
