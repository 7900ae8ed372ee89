/*
 * Builds the tool panel's whole interface in code and then keeps its tool list current. BudujUklad
 * runs once to create a six-row table: a top bar, a search box with recent drawings, a hero
 * banner, a hidden update bar, the scrolling list with an optional favourites rail, and a footer.
 * Przebuduj regenerates every card and header inside _inner whenever the query, the open category
 * or the usable width changes. PrzebudujZewn reacts to dock state and panel width, and it runs at
 * startup and after a debounced resize. Card glyphs are painted from bitmaps cached by kind, size
 * and colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelmeLin
{
    // Uklad panelu: ramki (gora / szukaj+ostatnie / hero / pasek aktualizacji / lista+rail / stopka),
    // lista kategorii (harmonijka), rail ulubionych i glify kart.
    public partial class GsaiToolPanel : UserControl
    {
        /// <summary>
        /// Przebuduj compares this string with the one it would build now and skips the rebuild
        /// when they match; for example, query "kabel" with no open category at width 600 gives
        /// "kabel||600". Setting it to null forces the next rebuild.
        /// </summary>
        string _sygn;   // zapytanie|branza|szerokosc ostatniej przebudowy listy

        // Mono nie ma Control.DeviceDpi: DPI z Graphics panelu.
        internal new int DeviceDpi
        {
            // Before the handle exists, FromHwnd(IntPtr.Zero) measures the screen instead of the
            // panel; DpiX is rounded, so 144.0 gives 144.
            get { using (Graphics g = Graphics.FromHwnd(IsHandleCreated ? Handle : IntPtr.Zero)) return (int)Math.Round(g.DpiX); }
        }

        /// <summary>
        /// Errors anywhere here are only logged, which can leave the panel partly built.
        /// </summary>
        void BudujUklad()
        {
            try
            {
                SuspendLayout();
                // At 144 DPI this gives 144 / 96 = 1.5.
                _sc = DeviceDpi / 96f;
                _tt = new ToolTip { ShowAlways = true, AutoPopDelay = 20000, InitialDelay = 350 };
                BackColor = _m.Page;
                // Cleared so the PrzebudujZewn call at the end is never skipped by a signature
                // left from an earlier build.
                _sygn = null;
                _tl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = _m.Page, Margin = Padding.Empty };
                _tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                // Rows 0 to 3 have fixed heights, row 4 (the list) takes all the remaining height,
                // and row 5 is the footer; the 1f row keeps the update bar one pixel high while it
                // is hidden.
                foreach (float h in new float[] { D(52), D(66), D(130), 1f })
                    _tl.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
                _tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                _tl.RowStyles.Add(new RowStyle(SizeType.Absolute, D(58)));

                // gora: ikona, znak firmy, tytul, przelacznik motywu
                Panel gora = new Panel { Dock = DockStyle.Fill, BackColor = _m.Sec, Margin = Padding.Empty };
                // Running left edge: each image that exists pushes the title further right, so
                // with both images the title starts at D(12)+D(40)+D(80).
                int x = D(12);
                Image ik = AppIkona();
                if (ik != null) { gora.Controls.Add(new PictureBox { Image = ik, SizeMode = PictureBoxSizeMode.Zoom, Left = x, Top = D(10), Width = D(32), Height = D(32) }); x += D(40); }
                Image znak = ZnakFirmy();
                if (znak != null) { gora.Controls.Add(new PictureBox { Image = znak, SizeMode = PictureBoxSizeMode.Zoom, Left = x, Top = D(14), Width = D(72), Height = D(24) }); x += D(80); }
                gora.Controls.Add(new Label { Text = "Ai Powertools", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = _m.Title, Left = x, Top = D(12), AutoSize = true });
                _themeBtn = new DbPanel { Width = D(64), Height = D(28), Top = D(12), Anchor = AnchorStyles.Top | AnchorStyles.Right, Cursor = Cursors.Hand, BackColor = _m.Sec };
                _themeBtn.Paint += (s, e) => RysujPrzelacznik(e.Graphics, _themeBtn.Width, _themeBtn.Height);
                _themeBtn.Click += (s, e) => PrzelaczMotyw();
                _tt.SetToolTip(_themeBtn, "Motyw jasny / ciemny");
                // Left is recomputed on every resize of the top bar, which keeps the switch D(12)
                // from the right edge.
                gora.Resize += (s, e) => _themeBtn.Left = gora.ClientSize.Width - _themeBtn.Width - D(12);
                gora.Controls.Add(_themeBtn);
                _tl.Controls.Add(gora, 0, 0);

                // wyszukiwarka i ostatnie rysunki
                Panel szukaj = new Panel { Dock = DockStyle.Fill, BackColor = _m.Sec, Margin = Padding.Empty, Padding = new Padding(D(12), D(4), D(12), 0) };
                _recentHost = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = _m.Sec, WrapContents = false };
                _search = new TextBox { Dock = DockStyle.Top, BackColor = _m.Card, ForeColor = _m.Ink, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f) };
                SetCue(_search, "Szukaj narzędzia…");
                // Every keystroke calls Przebuduj; the signature check there stops rebuilds when
                // only whitespace around the query changes.
                _search.TextChanged += (s, e) => Przebuduj(_search.Text);
                // The Fill strip is added before the Top search box so that docking gives the box
                // the top edge first and the strip fills what is left.
                szukaj.Controls.Add(_recentHost);
                szukaj.Controls.Add(_search);
                _tl.Controls.Add(szukaj, 0, 1);

                // hero: banery; klik otwiera katalog z domyslnego banera
                _heroPanel = new DbPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Cursor = Cursors.Hand };
                _heroPanel.Paint += (s, e) => RysujHero(_heroPanel, e.Graphics);
                _heroPanel.Resize += (s, e) => _heroPanel.Invalidate();
                _heroPanel.Click += (s, e) => OpenUrl("https://narzedzia-ai.example");
                _tl.Controls.Add(_heroPanel, 0, R_HERO);

                // pasek aktualizacji (schowany: wysokosc wiersza 1)
                _updbar = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Visible = false, Cursor = Cursors.Hand };
                _updTxt = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(D(12), 0, 0, 0) };
                // One handler serves the update bar, its text, the LED and the LED label; it
                // starts the download only while _ledStan is "zolty", and in any other state a
                // click does nothing.
                EventHandler klikLampki = (s, e) => { if (_ledStan == "zolty") PobierzWTle(); };
                _updTxt.Click += klikLampki;
                _updbar.Click += klikLampki;
                _updbar.Controls.Add(_updTxt);
                _tl.Controls.Add(_updbar, 0, R_UPD);

                // lista kategorii | rail ulubionych
                _body = new Panel { Dock = DockStyle.Fill, BackColor = _m.Page, Margin = Padding.Empty };
                _content = new Panel { Dock = DockStyle.Fill, BackColor = _m.Page };
                _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = _m.Page };
                // _inner is not docked: Przebuduj sets its width and height, and _scroll's
                // AutoScroll derives the scroll range from that size; 10×10 is only the size
                // before the first rebuild.
                _inner = new Panel { Left = 0, Top = 0, Width = 10, Height = 10, BackColor = _m.Page };
                _scroll.Controls.Add(_inner);
                _content.Controls.Add(_scroll);
                // Hidden until PrzebudujZewn decides from dock state and width whether it fits.
                _rail = new DbPanel { Dock = DockStyle.Right, Width = D(RAILW), BackColor = _m.Sec, Visible = false, AutoScroll = true };
                // The Fill content is added before the right-docked rail so the rail claims its
                // edge first.
                _body.Controls.Add(_content);
                _body.Controls.Add(_rail);
                _tl.Controls.Add(_body, 0, 4);

                // stopka: lampka, wersja, linki, pokaz przy starcie
                _foot = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = _m.Sec, Margin = Padding.Empty, Padding = new Padding(D(8), D(4), D(8), 0) };
                _led = new DbPanel { Width = D(12), Height = D(12), Margin = new Padding(0, D(5), D(4), 0), BackColor = _m.Sec, Cursor = Cursors.Hand };
                _led.Paint += (s, e) =>
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // When the LED is off it takes the border colour instead of the state colour.
                    using (SolidBrush br = new SolidBrush(_ledOn ? LedKolor() : _m.Bd))
                        e.Graphics.FillEllipse(br, 0, 0, _led.Width - 1, _led.Height - 1);
                };
                _ledTxt = new Label { AutoSize = true, Margin = new Padding(0, D(3), D(10), 0), Cursor = Cursors.Hand };
                _led.Click += klikLampki;
                _ledTxt.Click += klikLampki;
                // An empty _release shows "wersja ?".
                _verLbl = new Label { AutoSize = true, ForeColor = _m.Muted, Margin = new Padding(0, D(3), D(10), 0), Text = "wersja " + (_release.Length > 0 ? _release : "?") };
                LinkLabel nowe = Link("Co nowego", () => CoNowego());
                LinkLabel uwagi = Link("Zgłoś uwagi", () => ZglosUwagi(null));
                CheckBox start = new CheckBox { Text = "Pokazuj przy starcie", AutoSize = true, ForeColor = _m.Muted, Checked = Reg.ShowStartup() };
                // The option is written to the registry on every toggle, not when the panel
                // closes.
                start.CheckedChanged += (s, e) => Reg.SetShowStartup(start.Checked);
                _foot.Controls.AddRange(new Control[] { _led, _ledTxt, _verLbl, nowe, uwagi, start });
                _tl.Controls.Add(_foot, 0, 5);

                Controls.Add(_tl);
                // BudujUklad may run again, but the timer and its Resize handler are created only
                // once, so the handlers do not pile up.
                if (_resizeDeb == null)
                {
                    // zmiany rozmiaru panelu: stan doku i uklad po uspokojeniu
                    _resizeDeb = new System.Windows.Forms.Timer { Interval = 300 };
                    _resizeDeb.Tick += (s, e) =>
                    {
                        _resizeDeb.Stop();
                        // A failed dock check is logged and the layout is still rebuilt.
                        try { PanelCmds.PilnujDoku("rozmiar"); } catch (Exception ex) { Log.W("dok rozmiar: " + ex.Message); }
                        PrzebudujZewn();
                    };
                    // Each resize restarts the 300 ms timer, so the tick runs once, 300 ms after
                    // the last resize event; the tick stops the timer itself.
                    Resize += (s, e) => { _resizeDeb.Stop(); _resizeDeb.Start(); };
                }
                ResumeLayout(true);
                // No Width equals -1, so PrzebudujZewn cannot take its early return and always
                // applies the rail and list.
                _lastW = -1;
                PrzebudujZewn();   // rail wg biezacego doku i szerokosci
                UpdTooltip();
                OdswiezOstatnie();
            }
            catch (Exception ex) { Log.W("[BLAD] uklad: " + ex.Message); }
        }

        /// <summary>
        /// Footer link helper: styled with the theme blue and the footer margin, and it runs klik
        /// on click.
        /// </summary>
        LinkLabel Link(string tekst, Action klik)
        {
            LinkLabel l = new LinkLabel { Text = tekst, AutoSize = true, LinkColor = _m.Blue, ActiveLinkColor = _m.Blue, Margin = new Padding(0, D(3), D(10), 0) };
            l.LinkClicked += (s, e) => klik();
            return l;
        }

        void Przebuduj(string q) { Przebuduj(q, false); }

        // Lista w _inner: bez zapytania kategorie (harmonijka), z zapytaniem trafienia.
        void Przebuduj(string q, bool fav)
        {
            try
            {
                if (_inner == null) return;
                q = (q ?? "").Trim();
                // The list width is the scroll client width minus the scrollbar and a margin, but
                // never below D(260); for example, 700 - 17 - 16 = 667 when D(16) is 16.
                int w = Math.Max(D(260), _scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - D(16));
                string sygn = q + "|" + _branza + "|" + w;
                // With fav set to true, the cards are rebuilt even when the query, category and
                // width are unchanged.
                if (!fav && sygn == _sygn) return;
                _sygn = sygn;
                _inner.SuspendLayout();
                // The controls are copied out first because Clear empties the collection. Each old
                // control then has its tooltip removed and is disposed, and one failure does not
                // stop the rest.
                List<Control> stare = new List<Control>();
                foreach (Control c in _inner.Controls) stare.Add(c);
                _inner.Controls.Clear();
                foreach (Control c in stare) { try { _tt.SetToolTip(c, null); c.Dispose(); } catch { } }
                _cards.Clear();
                _inner.Width = w + D(16);
                List<string> ulub = Reg.Favorites();
                int x = D(8), y = D(8);
                // One column per D(360) of width, at least one; with w = 800 and D values equal to
                // pixels this gives 2 columns of (800 - 8) / 2 = 396.
                int kolumn = Math.Max(1, w / D(360));
                int kw = (w - (kolumn - 1) * D(8)) / kolumn;

                if (q.Length > 0)
                {
                    // The query is folded once here rather than once per tool inside Pasuje.
                    string qf = Fold(q);
                    List<Tool> traf = _tools.FindAll(t => Pasuje(t, qf));
                    if (traf.Count == 0) y = DodajPusto("Brak narzędzi dla „" + q + "”.", w, y);
                    else y = Karty(traf, null, ulub, x, y, kw, kolumn);
                }
                else
                {
                    // kolejnosc kategorii: KAT_ORDER, potem pozostale w kolejnosci wystapienia
                    List<string> kat = new List<string>(KAT_ORDER);
                    // Categories missing from KAT_ORDER are appended in the order their first tool
                    // appears in _tools.
                    foreach (Tool t in _tools) if (!kat.Contains(t.KatId)) kat.Add(t.KatId);
                    bool cos = false;
                    for (int i = 0; i < kat.Count; i++)
                    {
                        string id = kat[i];
                        List<Tool> wKat = _tools.FindAll(t => t.KatId == id);
                        if (wKat.Count == 0) continue;
                        cos = true;
                        Color kol = KolorKategorii(id);
                        // The display name is the KROTKA short name, otherwise the first tool's
                        // Kategoria, otherwise the raw id.
                        string nazwa = KROTKA.ContainsKey(id) ? KROTKA[id] : (wKat[0].Kategoria.Length > 0 ? wKat[0].Kategoria : id);
                        // The open state compares the display name, not the id, with _branza, and
                        // only open categories get cards under their header.
                        bool otwarta = nazwa == _branza;
                        y = Naglowek(nazwa, wKat.Count, kol, otwarta, x, y, w);
                        if (otwarta) y = Karty(wKat, kol, ulub, x, y, kw, kolumn);
                    }
                    // Reached when _tools is empty, because every category then has no tools.
                    if (!cos) y = DodajPusto("Brak narzędzi do wyświetlenia.", w, y);
                }
                // Setting this height is what sets the vertical scroll range of _scroll.
                _inner.Height = y + D(8);
                _inner.ResumeLayout();
            }
            catch (Exception ex) { Log.W("[BLAD] przebuduj: " + ex.Message); }
        }

        /// <summary>
        /// Lays out cards left to right in kolumn columns and returns the y below the last row.
        /// Each row is as tall as its tallest card; for example, 5 tools in 2 columns close rows
        /// after i=1, i=3 and i=4 (the last one).
        /// </summary>
        int Karty(List<Tool> lista, Color? kol, List<string> ulub, int x, int y, int kw, int kolumn)
        {
            int wiersz = 0;
            for (int i = 0; i < lista.Count; i++)
            {
                Tool t = lista[i];
                // In search results kol is null, so each card takes its own category's colour.
                Color k = kol ?? KolorKategorii(t.KatId);
                Control karta = Karta(t, k, ulub.Contains(t.Command), x + (i % kolumn) * (kw + D(8)), y, kw);
                _inner.Controls.Add(karta);
                _cards.Add(karta);
                wiersz = Math.Max(wiersz, karta.Height);
                if (i % kolumn == kolumn - 1 || i == lista.Count - 1) { y += wiersz + D(8); wiersz = 0; }
            }
            return y;
        }

        // kolor kategorii z KAT_KOL, spoza KAT_ORDER niebieski motywu
        Color KolorKategorii(string katId)
        {
            // KAT_KOL is read by position in KAT_ORDER, so the two arrays must stay in step.
            int i = Array.IndexOf(KAT_ORDER, katId);
            return i >= 0 ? KAT_KOL[i] : _m.Blue;
        }

        // Naglowek kategorii harmonijki; klik otwiera te kategorie.
        int Naglowek(string nazwa, int ile, Color kol, bool otwarta, int x, int y, int w)
        {
            DbPanel h = new DbPanel { Left = x, Top = y, Width = w, Height = D(34), BackColor = otwarta ? _m.Sec : _m.Card, Cursor = Cursors.Hand };
            h.Controls.Add(new DbPanel { Left = 0, Top = 0, Width = D(4), Height = D(34), BackColor = kol });
            Label l = new Label
            {
                Text = (otwarta ? "▾  " : "▸  ") + nazwa + "  (" + ile + ")", Left = D(12), Top = D(7), AutoSize = true,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = kol, Cursor = Cursors.Hand,
            };
            h.Controls.Add(l);
            EventHandler klik = (s, e) =>
            {
                // Clicking the open header does nothing; any other header becomes the only open
                // one. _branza is part of the signature, so the rebuild is not skipped.
                if (_branza == nazwa) return;
                _prevBranza = _branza;
                _branza = nazwa;
                Log.W("branza -> " + nazwa);
                Przebuduj(_search != null ? _search.Text : "");
            };
            h.Click += klik;
            l.Click += klik;
            _inner.Controls.Add(h);
            // Returns the next y: a 34-unit header plus a 6-unit gap.
            return y + D(34) + D(6);
        }

        int DodajInfo(string text, int w, int y) { return DodajInfo(text, w, y, D(40), _m.Muted); }

        /// <summary>
        /// Returns the y just below the label, so calls can be stacked.
        /// </summary>
        int DodajInfo(string text, int w, int y, int h, Color c)
        {
            Label l = new Label { Text = text, Left = D(8), Top = y, Width = w, Height = h, ForeColor = c, Font = new Font("Segoe UI", 9.5f) };
            _inner.Controls.Add(l);
            return y + h;
        }

        // Rail: ulubione narzedzia (klik uruchamia) i "Usun wszystkie".
        void BudujRail()
        {
            if (_rail == null) return;
            _rail.SuspendLayout();
            // Tooltips are removed before Clear so that _tt keeps no entries for the dropped
            // links.
            foreach (Control c in _rail.Controls) { try { _tt.SetToolTip(c, null); } catch { } }
            _rail.Controls.Clear();
            int y = D(10), w = _rail.Width - D(20);
            _rail.Controls.Add(new Label { Text = "★ Ulubione", Left = D(10), Top = y, AutoSize = true, ForeColor = _m.Title, Font = new Font("Segoe UI", 10f, FontStyle.Bold) });
            y += D(28);
            int n = 0;
            foreach (string cmd in Reg.Favorites())
            {
                // Favourites whose command matches no loaded tool are skipped and not counted, so
                // a list holding only such entries shows the hint instead of "Usuń wszystkie".
                if (!_tools.Exists(t => t.Command == cmd)) continue;
                // The link text is cut to 24 characters; the tooltip carries the full name and the
                // command.
                LinkLabel l = new LinkLabel { Text = Skroc(NazwaNarz(cmd, cmd), 24), Left = D(10), Top = y, Width = w, Height = D(20), LinkColor = _m.Ink, ActiveLinkColor = _m.Blue };
                l.LinkClicked += (s, e) => Odpal(cmd);
                _tt.SetToolTip(l, NazwaNarz(cmd, cmd) + " (" + cmd + ")");
                _rail.Controls.Add(l);
                y += D(22);
                n++;
            }
            if (n == 0)
                _rail.Controls.Add(new Label { Text = "Kliknij ☆ na karcie, aby dodać narzędzie.", Left = D(10), Top = y, Width = w, Height = D(40), ForeColor = _m.Muted });
            else
            {
                LinkLabel usun = new LinkLabel { Text = "Usuń wszystkie", Left = D(10), Top = y + D(8), AutoSize = true, LinkColor = _m.Muted };
                usun.LinkClicked += (s, e) => UsunWszystkieUlubione();
                _rail.Controls.Add(usun);
            }
            _rail.ResumeLayout();
        }

        // Po zmianie doku albo szerokosci: rail tylko w szerokim, niezadokowanym panelu, lista od nowa.
        internal void PrzebudujZewn()
        {
            try
            {
                bool dok = PanelCmds.Zadokowany();
                // A resize that keeps both the width and the dock state (a height-only change, for
                // example) does nothing.
                if (dok == _prevDok && Width == _lastW) return;
                _prevDok = dok;
                _lastW = Width;
                // The rail appears only in an undocked panel at least D(RAILW + 420) wide, leaving
                // room for the list beside it.
                bool rail = !dok && Width >= D(RAILW + 420);
                if (_rail != null) { _rail.Visible = rail; if (rail) BudujRail(); }
                // Layout runs before Przebuduj so that _scroll.ClientSize already accounts for the
                // shown or hidden rail, because Przebuduj reads that width.
                _body?.PerformLayout();
                Przebuduj(_search != null ? _search.Text : "");
                Log.W("uklad: szerokosc=" + Width + " dok=" + dok + " rail=" + rail);
            }
            catch (Exception ex) { Log.W("[BLAD] przebuduj zewn: " + ex.Message); }
        }

        // Gwiazdka (favY/favN) i flaga zgloszenia na karcie.
        void MalujGlif(object sender, PaintEventArgs e)
        {
            try
            {
                Label l = sender as Label;
                string tg = l?.Tag as string ?? "";
                // The Tag selects the glyph: the prefix "favY:" gives a filled star, "favN:" an
                // outlined star, and exactly "flag" the flag; any other tag paints nothing.
                string rodzaj = tg.StartsWith("favY:") ? "favY" : tg.StartsWith("favN:") ? "favN" : tg == "flag" ? "flag" : null;
                if (rodzaj == null) return;
                // The glyph is square, sized to the label's shorter side, and never below 8.
                int n = Math.Max(8, Math.Min(l.Width, l.Height));
                Color kol = rodzaj == "favY" ? _m.Amber : _m.Muted;
                // Colour is part of the key, so a theme change produces new bitmaps instead of
                // reusing old ones; cached bitmaps stay in _glifCache.
                string klucz = rodzaj + "|" + n + "|" + kol.ToArgb();
                Image img;
                if (!_glifCache.TryGetValue(klucz, out img))
                {
                    img = new Bitmap(n, n);
                    using (Graphics g = Graphics.FromImage(img))
                    using (Pen pen = new Pen(kol, Math.Max(1f, n / 12f)))
                    using (SolidBrush br = new SolidBrush(kol))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        if (rodzaj == "flag")
                        {
                            // With a 20% margin and n = 20: m = 4, the pole runs from (4,4) to
                            // (4,18), and the pennant is the triangle (4,4), (16,7), (4,11).
                            float m = n * 0.2f;
                            g.DrawLine(pen, m, m, m, n - m * 0.5f);
                            g.FillPolygon(br, new[] { new PointF(m, m), new PointF(n - m, m + n * 0.15f), new PointF(m, m + n * 0.35f) });
                        }
                        else
                        {
                            PointF[] gw = new PointF[10];
                            for (int i = 0; i < 10; i++)
                            {
                                // There are ten points 36° apart starting straight up, alternating
                                // between 0.46n and 0.2n from the centre; for n = 20 the first
                                // point is (10, 0.8).
                                double kat = -Math.PI / 2 + i * Math.PI / 5;
                                float r = (i % 2 == 0 ? 0.46f : 0.2f) * n;
                                gw[i] = new PointF(n / 2f + r * (float)Math.Cos(kat), n / 2f + r * (float)Math.Sin(kat));
                            }
                            if (rodzaj == "favY") g.FillPolygon(br, gw); else g.DrawPolygon(pen, gw);
                        }
                    }
                    _glifCache[klucz] = img;
                }
                // Drawn at the label's top-left corner at n×n, whatever the label's other
                // dimension is.
                e.Graphics.DrawImage(img, 0, 0, n, n);
            }
            catch (Exception ex) { Log.W("[glif] " + ex.Message); }
        }

        // Zawija opis do linii najwyzej n znakow (na spacjach) dla podpowiedzi.
        static string Zawin(string s, int n)
        {
            // Words are split on single spaces and never broken, so a word longer than n gets a
            // line of its own; for example, "ab cd ef" with n = 5 gives "ab cd" and "ef".
            if (string.IsNullOrEmpty(s)) return "";
            var linie = new List<string>();
            string biez = "";
            foreach (string slowo in s.Split(' '))
            {
                if (biez.Length > 0 && biez.Length + 1 + slowo.Length > n) { linie.Add(biez); biez = slowo; }
                else biez = biez.Length > 0 ? biez + " " + slowo : slowo;
            }
            if (biez.Length > 0) linie.Add(biez);
            return string.Join("\n", linie);
        }
    }

    // .NET Framework nie ma GetStringAsync(url, token).
    internal static class HttpRozszerzenia
    {
        /// <summary>
        /// Non-success status codes throw through EnsureSuccessStatusCode. ConfigureAwait(false)
        /// lets both continuations run off the UI thread, and the response is disposed once its
        /// body has been read.
        /// </summary>
        internal static async Task<string> GetStringAsync(this HttpClient http, string url, CancellationToken token)
        {
            using (HttpResponseMessage r = await http.GetAsync(url, token).ConfigureAwait(false))
                return await r.EnsureSuccessStatusCode().Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }
}
