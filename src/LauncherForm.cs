/*
 * Builds the launcher window: a map scene fills the client area, and an options card on the left
 * and an update panel at the bottom right are laid over it. The controls take their starting
 * values from two ini files and write them back on close, before the game starts and after an
 * update. Play checks the ROM and BIOS through GameFiles, opens a file picker for any that is
 * missing, then starts the game and closes. The shared _busy flag keeps the update check, the
 * update itself and Play from overlapping. The check runs once when the window first appears and
 * again whenever the user asks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GTAAdvanceLauncher
{
    /// <summary>
    /// The window itself. Everything is laid out in 96-dpi units and scaled
    /// to the monitor's DPI.
    /// </summary>
    sealed class LauncherForm : Form
    {
        /// <summary>
        /// For example, at 144 dpi _scale is 1.5, so P(960) is 1440 pixels.
        /// </summary>
        private readonly float _scale;       // DPI scale this window was laid out at
        /// <summary>
        /// Rounds to the nearest pixel with banker's rounding: at _scale 1.25, P(3) is 3.75 and
        /// becomes 4, while P(2) is 2.5 and becomes 2.
        /// </summary>
        private int P(int v) { return (int)Math.Round(v * _scale); }   // logical → pixels

        private readonly MapScene _scene;

        /// <summary>
        /// gta_online.ini holds name and server, and gta_pc.ini holds fullscreen and smooth_motion.
        /// Both are read here, before the constructor runs, so their values seed the controls.
        /// </summary>
        private readonly IniFile _online = new IniFile("gta_online.ini");
        private readonly IniFile _pc     = new IniFile("gta_pc.ini");

        private readonly Panel _card;

        private readonly Label    _romState, _biosState;
        private readonly Label    _versionLabel, _updateState;
        private readonly Panel    _updateBox;
        private readonly TextBox  _name, _server;
        private readonly ComboBox _screen;
        private readonly CheckBox _smooth;
        private readonly Button   _play, _check, _update;
        private readonly ProgressBar _progress;

        /// <summary>
        /// The release found by the last check. It is null until a check succeeds, or when no build
        /// is published, and ApplyUpdate does nothing while it is null.
        /// </summary>
        private Updater.Release _latest;
        /// <summary>
        /// Set while Check or ApplyUpdate is awaiting. Play, Check and ApplyUpdate all return at
        /// once while it is set, because a click can arrive during an await.
        /// </summary>
        private bool _busy;

        public LauncherForm()
        {
            // Every coordinate in this file is in logical (96-dpi) units,
            // turned into pixels by P().
            using (var probe = CreateGraphics()) _scale = probe.DpiX / 96f;
            // Sizes are already multiplied by _scale, so automatic form scaling is turned off to
            // keep them from being scaled twice.
            AutoScaleMode = AutoScaleMode.None;

            Text = "GTA Advance Online";
            // no maximize, no drag-resize
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // 960 by 620 logical units, which is 1440 by 930 pixels at 144 dpi.
            ClientSize = new Size(P(960), P(620));
            BackColor = Color.Black;
            Font = new Font("Segoe UI", 9.75f);
            // If no icon can be taken from the executable, the window keeps the default icon and
            // still opens.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The map is the background of the whole window.
            _scene = new MapScene(_scale) { Dock = DockStyle.Fill, PaintOver = PaintOver };
            Controls.Add(_scene);

            // The options card sits on the left, over the map.
            _card = new Panel
            {
                BackColor = Card,
                Location = new Point(P(28), P(188)),
                Size = new Size(P(400), P(410))
            };
            // Draws a 3-unit accent strip across the top of the card on every repaint of the card.
            _card.Paint += (s, e) =>
            {
                using (var b = new SolidBrush(Accent))
                    e.Graphics.FillRectangle(b, 0, 0, _card.Width, P(3));
            };
            _scene.Controls.Add(_card);

            Header(_card, "GAME FILES", 16);
            Caption(_card, "Cartridge ROM", 44);
            // The state labels start at x 128, the same column where AddText and the combo box are
            // placed, so values line up.
            _romState  = Caption(_card, "", 44, x: 128, w: 150);
            AddButton(_card, "Choose...", new Rectangle(300, 39, 82, 28), (s, e) => PickRom());
            Caption(_card, "GBA BIOS", 78);
            _biosState = Caption(_card, "", 78, x: 128, w: 150);
            AddButton(_card, "Choose...", new Rectangle(300, 73, 82, 28), (s, e) => PickBios());

            Header(_card, "ONLINE", 120);
            Caption(_card, "Your name", 148);
            _name = AddText(_card, 144, 15);
            _name.Text = _online.Get("name", "Player");
            Caption(_card, "Room server", 182);
            _server = AddText(_card, 178, 120);
            _server.Text = _online.Get("server", GameFiles.DefaultServer);

            Header(_card, "DISPLAY", 224);
            Caption(_card, "Screen", 252);
            _screen = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Field, ForeColor = Ink,
                Location = new Point(P(128), P(248)),
                Width = P(254)
            };
            _screen.Items.AddRange(new object[] { "Window", "Borderless fullscreen", "Exclusive fullscreen" });
            // The stored value is clamped into 0..2, so 7 selects Exclusive fullscreen and -1
            // selects Window. A missing or unparsable value gives 1, Borderless fullscreen.
            _screen.SelectedIndex = Math.Max(0, Math.Min(2, _pc.GetInt("fullscreen", 1)));
            _card.Controls.Add(_screen);
            // Any nonzero smooth_motion counts as on. A missing or unparsable value gives 1, so it
            // starts checked.
            _smooth = new CheckBox
            {
                Text = "Smooth motion",
                Checked = _pc.GetInt("smooth_motion", 1) != 0,
                ForeColor = Ink,
                BackColor = Card,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(P(18), P(282)),
                AutoSize = true
            };
            _card.Controls.Add(_smooth);
            var smoothHelp = Caption(_card, "Shows the steps between the game's 15 ticks a second. " +
                "Turning it off removes about 1/12 s of delay, which helps online.", 308, w: 364);
            smoothHelp.ForeColor = Dim;
            smoothHelp.Font = new Font("Segoe UI", 8.5f);
            smoothHelp.Height = P(36);

            _play = AddButton(_card, "PLAY", new Rectangle(18, 350, 364, 46), (s, e) => Play());
            _play.BackColor = Accent;
            _play.ForeColor = Color.Black;
            _play.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            _play.FlatAppearance.BorderColor = Accent;

            // update panel (bottom right)
            _updateBox = new Panel { BackColor = Card, Size = new Size(P(340), P(116)) };
            // Placed from the client size so the panel keeps a 28-unit right margin and a 22-unit
            // bottom margin. At 96 dpi that is x 960-340-28 = 592 and y 620-116-22 = 482.
            _updateBox.Location = new Point(ClientSize.Width - _updateBox.Width - P(28),
                                             ClientSize.Height - _updateBox.Height - P(22));
            _updateBox.Paint += (s, e) =>
            {
                using (var b = new SolidBrush(Accent))
                    e.Graphics.FillRectangle(b, 0, 0, _updateBox.Width, P(3));
            };
            _scene.Controls.Add(_updateBox);
            var localVersion = Updater.LocalVersion;
            // A null LocalVersion is shown as an own build. Check also uses it to choose between
            // "Latest build" and "Update available".
            _versionLabel = Caption(_updateBox, localVersion == null
                ? "Version: own build" : "Version " + localVersion, 14, x: 16, w: 310);
            _versionLabel.Font = new Font("Segoe UI Semibold", 10f);
            _updateState = Caption(_updateBox, "", 38, x: 16, w: 310);
            _updateState.ForeColor = Dim;
            _updateState.Height = P(36);
            // Covers part of the same area as _updateState, and ApplyUpdate shows one or the
            // other. Maximum 1000 lets a 0..1 fraction be shown in steps of 0.1%.
            _progress = new ProgressBar
            {
                Location = new Point(P(16), P(44)), Size = new Size(P(308), P(16)),
                Visible = false, Maximum = 1000
            };
            _updateBox.Controls.Add(_progress);
            _check  = AddButton(_updateBox, "Check for updates", new Rectangle(16, 76, 150, 28),
                                async (s, e) => await Check(askUser: true));
            _update = AddButton(_updateBox, "Update", new Rectangle(174, 76, 150, 28),
                                async (s, e) => await ApplyUpdate());
            // Stays disabled until Check finds a newer release.
            _update.Enabled = false;

            RefreshFiles();
            // The check starts once the window is visible. askUser false keeps a failure message
            // short, without the exception text.
            Shown += async (s, e) => { _scene.Start(); await Check(askUser: false); };
            // Saves on every close, including the Close calls after the game or a new launcher has
            // been started.
            FormClosing += (s, e) => SaveSettings();
        }

        // ── small builders ──────────────────────────────────────────────
        private Label Header(Control parent, string text, int y)
        {
            var l = Caption(parent, text, y, w: 110);
            l.ForeColor = Accent;
            l.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            return l;
        }

        private Label Caption(Control parent, string text, int y, int x = 18, int w = 110)
        {
            // The label copies the parent's back color, so the parent's color must be set before
            // Caption is called for it.
            var l = new Label
            {
                Text = text,
                Location = new Point(P(x), P(y)),
                Size = new Size(P(w), P(22)),
                ForeColor = Ink,
                BackColor = parent.BackColor
            };
            parent.Controls.Add(l);
            return l;
        }

        private TextBox AddText(Control parent, int y, int max)
        {
            var t = new TextBox
            {
                Location = new Point(P(128), P(y)),
                Width = P(254),
                MaxLength = max,
                BackColor = Field,
                ForeColor = Ink,
                BorderStyle = BorderStyle.FixedSingle
            };
            parent.Controls.Add(t);
            return t;
        }

        private Button AddButton(Control parent, string text, Rectangle at, EventHandler click)
        {
            var b = new Button
            {
                Text = text,
                Location = new Point(P(at.X), P(at.Y)),
                Size = new Size(P(at.Width), P(at.Height)),
                FlatStyle = FlatStyle.Flat,
                BackColor = Field,
                ForeColor = Ink,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 86);
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>Drawn over the map: the logo and the map credit.</summary>
        private void PaintOver(Graphics g)
        {
            // With no logo, only the credit text is drawn.
            if (_scene.Logo != null)
                g.DrawImage(_scene.Logo, new Rectangle(P(40), P(8), P(172), P(176)));
            using (var f = new Font("Segoe UI", 8.5f))
            {
                var credit = "Map by meldetra";
                var size = g.MeasureString(credit, f);
                // Right-aligned to the same 28-unit margin as the update panel and placed 6 units
                // above its top edge.
                float cx = ClientSize.Width - P(28) - size.Width;
                float cy = _updateBox.Top - size.Height - P(6);
                // A black copy offset one pixel down and right is drawn first, then the light text
                // over it, to give the text a drop shadow.
                using (var shadow = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                    g.DrawString(credit, f, shadow, cx + 1, cy + 1);
                using (var ink = new SolidBrush(Color.FromArgb(220, Ink)))
                    g.DrawString(credit, f, ink, cx, cy);
            }
        }

        private void RefreshFiles()
        {
            // Each call hashes both files in full. The labels are refreshed at startup and after
            // every pick.
            bool rom = GameFiles.RomReady(), bios = GameFiles.BiosReady();
            _romState.Text = rom ? "Ready" : "Not chosen yet";
            _romState.ForeColor = rom ? Good : Bad;
            _biosState.Text = bios ? "Ready" : "Not chosen yet";
            _biosState.ForeColor = bios ? Good : Bad;
        }

        private bool PickRom()
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "Choose your Grand Theft Auto Advance (USA) cartridge dump",
                Filter = "GBA ROM (*.gba;*.zip)|*.gba;*.zip|All files (*.*)|*.*"
            })
            {
                // A cancelled dialog returns false, so Play stops without starting the game.
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                var error = GameFiles.InstallRom(dlg.FileName);
                // Refreshed before any warning is shown, so the labels match the folder whether or
                // not the install worked.
                RefreshFiles();
                if (error != null)
                    MessageBox.Show(this, error, "Cartridge ROM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return error == null;
            }
        }

        private bool PickBios()
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "Choose your GBA BIOS dump (gba_bios.bin)",
                Filter = "GBA BIOS (*.bin)|*.bin|All files (*.*)|*.*"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                var error = GameFiles.InstallBios(dlg.FileName);
                RefreshFiles();
                if (error != null)
                    MessageBox.Show(this, error, "GBA BIOS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return error == null;
            }
        }

        private void SaveSettings()
        {
            // Keeps only printable ASCII, codes 32 to 126, so "Zoë " is stored as "Zo". A name
            // that is empty after trimming is stored as Player. The text box itself is left
            // unchanged.
            var name = new string(_name.Text.Where(c => c >= 32 && c < 127).ToArray()).Trim();
            _online.Set("name", name.Length > 0 ? name : "Player");
            var server = _server.Text.Trim();
            _online.Set("server", server.Length > 0 ? server : GameFiles.DefaultServer);
            _online.Save();
            // The index is always 0 to 2, because the list is drop-down only and an item is
            // selected in the constructor.
            _pc.Set("fullscreen", _screen.SelectedIndex.ToString());
            _pc.Set("smooth_motion", _smooth.Checked ? "1" : "0");
            _pc.Save();
        }

        private static bool GameRunning()
        {
            // Compared by full path, so a copy of the game running from another folder does not
            // block the update.
            var exe = Path.GetFullPath(Path.Combine(GameFiles.Dir, GameFiles.GameExe));
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameFiles.GameExe)))
            {
                // If the module path cannot be read, the process counts as running, so the update
                // is refused rather than risking files in use.
                try { if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true; }
            }
            return false;
        }

        private void Play()
        {
            if (_busy) return;
            // A picker opens only for a file that is not ready, first the ROM and then the BIOS. A
            // cancelled or failed pick ends Play.
            if (!GameFiles.RomReady() && !PickRom()) return;
            if (!GameFiles.BiosReady() && !PickBios()) return;
            var exe = Path.Combine(GameFiles.Dir, GameFiles.GameExe);
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, "The game is missing from this folder (" + GameFiles.GameExe +
                    "). Press Update to download it.", "GTA Advance", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Saved before the start, so the game reads the current choices when it launches.
            SaveSettings();
            try
            {
                // Started directly, without the shell, in the launcher's folder, where the ROM,
                // BIOS and ini files are stored.
                Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = GameFiles.Dir,
                    UseShellExecute = false
                });
                // The launcher closes only after Start has returned. If Start throws, the window
                // stays open and shows the error.
                Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Could not start the game: " + e.Message, "GTA Advance",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task Check(bool askUser)
        {
            if (_busy) return;
            // Only the check button is disabled. Play stays clickable but returns while _busy is
            // set.
            _busy = true; _check.Enabled = false;
            _updateState.Text = "Checking for updates...";
            try
            {
                _latest = await Updater.LatestAsync();
                if (_latest == null)
                {
                    _updateState.Text = "No builds have been published yet.";
                }
                else if (Updater.IsNewer(_latest))
                {
                    _updateState.Text = (Updater.LocalVersion == null ? "Latest build: " : "Update available: ")
                                        + _latest.Tag;
                    _updateState.ForeColor = Accent;
                    _update.Enabled = true;
                    _update.Text = "Update to " + _latest.Tag;
                    _update.BackColor = Accent;
                    _update.ForeColor = Color.Black;
                }
                else
                {
                    _updateState.Text = "Up to date.";
                    _updateState.ForeColor = Dim;
                }
            }
            catch (Exception e)
            {
                // A check the user asked for shows the exception text. The automatic check at
                // startup shows only a short sentence.
                _updateState.Text = "Could not check for updates" + (askUser ? ": " + e.Message : ".");
                _updateState.ForeColor = Dim;
            }
            finally { _busy = false; _check.Enabled = true; }
        }

        private async Task ApplyUpdate()
        {
            // Needs a release from an earlier successful check.
            if (_busy || _latest == null) return;
            // Checked before anything changes, so refusing here leaves the buttons and panel as
            // they were.
            if (GameRunning())
            {
                MessageBox.Show(this, "Close the game first, then press Update again.", "Update",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // All three buttons are disabled. The finally block turns Play and Check back on, but
            // Update only comes back on after a failure, or after a later check finds something
            // newer.
            _busy = true; _update.Enabled = _play.Enabled = _check.Enabled = false;
            _updateState.Visible = false;
            _progress.Visible = true; _progress.Value = 0;
            try
            {
                // Progress created on the UI thread posts its callbacks back to it, so the bar can
                // be set directly. v is clamped to 0..1, so 0.4567 becomes 456.
                var progress = new Progress<double>(v =>
                    _progress.Value = (int)(Math.Max(0, Math.Min(1, v)) * 1000));
                // True means the new launcher is started and this window closes. False means this
                // window stays open and shows the new version.
                var relaunch = await Updater.ApplyAsync(_latest, progress);
                SaveSettings();
                if (relaunch)
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(GameFiles.Dir, "GTAAdvanceLauncher.exe"))
                    { WorkingDirectory = GameFiles.Dir, UseShellExecute = false });
                    Close();
                }
                else
                {
                    _progress.Visible = false;
                    _updateState.Visible = true;
                    // The local version is read again after the update, and the release tag is
                    // shown if it is still unknown.
                    _versionLabel.Text = "Version " + (Updater.LocalVersion ?? _latest.Tag);
                    _updateState.Text = "Updated to " + _latest.Tag + ".";
                    _updateState.ForeColor = Good;
                    _update.Text = "Update"; _update.BackColor = Field; _update.ForeColor = Ink;
                }
            }
            catch (Exception e)
            {
                _progress.Visible = false;
                _updateState.Visible = true;
                _updateState.Text = "Update failed: " + e.Message;
                _updateState.ForeColor = Bad;
                // Turned back on so the user can retry without checking again, since _latest is
                // still set.
                _update.Enabled = true;
            }
            finally { _busy = false; _play.Enabled = _check.Enabled = true; }
        }

        /// <summary>
        /// The palette used by every control. Accent marks headers, the top strips and the buttons
        /// to press, while Good and Bad color the file states and update results.
        /// </summary>
        static readonly Color Accent = Color.FromArgb(248, 208, 16);
        static readonly Color Card   = Color.FromArgb(16, 16, 20);
        static readonly Color Field  = Color.FromArgb(34, 34, 40);
        static readonly Color Ink    = Color.FromArgb(236, 234, 226);
        static readonly Color Dim    = Color.FromArgb(160, 160, 152);
        static readonly Color Good   = Color.FromArgb(120, 210, 110);
        static readonly Color Bad    = Color.FromArgb(240, 110, 90);
    }
}
