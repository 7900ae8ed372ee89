// Stand-in for the CAD host's palette window (Gssoft.Gscad.Windows.PaletteSet): a tool window owned
// by the host's main window, docked to its right edge or floating. Its properties menu (the
// button on its title strip) is how a user docks it here: dock right, float, auto-hide on/off.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Gssoft.Gscad.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    [Flags]
    public enum PaletteSetStyles { NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, ShowTabForSingle = 64 }

    public class PaletteSet
    {
        const int PASEK = 24;   // szerokosc zwinietej palety
        private readonly Form _okno;
        private readonly Panel _tytul;
        private DockSides _dock = DockSides.None;
        private bool _zwinieta;
        private Size _przedZwinieciem;
        private Rectangle _plywajace;   // polozenie i rozmiar przed zadokowaniem

        /// <summary>
        /// toolId is ignored here. The CAD PaletteSet uses it as the key under which the palette's
        /// size, position and dock state are saved.
        /// </summary>
        public PaletteSet(string name, Guid toolId)
        {
            Name = name;
            _okno = new Form
            {
                Text = name, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual, Size = new Size(300, 400),
            };
            foreach (Form f in Application.OpenForms) { if (!(f.Tag is PaletteSet)) { _okno.Owner = f; break; } }
            // nowa paleta przy prawej krawedzi okna glownego, pod wstazka
            if (_okno.Owner != null) _okno.Location = new Point(Math.Max(0, _okno.Owner.Right - 940), _okno.Owner.Top + 90);
            _okno.Tag = this;
            _okno.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; _okno.Hide(); } };
            _tytul = new Panel { Dock = DockStyle.Top, Height = 20 };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Dokuj po prawej", null, (s, e) => Dock = DockSides.Right);
            menu.Items.Add("Pływające", null, (s, e) => Dock = DockSides.None);
            menu.Items.Add("Auto-ukrywanie", null, (s, e) => { AutoRollUp = !AutoRollUp; RolledUp = AutoRollUp; });
            var przycisk = new Button { Text = "...", Dock = DockStyle.Left, Width = 28, FlatStyle = FlatStyle.Flat };
            przycisk.Click += (s, e) => menu.Show(przycisk, new Point(0, przycisk.Height));
            _tytul.Controls.Add(new Label { Text = name, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            _tytul.Controls.Add(przycisk);
            _okno.Controls.Add(_tytul);
        }

        public string Name { get; }
        /// <summary>
        /// Of the style flags, only ShowPropertiesMenu has an effect (it shows the title strip). In
        /// the CAD class the other flags change the title bar's buttons.
        /// </summary>
        public PaletteSetStyles Style { get => _styl; set { _styl = value; _tytul.Visible = (value & PaletteSetStyles.ShowPropertiesMenu) != 0; } }
        private PaletteSetStyles _styl;
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
        /// <summary>
        /// Always false here, whereas the CAD class reports whether the palette is actually
        /// anchored.
        /// </summary>
        public bool Anchored => false;
        public bool AutoRollUp { get; set; }
        public FormWindowState WindowState => _okno.WindowState;
        public Size MinimumSize { get => _okno.MinimumSize; set => _okno.MinimumSize = value; }
        public Size Size { get => _okno.Size; set => _okno.Size = value; }
        public Point Location { get => _okno.Location; set => _okno.Location = value; }
        public bool Visible { get => _okno.Visible; set { if (value) _okno.Show(); else _okno.Hide(); } }

        public event EventHandler PaletteSetTitleBarLocationChange;

        /// <summary>
        /// Each added control fills the window, so a later Add covers the earlier one. The CAD
        /// PaletteSet puts each added control on its own tab.
        /// </summary>
        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            _okno.Controls.Add(control);
            control.BringToFront();
        }

        public DockSides Dock
        {
            get => _dock;
            set
            {
                // Strona spoza DockEnabled nie jest przyjmowana.
                if (value != DockSides.None && (DockEnabled & value) == 0) return;
                if (_dock == DockSides.None && value != DockSides.None) _plywajace = _okno.Bounds;
                else if (_dock != DockSides.None && value == DockSides.None && !_plywajace.IsEmpty) _okno.Bounds = _plywajace;
                _dock = value;
                // Only Right docking moves the window. Left, Top and Bottom are stored but leave
                // the window where it is, unlike the CAD class, which docks it to that side.
                if (value == DockSides.Right) RecalculateDockSiteLayout();
                PaletteSetTitleBarLocationChange?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Rolled up: only a narrow strip shows; unrolled: the size it had.</summary>
        public bool RolledUp
        {
            get => _zwinieta;
            set
            {
                if (value == _zwinieta) return;
                _zwinieta = value;
                if (value) { _przedZwinieciem = _okno.Size; _okno.MinimumSize = Size.Empty; _okno.Size = new Size(PASEK, _okno.Height); }
                else _okno.Size = _przedZwinieciem;
                RecalculateDockSiteLayout();
            }
        }

        /// <summary>Docked right: against the main window's right edge, at its height.</summary>
        public void RecalculateDockSiteLayout()
        {
            if (_dock != DockSides.Right) return;
            Rectangle gs = _okno.Owner != null ? _okno.Owner.Bounds : Screen.PrimaryScreen.WorkingArea;
            _okno.Bounds = new Rectangle(gs.Right - _okno.Width, gs.Top, _okno.Width, gs.Height);
        }
    }
}
