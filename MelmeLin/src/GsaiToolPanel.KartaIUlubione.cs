/*
 * Builds the tool cards in this panel and keeps the favorites list in step with them. Karta sizes
 * one card from the current DPI and adds its parts: a coloured stripe, the icon (or a letter
 * tile), the name, a star and flag pair, the description and the run button; hovering changes the
 * border colour through the card's Tag. Each star label stores its state and command in its Tag,
 * and OdswiezGwiazdki searches for that Tag to redraw every star for a command. Both methods that
 * change favorites save the list through Reg, rebuild the rail and then try to rebuild the ribbon,
 * scheduling a sync if that fails while the runtime is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Microsoft.Win32;

namespace MelmeLin
{
    public partial class GsaiToolPanel : UserControl
    {
        // jedna karta narzędzia.
        Control Karta(Tool t, Color kol, bool fav, int left, int top, int w)
        {
            // Scale factor for the current DPI. At 144 DPI sc is 1.5, so d(12) rounds 18 to 18
            // pixels and d(46) gives 69.
            float sc = DeviceDpi / 96f;
            Func<int, int> d = v => (int)Math.Round(v * sc);
            Font opFont = new System.Drawing.Font("Segoe UI", 8.5f);
            Font fT = new System.Drawing.Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold);
            Font fU = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold);
            // Measuring "Ag" gives one line's height including ascender and descender, which is
            // used for the title row and the glyph size.
            int tN = TextRenderer.MeasureText("Ag", fT).Height;
            int tU = TextRenderer.MeasureText("Ag", fU).Height + d(10);
            int pad = d(12), ikS = d(46), dl = d(10);
            int topN = dl + tN + d(4);
            // The large proposed size stops extra wrapping, so opH is exactly three description
            // lines plus a small margin.
            int opH = TextRenderer.MeasureText("Ag\nAg\nAg", opFont, new Size(4096, 4096), TextFormatFlags.WordBreak).Height + d(2);
            int przyciskTop = topN + opH + d(8);
            // The card is as tall as the text column or the icon with padding, whichever is
            // larger; at 96 DPI the icon side alone needs 12+46+12 = 70.
            int wysokosc = Math.Max(przyciskTop + tU + d(10), pad + ikS + pad);

            var karta = new DbPanel { Left = left, Top = top, Width = w, Height = wysokosc, BackColor = _m.Card };
            karta.Paint += (s, e) => {
                // A blue border means the pointer is over the card (Tag "on"); otherwise the
                // normal border colour is used.
                using (var pen = new Pen((karta.Tag as string) == "on" ? _m.Blue : _m.Bd))
                    e.Graphics.DrawRectangle(pen, 0, 0, karta.Width - 1, karta.Height - 1);
            };
            // The stripe starts at 1,1 so the one-pixel border drawn in Paint stays visible.
            karta.Controls.Add(new DbPanel { Left = 1, Top = 1, Width = d(4), Height = wysokosc - 2, BackColor = kol });

            var img = Ikona(t.Command);
            // The letter comes from the name, or from the command when the name is empty, and is
            // upper-cased for the fallback tile.
            string litera = (t.Nazwa.Length > 0 ? t.Nazwa : t.Command).Substring(0, 1).ToUpperInvariant();
            var ico = new DbPanel { Left = pad, Top = pad, Width = ikS, Height = ikS, BackColor = _m.Card };
            ico.Paint += (s, e) => {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                int n = ico.ClientSize.Width;
                bool narysowana = false;
                // If the image cannot be drawn, the error is swallowed and the coloured letter
                // tile below is drawn instead.
                if (img != null) { try { e.Graphics.DrawImage(img, 0, 0, n, n); narysowana = true; } catch { } }
                if (!narysowana) {
                    using (var br = new SolidBrush(kol)) e.Graphics.FillRectangle(br, 0, 0, n, n);
                    using (var fl = new System.Drawing.Font("Segoe UI Semibold", 18f, System.Drawing.FontStyle.Bold))
                    using (var bw = new SolidBrush(System.Drawing.Color.White))
                    using (var sfl = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        e.Graphics.DrawString(litera, fl, bw, new RectangleF(0, 0, n, n), sfl);
                }
            };
            karta.Controls.Add(ico);

            // prawa kolumna: flaga | odstęp | gwiazdka | odstęp
            int tx = pad + ikS + d(10);
            int glif = tN;
            // Glyphs are placed from right to left. With tN=19 and w=300, odst=6, so the star is
            // at x=275 and the flag at x=250.
            int odst = Math.Max(6, tN / 3);
            int xD = w - odst - glif;
            int xG = xD - odst - glif;

            // The title stops one gap before the flag and is never narrower than 20 pixels.
            var label = new Label {
                Left = tx, Top = dl, Width = Math.Max(20, xG - odst - tx), Height = tN,
                ForeColor = _m.Ink, BackColor = _m.Card, Font = fT,
                Text = t.Nazwa.Length > 0 ? t.Nazwa : t.Command
            };
            karta.Controls.Add(label);

            var star = new Label {
                Left = xD, Top = dl, Width = glif, Height = glif, AutoSize = false,
                ForeColor = System.Drawing.Color.Transparent, BackColor = _m.Card, Cursor = Cursors.Hand,
                Text = "", Tag = (fav ? "favY:" : "favN:") + t.Command
            };
            star.Paint += MalujGlif;
            star.Click += (s, e) => TogglFav(t.Command, t.Nazwa.Length > 0 ? t.Nazwa : t.Command, star);
            _tt.SetToolTip(star, fav ? "Usuń z ulubionych (zdejmij ze wstążki)" : "Dodaj do ulubionych → wstążka Ai Powertools");
            karta.Controls.Add(star);

            string opis = t.Opis ?? "";
            var desc = new DbPanel { Left = tx, Top = topN, Width = w - tx - d(12), Height = opH, BackColor = _m.Card };
            desc.Paint += (s, e) => TextRenderer.DrawText(e.Graphics, opis, opFont,
                new Rectangle(0, 0, desc.Width, desc.Height), _m.Muted, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            // Tooltips are only set for a non-empty description, and the same wrapped text is
            // shown on the card, the title and the description.
            if (opis.Length > 0) {
                string full = Zawin(opis, 46);
                _tt.SetToolTip(desc, full);
                _tt.SetToolTip(karta, full);
                _tt.SetToolTip(label, full);
            }
            karta.Controls.Add(desc);

            var btn = new Button {
                Text = "Uruchom", Left = tx, Top = przyciskTop, Width = d(92), Height = tU, FlatStyle = FlatStyle.Flat,
                ForeColor = System.Drawing.Color.White, BackColor = _m.Blue, Font = fU, Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (s, e) => Odpal(t.Command);
            karta.Controls.Add(btn);

            var flaga = new Label {
                Left = xG, Top = dl, Width = glif, Height = glif, AutoSize = false,
                ForeColor = System.Drawing.Color.Transparent, BackColor = _m.Card, Cursor = Cursors.Hand,
                Text = "", Tag = "flag"
            };
            flaga.Paint += MalujGlif;
            flaga.Click += (s, e) => ZglosUwagi(t.Command);
            _tt.SetToolTip(flaga, "Zgłoś uwagę do tego narzędzia");
            karta.Controls.Add(flaga);

            // Raising the glyphs keeps them above the title label, so clicks reach them.
            star.BringToFront();
            flaga.BringToFront();
            // In WinForms, moving onto a child control raises MouseLeave on the card, so the
            // highlight turns off over the child controls.
            karta.MouseEnter += (s, e) => { karta.Tag = "on"; karta.Invalidate(); };
            karta.MouseLeave += (s, e) => { karta.Tag = null; karta.Invalidate(); };
            karta.Tag = null;
            // fonty karty zwalniane razem z karta
            karta.Disposed += (s, e) => { opFont.Dispose(); fT.Dispose(); fU.Dispose(); };
            return karta;
        }

        // Usuń wszystkie narzędzia z ulubionych.
        // Po potwierdzeniu: clear Favorites -> BudujRail -> Przebuduj(fav=true)
        // -> przebudowa wstążki Ai Powertools.
        // Brak ulubionych -> cichy zwrot bez dialogu.
        internal void UsunWszystkieUlubione()
        {
            var ulub = Reg.Favorites();
            int n = 0;
            // Only favorites that still match a loaded tool are counted. If none remain, the
            // method returns without asking.
            foreach (var c in ulub) if (_tools.Exists(t => t.Command == c)) n++;
            if (n == 0) return;
            // No is the default button, so pressing Enter does not clear the list.
            if (MessageBox.Show(this,
                string.Format("Usunąć wszystkie ulubione ({0})?\n\nNarzędzia znikną też z zakładki Ai Powertools na wstążce.", n),
                "Ai Powertools", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                Log.Wf("ulubione: usun wszystkie -> anulowane");
                return;
            }
            // The whole stored list is replaced, including stale entries that were not counted.
            Reg.SetFavorites(new List<string>());
            Log.Wf("ulubione: usunieto wszystkie (" + n + ")");
            // UI rebuild errors are swallowed so that the ribbon update below still runs.
            try { BudujRail(); } catch { }
            try { Przebuduj(_search != null ? _search.Text : "", true); } catch { }
            if (!BudujWstazkeGSAI()) {
                if (!_runtimeOK) {
                    Log.Wf("wstazka: runtime niedostepny -> fallback GSAI_SYNC");
                    ZaplanujSyncWstazki();
                } else {
                    Log.Wf("wstazka: rc chwilowo niedostepny, runtime juz dzialal -> pomijam (bez cuix-fallbacku)");
                }
            }
        }
        internal void TogglFav(string cmd, string nazwa, Label star)
        {
            var ulub = Reg.Favorites();
            bool wFav;
            // Flips membership. wFav is the new state, used for logging and star refresh.
            if (ulub.Contains(cmd)) { ulub.Remove(cmd); wFav = false; }
            else { ulub.Add(cmd); wFav = true; }
            // Drops commands that no loaded tool has, so stale favorites are cleaned up on every
            // toggle.
            ulub.RemoveAll(f => !_tools.Exists(t => t.Command == f));
            Reg.SetFavorites(ulub);
            Log.Wf("ulubione: przelaczono " + cmd + " -> " + wFav);
            // Updates every star for this command anywhere in the panel, not only the star that
            // was clicked.
            try { OdswiezGwiazdki(this, cmd, wFav); } catch { }
            try { BudujRail(); } catch { }
            // A failed ribbon build falls back to a scheduled sync only when the runtime is not
            // yet available.
            if (!BudujWstazkeGSAI()) {
                if (!_runtimeOK) {
                    Log.Wf("wstazka: runtime niedostepny -> fallback GSAI_SYNC");
                    ZaplanujSyncWstazki();
                } else {
                    Log.Wf("wstazka: rc chwilowo niedostepny, runtime juz dzialal -> pomijam toggle (bez cuix-fallbacku)");
                }
            }
        }
        void OdswiezGwiazdki(Control root, string cmd, bool fav)
        {
            if (root == null) return;
            foreach (Control c in root.Controls)
            {
                var l = c as Label;
                string tg = l == null ? null : l.Tag as string;
                // Either state matches, but only when the command is exactly the same, because the
                // whole Tag is compared.
                if (tg != null && (tg == "favY:" + cmd || tg == "favN:" + cmd)) {
                    l.Tag = (fav ? "favY:" : "favN:") + cmd;
                    l.Invalidate();
                    try { _tt.SetToolTip(l, fav ? "Usuń z ulubionych (zdejmij ze wstążki)" : "Dodaj do ulubionych → wstążka Ai Powertools"); } catch { }
                }
                // Recursion reaches labels nested inside cards and their containers.
                if (c.HasChildren) OdswiezGwiazdki(c, cmd, fav);
            }
        }
    }
}
