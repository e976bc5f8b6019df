using System;
using System.Drawing;
using System.Windows.Forms;

namespace GTAAdvanceLauncher
{
    /// <summary>
    /// The map behind the whole window. It stands still until Start, then pans slowly to and fro
    /// across the map.
    /// </summary>
    sealed class MapScene : Control
    {
        private readonly float _scale; // DPI scale, as in LauncherForm
        private readonly Image _map = Art("map.png");
        private readonly Timer _timer = new Timer { Interval = 33 };
        private float _pan;          // pixels from the map's left edge
        private int _dir = 1;

        /// <summary>Drawn by the window over the map on every paint.</summary>
        public Action<Graphics> PaintOver;

        /// <summary>May be null; the window then draws no logo.</summary>
        public Image Logo { get; private set; }

        public MapScene(float scale)
        {
            _scale = scale;
            Logo = Art("logo.png");
            // Double-buffered, so the pan does not flicker. Invalidate leaves the children alone,
            // so the card and the update panel are not redrawn on every step.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            _timer.Tick += (s, e) =>
            {
                // Half a logical unit a step, about 15 a second; it turns at either edge.
                float spare = MapSize().Width - Width;
                _pan += _dir * 0.5f * _scale;
                if (_pan >= spare || _pan <= 0) { _pan = Math.Max(0, Math.Min(spare, _pan)); _dir = -_dir; }
                Invalidate();
            };
        }

        public void Start() { _timer.Start(); }

        /// <summary>The map at its 96-dpi size times the scale, but never smaller than the scene.</summary>
        private SizeF MapSize()
        {
            float zoom = Math.Max(_scale, Math.Max((float)Width / _map.Width, (float)Height / _map.Height));
            return new SizeF(_map.Width * zoom, _map.Height * zoom);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var size = MapSize();
            // Centred top to bottom; the pan moves it left and right.
            e.Graphics.DrawImage(_map, -_pan, (Height - size.Height) / 2, size.Width, size.Height);
            if (PaintOver != null) PaintOver(e.Graphics);
            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        private static Image Art(string name)
        {
            var stream = typeof(MapScene).Assembly.GetManifestResourceStream(name);
            // GDI+ reads the image from the stream as long as it lives, so the stream stays open.
            return stream == null ? null : Image.FromStream(stream);
        }
    }
}
