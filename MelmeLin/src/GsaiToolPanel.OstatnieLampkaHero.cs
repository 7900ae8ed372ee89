/*
 * Runs a control panel's recent-drawings strip, its update status light and bar, its theme switch,
 * and the custom painting of the banner area and the theme toggle. DiodaStart starts UI timers:
 * every 5 s SprawdzRestart compares versions and refreshes the recent-files strip, and on the 2.5
 * s first run and every 2 min SprawdzUpdateTlo asks the server for the remote value. Results pass
 * through LedUstaw into the shared _ledStan string, which then decides blinking, colour, tooltip
 * text and the update bar. The recent-files list is read from the registry on a worker task behind
 * the _mruTrwa gate, and tiles are built only on the UI thread. PrzelaczMotyw destroys and
 * rebuilds every child control and then re-applies the light and bar state, since those controls
 * are new.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Gssoft.Gscad.ApplicationServices;

namespace MelmeLin
{
    public partial class GsaiToolPanel : UserControl
    {
        // ---- MRU GstarCAD: 3 ostatnie otwarte rysunki ----
        // MRU dozywane osobnym taskiem + BeginInvoke — UI-watek tylko konstruuje kafelki.
        void OdswiezOstatnie()
        {
            // The outer catch also covers a failing Task.Run, and it releases the gate so later
            // ticks can still refresh.
            try
            {
                FlowLayoutPanel host = _recentHost;   // snapshot - po PrzelaczMotyw host moze byc inny
                if (host == null) return;
                // The gate goes 0 to 1 here and must return to 0 on every path: the finally in the
                // synchronous branch, the UI callback, the !ok fallback and the outer catch. If
                // any path skipped this, the strip would never refresh again.
                if (Interlocked.CompareExchange(ref _mruTrwa, 1, 0) != 0) return;   // 1 dozywanie naraz
                // przy nieistniejacym uchwycie dozywamy synchronicznie na UI-watku
                if (!IsHandleCreated)
                {
                    try
                    {
                        // Without a window handle BeginInvoke cannot marshal back, so the registry
                        // read and tile build run inline instead.
                        List<string> pl = Mru(3);
                        ZastosujOstatnie(host, pl, MruIstnieje(pl));
                    }
                    finally { Interlocked.Exchange(ref _mruTrwa, 0); }
                    return;
                }
                Task.Run(() =>
                {
                    // Empty defaults mean a failed registry read still reaches the UI step, which
                    // then clears the strip instead of leaving stale tiles.
                    List<string> pliki = new List<string>();
                    bool[] ist = new bool[0];
                    try { pliki = Mru(3); ist = MruIstnieje(pliki); }
                    catch (Exception ex) { Log.W("[BLAD] MRU (tlo): " + ex.Message); }
                    bool ok = false;
                    try
                    {
                        // The handle check comes before BeginInvoke because BeginInvoke on a
                        // control without a handle throws. A throw there, or the handle being
                        // destroyed in between, leaves ok false.
                        if (IsHandleCreated && !IsDisposed)
                        {
                            BeginInvoke((Action)(() =>
                            {
                                // The gate is released before anything else in the callback, so
                                // the recursive OdswiezOstatnie call below can take it again.
                                Interlocked.Exchange(ref _mruTrwa, 0);  // zawsze zwolnij bramke (nie tylko na IsDisposed)
                                if (IsDisposed) return;
                                // A theme switch replaces _recentHost while the task runs. Tiles
                                // built into the old, disposed host would be lost, so the read
                                // starts again for the new host.
                                if (host != _recentHost) { OdswiezOstatnie(); return; }   // panel przebudowany -> dozyw ponownie
                                ZastosujOstatnie(host, pliki, ist);
                            }));
                            ok = true;
                        }
                    }
                    catch { }
                    // When nothing was queued to the UI thread, no callback will release the gate,
                    // so it is released here.
                    if (!ok) Interlocked.Exchange(ref _mruTrwa, 0);  // handle runal -> bramke i tak zwolnij
                });
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _mruTrwa, 0);   // nie zostaw bramki zajetej
                Log.W("[BLAD] MRU: " + ex.Message);
            }
        }

        void ZastosujOstatnie(FlowLayoutPanel host, List<string> pliki, bool[] ist)
        {
            try
            {
                // Example: a single existing file C:\a.dwg gives the signature "1|C:\a.dwg\n". A
                // file that is deleted later changes only the first character, which still forces
                // a rebuild.
                StringBuilder sg = new StringBuilder();   // sygnatura = sciezki + stan istnienia
                for (int i = 0; i < pliki.Count; i++) sg.Append(ist[i] ? '1' : '0').Append('|').Append(pliki[i]).Append('\n');
                string sig = sg.ToString();
                // SprawdzRestart calls this every 5 s, so an unchanged list on the same host
                // returns here without touching any controls. _mruHost makes a new host after a
                // theme switch always rebuild.
                if (host == _mruHost && sig == _mruSygn) return;   // bez zmian -> nie przebudowuj
                _mruHost = host; _mruSygn = sig;
                // Both fonts are created once, shared by every tile, and disposed only in Dispose.
                // The old tiles are disposed below, but the fonts must outlive them.
                if (_fMru8 == null) _fMru8 = new Font("Segoe UI", 8f);
                if (_fMru10 == null) _fMru10 = new Font("Segoe UI", 10f);
                host.SuspendLayout();
                List<Control> stare = new List<Control>();
                foreach (Control c in host.Controls) stare.Add(c);
                // Tooltip entries are removed before the links are disposed, so _tt keeps no
                // entries for dead controls.
                foreach (Control c in stare) { if (c is LinkLabel) { try { _tt.SetToolTip(c, null); } catch { } } }
                // Clear runs before Dispose because disposing a control while it is still in the
                // collection would change the collection during the loop.
                host.Controls.Clear();
                foreach (Control c in stare) { try { c.Dispose(); } catch { } }
                // An empty list leaves the host with no controls at all, not even the "Ostatnie:"
                // caption.
                if (pliki.Count == 0) { host.ResumeLayout(); return; }
                host.Controls.Add(new Label { AutoSize = true, ForeColor = _m.Muted, BackColor = _m.Sec, Font = _fMru10, Text = "Ostatnie:", Margin = new Padding(0, 5, 5, 0) });
                // Three files give one caption, three links and two separator dots, which makes
                // six controls.
                for (int i = 0; i < pliki.Count; i++)
                {
                    // fp is declared inside the loop, so each LinkClicked lambda below captures
                    // its own path and not the last one.
                    string fp = pliki[i];
                    string nm;
                    // If GetFileName throws, the full path is shown as the link text.
                    try { nm = Path.GetFileName(fp); } catch { nm = fp; }
                    bool istn = ist[i];
                    LinkLabel lbl = new LinkLabel
                    {
                        AutoSize = true, Font = _fMru8, BackColor = _m.Sec, Margin = new Padding(0, 5, 2, 0),
                        Text = nm, LinkBehavior = LinkBehavior.HoverUnderline, DisabledLinkColor = _m.Muted,
                    };
                    // A missing file keeps its tile but is shown muted, disabled, with a default
                    // cursor, and with no click handler.
                    lbl.LinkColor = istn ? _m.Blue : _m.Muted;
                    lbl.ActiveLinkColor = _m.Blue;
                    lbl.VisitedLinkColor = _m.Blue;
                    lbl.Cursor = istn ? Cursors.Hand : Cursors.Default;
                    _tt.SetToolTip(lbl, istn ? fp : fp + "  (plik nie istnieje)");
                    // Opening goes through OtworzRysunek, which checks again that the file exists
                    // at click time.
                    if (istn) lbl.LinkClicked += (s, e) => OtworzRysunek(fp);
                    else lbl.Enabled = false;
                    host.Controls.Add(lbl);
                    if (i < pliki.Count - 1)
                        host.Controls.Add(new Label { AutoSize = true, ForeColor = _m.Muted, BackColor = _m.Sec, Font = _fMru10, Text = "·", Margin = new Padding(0, 5, 2, 0) });
                }
                host.ResumeLayout();
            }
            catch (Exception ex) { Log.W("[BLAD] MRU: " + ex.Message); }
        }

        protected override void Dispose(bool disposing)
        {
            // The shared MRU fonts are released only on an explicit dispose, before the base class
            // disposes the child controls.
            if (disposing)
            {
                try { _fMru8?.Dispose(); _fMru8 = null; } catch { }
                try { _fMru10?.Dispose(); _fMru10 = null; } catch { }
            }
            base.Dispose(disposing);
        }

        void OtworzRysunek(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                // The file is checked again here because it may have been deleted after its tile
                // was built.
                if (!File.Exists(path)) { Log.W("[BLAD] plik nie istnieje: " + path); return; }
                Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The OPEN command is sent to the active document, so nothing is opened while no
                // drawing window is active.
                if (doc == null) { Log.W("[BLAD] brak dokumentu — nie otwieram " + path); return; }
                // sciezka w cudzyslowach, FILEDIA wylaczone tylko na czas OPEN
                doc.SendStringToExecute($"_.FILEDIA 0 _.OPEN \"{path}\" _.FILEDIA 1 ", true, false, true);
                FokusGS();
                Log.W("otworz -> " + path);
            }
            catch (Exception ex) { Log.W("[BLAD] otworz " + path + ": " + ex.Message); }
        }

        // Pierwszy profil GstarCAD z niepusta lista ostatnich plikow.
        static List<string> Mru(int limit)
        {
            // Entries are added only just before the return, so any exception during the registry
            // walk ends with an empty list.
            List<string> wynik = new List<string>();
            try
            {
                // The walk goes through each subkey of this base key, then its Profiles subkey,
                // then each profile's Recent File List. It stops at the first profile that yields
                // a non-blank string value.
                const string baza = "Software\\Gstarsoft\\GstarCAD\\R27";
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(baza))
                {
                    if (root == null) return wynik;
                    foreach (string wersja in root.GetSubKeyNames())
                    {
                        using (RegistryKey profile = Registry.CurrentUser.OpenSubKey(baza + "\\" + wersja + "\\Profiles"))
                        {
                            if (profile == null) continue;
                            foreach (string profil in profile.GetSubKeyNames())
                            {
                                using (RegistryKey recent = Registry.CurrentUser.OpenSubKey(baza + "\\" + wersja + "\\Profiles\\" + profil + "\\Recent File List"))
                                {
                                    if (recent == null) continue;
                                    List<string> lista = new List<string>();
                                    // Values are taken in the order GetValueNames returns them,
                                    // with no sorting. Non-string and blank values are skipped.
                                    foreach (string nazwa in recent.GetValueNames())
                                    {
                                        string v = recent.GetValue(nazwa) as string;
                                        if (!string.IsNullOrWhiteSpace(v)) lista.Add(v);
                                    }
                                    if (lista.Count > 0)
                                    {
                                        // Only the first limit entries are kept. With limit 3 and
                                        // five stored files, the first three are returned.
                                        for (int i = 0; i < lista.Count && i < limit; i++) wynik.Add(lista[i]);
                                        return wynik;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return wynik;
        }

        void PrzelaczMotyw()
        {
            try
            {
                // Any stored value other than "dark" counts as light, so the toggle then switches
                // to dark.
                string nowy = Reg.Theme() == "dark" ? "light" : "dark";
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\quarorex\\GSAI"))
                {
                    // The new theme is written before the rebuild, because Reg.Theme() is read
                    // again by the toggle and by ZnakFirmy while painting.
                    k?.SetValue("Theme", nowy, RegistryValueKind.String);
                }
                // The palette has to be replaced before BudujUklad, because the new controls take
                // their colours from _m.
                _m = Motyw.Dla(nowy);
                List<Control> stare = new List<Control>();
                foreach (Control c in Controls) stare.Add(c);
                Controls.Clear();
                foreach (Control c in stare) { try { c.Dispose(); } catch { } }
                // BudujUklad tworzy nowy ToolTip; stary trzyma wpisy usunietych kontrolek
                try { _tt?.Dispose(); } catch { }
                // Cards belonged to the disposed controls, so the list is emptied before the
                // rebuild fills it again.
                _cards.Clear();
                BudujUklad();
                // The card filter is applied again with the current search text, or with none if
                // there is no search box.
                Przebuduj(_search != null ? _search.Text : "");
                // The new update bar starts in its default state, so the red or yellow state is
                // painted onto it again here.
                if (_ledStan == "czerwony") UpdatebarSet("restart");
                else if (_ledStan == "zolty") UpdatebarSet("aktualizacja");
                UpdTooltip();
                LedZastosuj();
                Log.W("motyw -> " + nowy);
            }
            catch (Exception ex) { Log.W("[BLAD] przelacz motyw: " + ex.Message); }
        }

        // ---- LED ----
        Color LedKolor()
        {
            // Any state not matched, including "zielony", gives green.
            switch (_ledStan)
            {
                case "czerwony": return LED_CZER;
                case "zolty": return LED_ZOLT;
                case "szary": return LED_SZAR;
                default: return LED_ZIEL;
            }
        }

        void LedZastosuj()
        {
            try { _led?.Invalidate(); } catch { }
        }

        void DiodaStart()
        {
            // The blink timer only toggles _ledOn for yellow and red. Other states are forced
            // steady on, so leaving a blinking state never leaves the light dark.
            _blink = new System.Windows.Forms.Timer { Interval = 650 };
            _blink.Tick += (s, e) =>
            {
                if (_ledStan == "zolty" || _ledStan == "czerwony") _ledOn = !_ledOn;
                else _ledOn = true;
                LedZastosuj();
            };
            _blink.Start();
            // Every 5 s the restart check also refreshes the recent-files strip and calls
            // PanelCmds.SprawdzEkrany.
            _restartTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _restartTimer.Tick += (s, e) =>
            {
                SprawdzRestart();
                PanelCmds.SprawdzEkrany("tik");
            };
            _restartTimer.Start();
            // An immediate first check means a pending restart shows at once, not after the first
            // 5 s tick.
            SprawdzRestart();
            // The update check repeats every 120000 ms, which is 2 minutes.
            _updTimer = new System.Windows.Forms.Timer { Interval = 120000 };
            _updTimer.Tick += (s, e) => SprawdzUpdateTlo();
            _updTimer.Start();
            // A one-shot timer runs the first update check 2.5 s after start, then stops and
            // disposes itself in its own tick.
            System.Windows.Forms.Timer t0 = new System.Windows.Forms.Timer { Interval = 2500 };
            t0.Tick += (s, e) =>
            {
                t0.Stop();
                t0.Dispose();
                SprawdzUpdateTlo();
            };
            t0.Start();
        }

        void SprawdzRestart()
        {
            try
            {
                string wer = Wersja();
                // Red needs both version strings to be non-empty and different. An empty value on
                // either side never triggers red.
                if (wer.Length > 0 && _release.Length > 0 && wer != _release)
                {
                    LedUstaw("czerwony", 0);
                    UpdatebarSet("restart");
                    // The recent-files strip is refreshed in both branches, so every 5 s tick
                    // rebuilds it if the list changed.
                    OdswiezOstatnie();
                }
                else
                {
                    OdswiezOstatnie();
                }
            }
            catch (Exception ex) { Log.W("[BLAD] restart-check: " + ex.Message); }
        }

        void SprawdzUpdateTlo()
        {
            // Red is final: once a restart is needed, no further update checks run.
            if (_ledStan == "czerwony") return;
            Task.Run(async () =>
            {
                string wynik;
                int n = 0;
                try
                {
                    // The request is cancelled after 5 s. A timeout, a network error or a parse
                    // failure all end in the grey offline state.
                    using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        long zdalna = EpokaZ(await _http.GetStringAsync(VersionUrl(), cts.Token).ConfigureAwait(false));
                        long lokalna = 0;
                        try
                        {
                            // Reading the local file is separate: if it is missing or fails,
                            // lokalna stays 0 and the result is green, not grey.
                            string cur = CurrentPath();
                            if (File.Exists(cur)) lokalna = EpokaZ(File.ReadAllText(cur));
                        }
                        catch { }
                        // Yellow needs both values positive and the remote one larger. For
                        // example, remote 1700 and local 1600 give yellow with a count of 1, while
                        // equal values give green.
                        if (zdalna > 0 && lokalna > 0 && zdalna > lokalna) { wynik = "zolty"; n = 1; }
                        else wynik = "zielony";
                    }
                }
                catch { wynik = "szary"; }
                // The result is marshalled to the UI thread. Red is checked again there because a
                // restart check may have set it while the request ran.
                try
                {
                    if (IsHandleCreated)
                        BeginInvoke((Action)(() => { if (_ledStan != "czerwony") LedUstaw(wynik, n); }));
                }
                catch { }
            });
        }

        void LedUstaw(string stan, int n)
        {
            // A repeated state only refreshes the yellow count and the tooltip. The blink phase
            // and the bar stay as they are, so the 2-minute poll causes no flicker.
            if (stan == _ledStan)
            {
                if (stan == "zolty") _ledN = n;
                UpdTooltip();
                return;
            }
            _ledStan = stan;
            _ledN = n;
            // A new state always starts with the light on, so a state change is visible at once.
            _ledOn = true;
            // Red leaves the bar alone because SprawdzRestart sets the restart bar itself. Green
            // and grey hide it.
            if (stan == "zolty") UpdatebarSet("aktualizacja");
            else if (stan != "czerwony") UpdatebarSet(null);
            UpdTooltip();
            LedZastosuj();
        }

        void UpdTooltip()
        {
            // A failed NarzedziaOk check replaces every status text with the licence message,
            // whatever the light state is.
            if (!NarzedziaOk(out _))
            {
                try { _tt.SetToolTip(_led, TT_BRAK_LICENCJI); } catch { }
                try
                {
                    if (_ledTxt != null)
                    {
                        _ledTxt.Text = KROTKI_BRAK_LICENCJI;
                        _ledTxt.ForeColor = _m.AmberTxt;
                        _tt.SetToolTip(_ledTxt, TT_BRAK_LICENCJI);
                    }
                }
                catch { }
                return;
            }
            string tip, krotki;
            switch (_ledStan)
            {
                case "czerwony":
                    tip = "Aktualizacja pobrana.\nZamknij i otwórz GstarCAD ponownie,\nżeby zmiany weszły w życie.";
                    krotki = "Zrestartuj GstarCAD";
                    break;
                case "zolty":
                    // With _ledN = 1 this gives "Dostępne aktualizacje (1)". With 0 the count in
                    // brackets is left out.
                    tip = "Dostępne aktualizacje" + (_ledN > 0 ? " (" + _ledN + ")" : "") + ".\nKliknij, aby zaktualizować.";
                    krotki = "Aktualizacja" + (_ledN > 0 ? " (" + _ledN + ")" : "");
                    break;
                case "szary":
                    tip = "Brak połączenia — nie sprawdzono aktualizacji.";
                    krotki = "Offline";
                    break;
                default:
                    tip = "Aktualne — masz najnowszą wersję.";
                    krotki = "Aktualne";
                    break;
            }
            try { _tt.SetToolTip(_led, tip); } catch { }
            try
            {
                if (_ledTxt != null)
                {
                    _ledTxt.Text = krotki;
                    // The short label takes the light colour only for the two states that need
                    // action. Otherwise it uses the normal text colour.
                    _ledTxt.ForeColor = _ledStan == "czerwony" || _ledStan == "zolty" ? LedKolor() : _m.Ink;
                    _tt.SetToolTip(_ledTxt, tip);
                }
            }
            catch { }
        }

        void PobierzWTle()
        {
            // The timestamp makes UpdatebarSet show the background-download text for the next 5
            // minutes.
            _updTloOd = DateTime.Now;
            UpdatebarSet("aktualizacja");
            Odpal("GSAI_UPDATE_TLO");
        }

        void UpdatebarSet(string stan)
        {
            try
            {
                if (stan == null)
                {
                    _updbar.Visible = false;
                    // Height 1 collapses row 3 while keeping its RowStyle, so indexing [R_UPD] stays
                    // valid for later calls.
                    _tl.RowStyles[R_UPD].Height = 1f;
                    return;
                }
                // Any non-null value other than "restart", such as "aktualizacja", gets the amber
                // bar.
                if (stan == "restart")
                {
                    _updbar.BackColor = LED_CZER;
                    _updTxt.BackColor = LED_CZER;
                    _updTxt.Text = "Zaktualizowano — zrestartuj GstarCAD, aby wczytać nowe narzędzia.";
                }
                else
                {
                    _updbar.BackColor = _m.Amber;
                    _updTxt.BackColor = _m.Amber;
                    // For example, 3 minutes after PobierzWTle the downloading message shows.
                    // After 5 minutes, or if PobierzWTle never ran, the click prompt shows.
                    _updTxt.Text = (DateTime.Now - _updTloOd).TotalMinutes < 5
                        ? "Pobieranie aktualizacji trwa w tle. Można pracować dalej."
                        : "Dostępna aktualizacja — kliknij, aby pobrać (GSAI_UPDATE).";
                }
                _updbar.Visible = true;
                // Showing the bar gives its row a height of D(40) again, which undoes the 1-pixel
                // collapse.
                _tl.RowStyles[R_UPD].Height = D(40);
            }
            catch (Exception ex) { Log.W("[BLAD] updatebar: " + ex.Message); }
        }

        // ---- HERO: banery z banery.json (sciezki obrazow wzgledem folderu banerow) ----
        List<Baner> WczytajBanery()
        {
            // An empty result makes RysujHero fall back to _baneryDefault.
            List<Baner> lista = new List<Baner>();
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSAI", "skrypty", "banery");
                string plik = Path.Combine(folder, "banery.json");
                if (!File.Exists(plik))
                {
                    Log.Wf("banery: brak " + plik + " -> domyslny HERO");
                    return lista;
                }
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(plik)))
                {
                    JsonElement root = doc.RootElement;
                    // Two JSON shapes are accepted: an object whose "banery" property is used in
                    // place of the root, or a bare array. An object without that property, or any
                    // other type, gives an empty list.
                    if (root.ValueKind == JsonValueKind.Object && !root.TryGetProperty("banery", out root)) return lista;
                    if (root.ValueKind != JsonValueKind.Array) return lista;
                    foreach (JsonElement el in root.EnumerateArray())
                    {
                        string obraz = Str(el, "tlo");
                        // "tlo" is preferred. "obraz" is used only when "tlo" is missing or empty.
                        if (obraz.Length == 0) obraz = Str(el, "obraz");
                        Baner b = new Baner { Obraz = obraz, Badge = Str(el, "badge"), Tytul = Str(el, "tytul"), Podtytul = Str(el, "podtytul") };
                        if (b.Obraz.Length > 0)
                        {
                            // Image paths are relative to the banners folder.
                            string sciezka = Path.Combine(folder, b.Obraz);
                            if (File.Exists(sciezka))
                            {
                                try
                                {
                                    // Copying into a new Bitmap lets the source Image be disposed,
                                    // so the file on disk is not held open.
                                    using (Image img = Image.FromFile(sciezka))
                                        b.Bmp = new Bitmap(img);
                                }
                                catch { }
                            }
                        }
                        // A banner whose image is missing or fails to load is still added, with
                        // Bmp left null, and is drawn over the plain gradient.
                        lista.Add(b);
                    }
                }
                Log.Wf("banery: wczytano " + lista.Count);
            }
            catch (Exception ex) { Log.Wf("banery blad: " + ex.Message); }
            return lista;
        }

        void RysujHero(Panel hero, Graphics g)
        {
            // The width is clamped to at least 1 so the gradient rectangle and the shadow width
            // are never zero when the panel is collapsed.
            int w = Math.Max(1, hero.Width);
            int h = hero.Height;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush tlo = new LinearGradientBrush(new Rectangle(0, 0, w, h), NAVY_LO, NAVY_HI, 90f))
                g.FillRectangle(tlo, 0, 0, w, h);
            // The index wraps around the list. For example, _heroIdx 5 with 3 banners shows banner
            // 2.
            Baner b = _banery.Count > 0 ? _banery[_heroIdx % _banery.Count] : _baneryDefault;
            if (b.Bmp != null)
            {
                // The image is stretched to the full panel size, not scaled to its aspect ratio.
                try { g.DrawImage(b.Bmp, 0, 0, w, h); } catch { }
            }
            // A left-to-right shade over 66% of the width keeps the text readable. For example, w
            // = 300 gives 198 px, going from alpha 205 to fully transparent.
            int szerCienia = Math.Max(1, (int)(w * 0.66));
            using (LinearGradientBrush cien = new LinearGradientBrush(new Rectangle(0, 0, szerCienia, h), Color.FromArgb(205, 0, 8, 22), Color.FromArgb(0, 0, 8, 22), 0f))
                g.FillRectangle(cien, 0, 0, szerCienia, h);
            int x = D(18);
            int y = D(20);
            if (b.Badge.Length > 0)
            {
                using (Font fBadge = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                {
                    SizeF sz = g.MeasureString(b.Badge, fBadge);
                    // The pill is the measured text plus D(18) in width and D(8) in height, and
                    // the text is inset by half of each. The title then starts D(10) below the
                    // pill.
                    Rectangle r = new Rectangle(x, y, (int)sz.Width + D(18), (int)sz.Height + D(8));
                    using (SolidBrush br = new SolidBrush(_m.Amber))
                        FillRounded(g, r, D(6), br);
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(36, 22, 0)))
                        g.DrawString(b.Badge, fBadge, br, x + D(9), y + D(4));
                    y = r.Bottom + D(10);
                }
            }
            using (Font fTytul = new Font("Segoe UI Semibold", 13.5f, FontStyle.Bold))
            using (SolidBrush br = new SolidBrush(Color.White))
            {
                // The title wraps inside the panel width minus the left margin on both sides. y
                // moves down by its measured height so the subtitle follows it.
                SizeF sz = g.MeasureString(b.Tytul, fTytul, Math.Max(1, w - x * 2));
                g.DrawString(b.Tytul, fTytul, br, new RectangleF(x, y, w - x * 2, sz.Height + 2f));
                y += (int)sz.Height + D(2);
            }
            if (b.Podtytul.Length > 0)
            {
                using (Font fPod = new Font("Segoe UI", 9.5f))
                using (SolidBrush br = new SolidBrush(Color.FromArgb(200, 214, 240)))
                {
                    float wys = g.MeasureString(b.Podtytul, fPod, Math.Max(1, w - x * 2)).Height + 2f;
                    g.DrawString(b.Podtytul, fPod, br, new RectangleF(x, y, w - x * 2, wys));
                }
            }
            if (_banery.Count > 1)
            {
                int liczba = _banery.Count;
                // Dots sit 14 px apart, are 8 px wide and are aligned to the right margin. For
                // example, w = 400, x = 18 and 3 banners give x0 = 400 − 18 − 42 = 340.
                int x0 = w - x - liczba * 14;
                int y0 = h - 16;
                for (int i = 0; i < liczba; i++)
                {
                    // Only the dot of the banner being shown is opaque white. The others use alpha
                    // 102.
                    using (SolidBrush kropka = new SolidBrush(i == _heroIdx % liczba ? Color.White : Color.FromArgb(102, 255, 255, 255)))
                        g.FillEllipse(kropka, x0 + i * 14, y0, 8, 8);
                }
            }
        }

        static void FillRounded(Graphics g, Rectangle r, int rad, Brush b)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                // Each corner is a quarter arc of diameter 2 × rad, added clockwise from the
                // top-left. CloseFigure joins them with straight edges.
                int d = rad * 2;
                path.AddArc(r.X, r.Y, d, d, 180f, 90f);
                path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
                path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
                path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
                path.CloseFigure();
                g.FillPath(b, path);
            }
        }

        // ---- przelacznik motywu (slonce / ksiezyc) ----
        void RysujPrzelacznik(Graphics g, int w, int h)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool ciemny = Reg.Theme() == "dark";
            // The track takes the whole control. With a radius of h/2 the arcs have diameter h, so
            // both ends are fully round.
            using (GraphicsPath tor = Pigulka(new Rectangle(0, 0, w - 1, h - 1), h / 2))
            using (SolidBrush br = new SolidBrush(ciemny ? Color.FromArgb(42, 45, 52) : Color.FromArgb(236, 240, 247)))
            using (Pen pen = new Pen(_m.Bd))
            {
                g.FillPath(br, tor);
                g.DrawPath(pen, tor);
            }
            // The knob covers the right half in dark mode and the left half in light mode, over
            // the moon or the sun.
            using (GraphicsPath galka = Pigulka(new Rectangle(ciemny ? w / 2 : 0, 0, w / 2 - 1, h - 1), h / 2))
            using (SolidBrush br = new SolidBrush(ciemny ? Color.FromArgb(59, 65, 77) : Color.White))
            using (Pen pen = new Pen(ciemny ? Color.FromArgb(80, 87, 99) : Color.FromArgb(211, 219, 232)))
            {
                g.FillPath(br, galka);
                g.DrawPath(pen, galka);
            }
            // The icon for the active theme is bright and the other is muted. In light mode the
            // sun is amber, and in dark mode the moon is light grey.
            RysujSlonce(g, new PointF(w * 0.25f, h / 2f), 8f, ciemny ? _m.Muted : _m.Amber);
            RysujKsiezyc(g, new PointF(w * 0.75f, h / 2f), 8f, ciemny ? Color.FromArgb(232, 234, 237) : _m.Muted);
        }

        static void RysujSlonce(Graphics g, PointF c, float r, Color kol)
        {
            // The disc diameter is 1.1 r, so r = 8 gives 8.8 px.
            using (SolidBrush br = new SolidBrush(kol))
                g.FillEllipse(br, c.X - r * 0.55f, c.Y - r * 0.55f, r * 1.1f, r * 1.1f);
            using (Pen pen = new Pen(kol, 1.6f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Eight rays at 45° steps, each running from 0.85 r to 1.25 r from the centre.
                // With r = 8 that is 6.8 to 10 px.
                for (int i = 0; i < 8; i++)
                {
                    double kat = i * Math.PI / 4d;
                    float cos = (float)Math.Cos(kat), sin = (float)Math.Sin(kat);
                    g.DrawLine(pen, c.X + cos * r * 0.85f, c.Y + sin * r * 0.85f, c.X + cos * r * 1.25f, c.Y + sin * r * 1.25f);
                }
            }
        }

        static void RysujKsiezyc(Graphics g, PointF c, float r, Color kol)
        {
            using (GraphicsPath kolo = new GraphicsPath())
            {
                kolo.AddEllipse(c.X - r, c.Y - r, r * 2f, r * 2f);
                using (Region region = new Region(kolo))
                using (GraphicsPath wyciecie = new GraphicsPath())
                {
                    // The cut circle has the same radius, but its centre is 0.7 r right and 0.3 r
                    // up, so a crescent is left on the lower-left side.
                    wyciecie.AddEllipse(c.X - r * 0.3f, c.Y - r * 1.3f, r * 2f, r * 2f);
                    region.Exclude(wyciecie);
                    using (SolidBrush br = new SolidBrush(kol))
                        g.FillRegion(br, region);
                }
            }
        }

        static GraphicsPath Pigulka(Rectangle r, int promien)
        {
            // The caller owns the returned path and disposes it, as the using blocks in
            // RysujPrzelacznik do.
            GraphicsPath path = new GraphicsPath();
            // The diameter is at least 2 so AddArc never gets a zero size when the rectangle is
            // very small.
            int d = Math.Max(2, promien * 2);
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        // Znak firmy w wariancie motywu (jasny/ciemny), cache do zmiany motywu.
        Image ZnakFirmy()
        {
            string motyw = Reg.Theme();
            // The image is loaded again only when the theme read from the registry changes. A
            // missing file caches null for that theme until the next switch.
            if (_znakDlaMotywu == motyw) return _znakCache;
            _znakDlaMotywu = motyw;
            if (_znakCache != null)
            {
                // The cache owns the image and disposes it on a theme change, so callers must not
                // keep it past one.
                try { _znakCache.Dispose(); } catch { }
                _znakCache = null;
            }
            try
            {
                string sciezka = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSAI", "skrypty", "ikony",
                    "znak-welsato-" + (motyw == "dark" ? "ciemny" : "jasny") + ".png");
                if (File.Exists(sciezka))
                {
                    using (Image img = Image.FromFile(sciezka))
                        _znakCache = new Bitmap(img);
                }
            }
            catch { _znakCache = null; }
            return _znakCache;
        }

        // Ikona okna (52 px) — cache statyczny, wczytywana raz.
        static Image AppIkona()
        {
            if (_appIkonaTried) return _appIkonaCache;
            // The flag is set before loading, so a missing or unreadable file is tried once and
            // null is returned from then on.
            _appIkonaTried = true;
            try
            {
                string sciezka = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSAI", "skrypty", "ikony", "app-ikona-52.png");
                if (File.Exists(sciezka))
                {
                    using (Image img = Image.FromFile(sciezka))
                        _appIkonaCache = new Bitmap(img);
                }
            }
            catch { _appIkonaCache = null; }
            return _appIkonaCache;
        }
    }
}
