// Stand-in for the CAD host program's main window: the active drawing's name, a ribbon strip
// (visible tabs and the active tab's buttons), the command history and a command line.
using System;
using System.Drawing;
using System.Windows.Forms;
using Gssoft.Gscad.Ribbon;
using Gssoft.Windows;
using App = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace GscadHost
{
    public class OknoGlowne : Form
    {
        private readonly Label _rysunek = new Label { Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
        private readonly FlowLayoutPanel _karty = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(230, 233, 238) };
        private readonly FlowLayoutPanel _przyciski = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(245, 246, 248) };
        private readonly TextBox _historia = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f) };
        private readonly TextBox _linia = new TextBox { Dock = DockStyle.Bottom, Font = new Font(FontFamily.GenericMonospace, 10f) };
        private readonly Timer _idle = new Timer { Interval = 100 };

        public OknoGlowne()
        {
            Text = "Program CAD (zastępstwo)";
            Size = new Size(1400, 900);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(0, 0);
            Controls.Add(_historia);
            Controls.Add(_linia);
            Controls.Add(_przyciski);
            Controls.Add(_karty);
            Controls.Add(_rysunek);
            foreach (string l in Host.Historia) _historia.AppendText(l + Environment.NewLine);
            Host.NowaLinia += l => _historia.AppendText(l + Environment.NewLine);
            _linia.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                Host.Wyslij(_linia.Text);
                _linia.Clear();
            };
            RibbonControl.Changed += (s, e) => Wstazka();
            // Queued text runs, and Application.Idle is raised, on every 100 ms timer tick rather
            // than when the message queue runs empty as in the CAD program.
            _idle.Tick += (s, e) => { Host.Bezczynnosc(); Odswiez(); };
            _idle.Start();
            Wstazka();
        }

        private void Odswiez()
        {
            string n = "Rysunek: " + (App.DocumentManager.MdiActiveDocument?.Name ?? "(brak)");
            if (_rysunek.Text != n) _rysunek.Text = n;
        }

        private void Wstazka()
        {
            RibbonControl rc = RibbonServices.RibbonPaletteSet?.RibbonControl;
            if (rc == null) return;
            _karty.Controls.Clear();
            _przyciski.Controls.Clear();
            foreach (RibbonTab t in rc.Tabs)
            {
                if (!t.IsVisible) continue;
                var b = new Button { Text = t.Title, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = t == rc.ActiveTab ? Color.White : _karty.BackColor };
                RibbonTab karta = t;
                b.Click += (s, e) => rc.ActiveTab = karta;
                _karty.Controls.Add(b);
            }
            if (rc.ActiveTab == null) return;
            // Only RibbonButton items are shown, whether at the top level or inside a row panel.
            // Other item kinds and panel titles are left out, unlike the CAD ribbon.
            foreach (RibbonPanel p in rc.ActiveTab.Panels)
                if (p.Source != null)
                    foreach (RibbonItem it in p.Source.Items)
                        foreach (RibbonItem el in it is RibbonRowPanel r ? (System.Collections.IEnumerable)r.Items : new[] { it })
                            if (el is RibbonButton rb)
                            {
                                var b = new Button { Text = rb.Text ?? rb.Id, AutoSize = true };
                                b.Click += (s, e) => { if (rb.CommandHandler != null && rb.CommandHandler.CanExecute(rb)) rb.CommandHandler.Execute(rb); };
                                _przyciski.Controls.Add(b);
                            }
        }
    }
}
