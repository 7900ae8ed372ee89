/*
 * Shows a dockable palette holding a GsaiToolPanel inside the CAD host process, keeps it docked on
 * the right, and restores its dock state and floating size across sessions. Pokaz creates the
 * palette once and replays the saved state from a semicolon-separated flag file. After that,
 * PilnujDoku, TikDoku and PrzestawLewaNaPrawa react to dock changes, retry docking during a guard
 * period and move a left-side dock to the right. All state lives in static fields shared by these
 * methods, and two timers drive the delayed side check and the dock retries. Window placement goes
 * through user32 calls on the palette window, which is found by its title.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Gssoft.Gscad.Windows;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Ribbon;
using Gssoft.Windows;

#pragma warning disable SYSLIB1054

namespace MelmeLin
{
    public class PanelCmds
    {
        /// <summary>
        /// Fixed identifier passed to the PaletteSet constructor together with the title.
        /// </summary>
        private static readonly Guid ToolId = new Guid("C7E92A41-5F3B-4D18-A2E6-88F1C3B70D52");
        /// <summary>
        /// Created by the first Pokaz call together with _panel and kept for the session; most
        /// methods return early while it is null.
        /// </summary>
        private static PaletteSet _ps;
        private static GsaiToolPanel _panel;
        // rozmiar plywajacego okna
        private const int OKNO_W = 908;
        private const int OKNO_H = 858;
        // szerokosc panelu w doku
        private const int DOCK_W = 340;

        // ponizej tej szerokosci panelu nie ustalamy strony doku
        private const int ZWINIETY_PROG = 250;

        /// <summary>
        /// Restartable delay for the left-side check; PlanujStrone creates it inside BeginInvoke,
        /// so it belongs to the panel's UI thread.
        /// </summary>
        private static Timer _stronaT;
        /// <summary>
        /// Dock retry timer, created by WlaczOslone; each tick runs TikDoku.
        /// </summary>
        private static Timer _dokPonowT;

        /// <summary>
        /// Called only with the left mouse button code, to tell whether the user is still dragging
        /// the palette.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Callback for EnumWindows; returning true continues the enumeration and returning false
        /// stops it.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr h, StringBuilder s, int max);

        // --- UMIESZCZENIE OKNA ---
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Fills RECT with the window's outer bounds in screen pixels.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);
        /// <summary>
        /// Supplies the owning process id, so the palette search can skip windows of other
        /// processes; a return of 0 means the call failed.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        /// <summary>
        /// Sets position and size in one call; the size passed is always the current one, so only
        /// the position changes.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr h, int x, int y, int w, int ht, bool repaint);

        /// <summary>
        /// Counts the palette as docked when Anchored is true or Dock is not None. Each property is
        /// read in its own try, so a throwing getter counts as not anchored or None, and a missing
        /// palette gives false. Every call logs the reading.
        /// </summary>
        internal static bool Zadokowany()
        {
            try
            {
                if (_ps == null) return false;
                // zadokowany = Anchored albo Dock rozny od None
                bool anch = false;
                try { anch = _ps.Anchored; } catch { }
                DockSides ds = DockSides.None;
                try { ds = _ps.Dock; } catch { }
                bool zadok = anch || ds != DockSides.None;
                Log.Wf("dok-read: Anchored=" + anch + " Dock=" + ds + " -> " + zadok);
                return zadok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Handler for title-bar location changes. It logs the dock state, calls the panel's
        /// PrzebudujZewn, and then only schedules the side check, because a drag may still be in
        /// progress.
        /// </summary>
        private static void OnDokTrigger(object sender, EventArgs e)
        {
            try
            {
                Zadokowany();
                _panel?.PrzebudujZewn();
                PlanujStrone();
            }
            catch (Exception ex) { Log.W("[BLAD] OnDokTrigger: " + ex.Message); }
        }

        // rozmiar przeskalowany wg DPI panelu, najwyzej 90% obszaru roboczego ekranu glownego
        private static Size RozmiarDpi(int w, int h)
        {
            // The scale never drops below 1, so low DPI never shrinks the size. At 144 DPI,
            // 908x858 becomes 1362x1287; on a 1920x1040 working area the caps are 1728 and 936,
            // giving 1362x936.
            float skala = 1f;
            try { if (_panel != null) skala = Math.Max(1f, _panel.DeviceDpi / 96f); }
            catch { }
            int sw = (int)(w * skala), sh = (int)(h * skala);
            try
            {
                var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                sw = Math.Min(sw, (int)(wa.Width * 0.9));
                sh = Math.Min(sh, (int)(wa.Height * 0.9));
            }
            catch { }
            return new Size(sw, sh);
        }

        /// <summary>
        /// Safe to call repeatedly. Only the first call builds the palette, restores the dock,
        /// records the monitor baseline and centers the window. Every call makes the palette
        /// visible and refreshes _plywRozm from the file. Later calls only pull a floating window
        /// back onto a screen.
        /// </summary>
        public static void Pokaz()
        {
            // Captured before creation, because _ps is no longer null afterwards and the
            // first-call branches below depend on this value.
            bool pierwszy = _ps == null;
            if (_ps == null)
            {
                _ps = new PaletteSet("Ai Powertools", ToolId);
                // Each property goes through Try, so one rejected setting is logged and the rest
                // are still applied.
                Try("Style", () => _ps.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton);
                Try("MinimumSize", () => _ps.MinimumSize = RozmiarDpi(DOCK_W, 460));
                Try("Size", () => _ps.Size = RozmiarDpi(OKNO_W, OKNO_H));
                // dokowanie tylko po prawej stronie
                Try("DockEnabled", () => _ps.DockEnabled = DockSides.Right);
                _panel = new GsaiToolPanel();
                Try("wstazka", () => _panel.BudujWstazkeGSAI());
                _ps.Add("Ai Powertools", _panel);
                // Subscribed inside the creation block, so repeated Pokaz calls add no duplicate
                // handlers.
                Try("DokTrigger", () => _ps.PaletteSetTitleBarLocationChange += OnDokTrigger);
            }
            _ps.Visible = true;
            // odtworz stan doku i rozmiar z poprzedniej sesji
            // (format: "zadok;szerokoscXwysokosc;autozwijanie")
            string prefs = "";
            // A missing or unreadable file leaves prefs empty; the first field is then not "1" and
            // the panel starts floating at the default size.
            try { prefs = File.ReadAllText(PlikDok()).Trim(); } catch { }
            Log.W("dok start: pierwszy=" + pierwszy + " flaga=" + prefs + " " + StanDoku());
            // For example, "1;908x858;1" splits into dock flag "1", floating size "908x858" and
            // auto-hide "1".
            string[] pf = prefs.Split(';');
            // domyslnie pelne okno, chyba ze zapisano rozmiar plywajacego okna
            Size startR = RozmiarDpi(OKNO_W, OKNO_H);
            try
            {
                // Each parsed dimension is raised to at least DOCK_W by 460, so "200x300" gives
                // 340x460. A non-numeric or missing part throws, and the catch keeps the
                // DPI-scaled default.
                if (pf.Length > 1 && pf[1].Contains("x"))
                {
                    var wh = pf[1].Split('x');
                    startR = new Size(Math.Max(DOCK_W, int.Parse(wh[0])), Math.Max(460, int.Parse(wh[1])));
                }
            }
            catch { }
            // Seeded here so that undocking before any floating size has been observed still has a
            // size to restore.
            _plywRozm = startR;
            // The saved dock flag is honoured only on the first call; later calls leave the
            // current dock state as the user set it.
            bool startDokowany = pierwszy && pf[0] == "1";
            if (pierwszy)
            {
                LogMonitory();
                // Baseline for SprawdzEkrany, so a monitor change after startup can be told apart
                // from the first reading.
                _ekrany = PodpisEkranow();   // baza do wykrywania zmiany ekranow
            }
            if (startDokowany)
            {
                // After Dock=Right, _startDok makes the first docked PilnujDoku narrow the palette
                // to DOCK_W. The 20-second guard lets TikDoku retry if the dock does not take.
                Try("dok-dok", () => _ps.Dock = DockSides.Right);
                _startDok = true;
                WlaczOslone(20);
                Log.W("dok po Dock=Right: " + StanDoku());
                // auto-chowanie przywracane dopiero po zadokowaniu
                if (pf.Length > 2 && pf[2] == "1")
                {
                    // AutoRollUp is set before RolledUp.
                    Try("dok-autozwin", () => _ps.AutoRollUp = true);
                    Try("dok-zwin", () => _ps.RolledUp = true);
                    Log.W("dok po restarcie: auto-chowanie przywrocone: " + StanDoku());
                }
            }
            if (!startDokowany && pierwszy)
            {
                // Floating start: apply the saved or default size first, so centering uses the
                // final width and height.
                Try("Size2", () => _ps.Size = startR);
                Try("center", () => WysrodkujWGs(startR.Width, startR.Height));
            }
            Try("dok-init", () => { Zadokowany(); _panel?.PrzebudujZewn(); });
            // Later calls on a floating palette only make sure its window is still visible on a
            // screen.
            if (!pierwszy && !Zadokowany()) Try("pokaz-na-ekranie", () => PilnujEkranu("pokaz"));
            Log.W("panel pokazany; rozmiar=" + _ps.Size.Width + "x" + _ps.Size.Height + " dok=" + Zadokowany());
        }

        /// <summary>
        /// Returns false when there is no palette or when the property throws.
        /// </summary>
        internal static bool AutoZwijanie()
        {
            try { return _ps != null && _ps.AutoRollUp; }
            catch { return false; }
        }

        // stan doku i rozmiar miedzy sesjami
        internal static string PlikDok()
        {
            // The directory is created only by the final save in PilnujDoku; the other writes fail
            // silently into their catch if it is missing.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSAI", "panel-dok.flag");
        }

        /// <summary>
        /// Diagnostic text only. Each property is read separately, so a failing one shows "?" and
        /// the rest still appear.
        /// </summary>
        internal static string StanDoku()
        {
            if (_ps == null) return "ps=null";
            string anch = "?", dock = "?", size = "?", vis = "?", ws = "?";
            try { anch = _ps.Anchored.ToString(); } catch { }
            try { dock = _ps.Dock.ToString(); } catch { }
            try { size = _ps.Size.Width + "x" + _ps.Size.Height; } catch { }
            try { vis = _ps.Visible.ToString(); } catch { }
            try { ws = _ps.WindowState.ToString(); } catch { }
            string rol = "?";
            try { rol = _ps.AutoRollUp + "/" + _ps.RolledUp; } catch { }
            return "Anchored=" + anch + " Dock=" + dock + " Size=" + size
                 + " Visible=" + vis + " WS=" + ws + " AutoRollUp/RolledUp=" + rol;
        }

        // po ktorej stronie okna GS wizualnie siedzi panel: "L", "R" albo "" gdy nie wiadomo
        internal static string StronaDoku()
        {
            try
            {
                // Returns "" when the panel has no handle, is hidden, or is narrower than
                // ZWINIETY_PROG, as when it is rolled up. The side is then reported as unknown, so
                // no move is attempted.
                if (_panel == null || !_panel.IsHandleCreated || !_panel.Visible || _panel.Width < ZWINIETY_PROG) return "";
                IntPtr gs = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                // Uses the current process main window as the reference; a missing window or one
                // under 400 px wide gives "".
                if (gs == IntPtr.Zero || !GetWindowRect(gs, out RECT gr) || gr.Right - gr.Left < 400) return "";
                var sc = _panel.RectangleToScreen(_panel.ClientRectangle);
                // The two horizontal centers are compared. A panel at 0..340 inside a main window
                // at 0..1920 has center 170, below 960, so it is on the left ("L").
                int pc = sc.Left + sc.Width / 2, gc = gr.Left + (gr.Right - gr.Left) / 2;
                if (pc < gr.Left || pc > gr.Right) return ""; // poza oknem GS
                string psLoc = "?"; try { psLoc = _ps.Location.X + "," + _ps.Location.Y; } catch { }
                string strona = pc < gc ? "L" : "R";
                Log.Wf("dok strona: panel=" + sc.Left + ".." + sc.Right + " gs=" + gr.Left + ".." + gr.Right + " ps.Location=" + psLoc + " -> " + strona);
                return strona;
            }
            catch (Exception ex) { Log.W("dok strona blad: " + ex.Message); return ""; }
        }

        // najwyzej 3 proby przestawienia w ciagu 10 s
        private static int _lewaProby = 0;
        /// <summary>
        /// Time of the last attempt; together with _lewaProby it limits attempts to three within 10
        /// seconds.
        /// </summary>
        private static DateTime _lewaT = DateTime.MinValue;

        // panel zadokowany po lewej: przestaw dok na prawa strone, zachowujac szerokosc i zwiniecie
        internal static bool PrzestawLewaNaPrawa(string zrodlo)
        {
            try
            {
                // Acts only on a palette that is docked and visually on the left.
                if (_ps == null || !Zadokowany() || StronaDoku() != "L") return false;
                // While the button is held the user is still dragging, so the check is rescheduled
                // instead of fighting the drag.
                if (MyszWcisnieta())
                {
                    Log.Wf("dok-lewa (" + zrodlo + "): mysz wcisnieta (user jeszcze ciagnie) - sprawdze po puszczeniu");
                    PlanujStrone();
                    return false;
                }
                // The counter resets once more than 10 s have passed since the last attempt. With
                // attempts at 0, 2 and 4 s, a fourth at 6 s is refused, but one at 15 s starts
                // again from 1.
                if ((DateTime.Now - _lewaT).TotalSeconds > 10.0) _lewaProby = 0;
                if (_lewaProby >= 3)
                {
                    Log.W("dok-lewa->prawa (" + zrodlo + "): 3 proby w 10 s nie pomogly - przerywam, sprobuje po kolejnym zdarzeniu");
                    return false;
                }
                _lewaProby++;
                _lewaT = DateTime.Now;
                // Auto-hide, rolled-up state, size and DockEnabled are read before Dock changes,
                // so they can be compared and restored afterwards.
                bool auto = AutoZwijanie();
                bool zwiniety = false;
                try { zwiniety = _ps.RolledUp; } catch { }
                Size przed = Size.Empty;
                try { przed = _ps.Size; } catch { }
                string dokWl = "?";
                try { dokWl = _ps.DockEnabled.ToString(); } catch { }
                Log.W("dok-lewa->prawa (" + zrodlo + "), proba " + _lewaProby + ": przed " + StanDoku() + " DockEnabled=" + dokWl);
                Try("dok-lewa-prawa", () => _ps.Dock = DockSides.Right);
                // Auto-hide is written back only if the re-dock changed it.
                if (auto != AutoZwijanie()) Try("dok-lewa-autozwin", () => _ps.AutoRollUp = auto);
                Size po = Size.Empty;
                try { po = _ps.Size; } catch { }
                // The width is corrected only for an unrolled panel whose width moved by more than
                // 8 px, so small frame differences are left alone.
                if (!zwiniety && !przed.IsEmpty && !po.IsEmpty && Math.Abs(po.Width - przed.Width) > 8)
                {
                    Size cel = new Size(przed.Width, po.Height);
                    Try("dok-lewa-szerokosc", () => _ps.Size = cel);
                    Size teraz = Size.Empty;
                    try { teraz = _ps.Size; } catch { }
                    // If setting 340 reads back as 332, delW is -8 and 348 is set to land on 340.
                    // Differences of 100 px or more are not corrected.
                    int delW = teraz.Width - cel.Width;
                    if (!teraz.IsEmpty && delW != 0 && Math.Abs(delW) < 100)
                    {
                        Size kor = new Size(cel.Width - delW, cel.Height);
                        Try("dok-lewa-szerokosc-kor", () => _ps.Size = kor);
                    }
                }
                // The dock layout is recalculated after the size change; the panel is rolled up
                // again only after that.
                Try("dok-lewa-recalc", () => _ps.RecalculateDockSiteLayout());
                if (zwiniety) Try("dok-lewa-zwin", () => _ps.RolledUp = true);
                Log.W("dok-lewa->prawa (" + zrodlo + "): po " + StanDoku() + " (szerokosc przed=" + przed.Width + ")");
                Try("dok-lewa-przebuduj", () => _panel?.PrzebudujZewn());
                // Schedules another check, so a dock that snaps back to the left is caught within
                // the attempt limit.
                PlanujStrone();
                return true;
            }
            catch (Exception ex) { Log.W("[BLAD] dok-lewa->prawa: " + ex.Message); return false; }
        }

        // sprawdzenie strony doku z opoznieniem; kolejne zdarzenia odkladaja je na pozniej
        private static void PlanujStrone()
        {
            try
            {
                var p = _panel;
                if (p == null || !p.IsHandleCreated) return;
                // BeginInvoke runs the timer work on the panel's thread. Stop followed by Start
                // restarts the 450 ms delay, so a burst of events gives a single check 450 ms
                // after the last one.
                p.BeginInvoke(new Action(() =>
                {
                    if (_stronaT == null)
                    {
                        _stronaT = new Timer { Interval = 450 };
                        _stronaT.Tick += (s, e) =>
                        {
                            // Stopped before the check, so each scheduling gives exactly one run.
                            _stronaT.Stop();
                            PrzestawLewaNaPrawa("zdarzenie");
                        };
                    }
                    _stronaT.Stop(); _stronaT.Start();
                }));
            }
            catch { }
        }

        /// <summary>
        /// 0x01 is the left mouse button; the high bit 0x8000 is set while the button is down at
        /// the moment of the call.
        /// </summary>
        private static bool MyszWcisnieta() { return (GetAsyncKeyState(0x01) & 0x8000) != 0; }

        // ---------- okno zawsze widoczne na ekranie

        // podpis ukladu monitorow: wykrywa odlaczenie/zmiane monitora
        private static string _ekrany = null;

        /// <summary>
        /// Concatenates each screen's bounds, a "*" for the primary and ";", for example
        /// "{X=0,Y=0,Width=1920,Height=1080}*;". A change in count, resolution, position or primary
        /// screen changes the string.
        /// </summary>
        private static string PodpisEkranow()
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                foreach (var sc in Screen.AllScreens)
                    sb.Append(sc.Bounds.ToString()).Append(sc.Primary ? "*" : "").Append(';');
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the file fresh on each call; a missing file or an empty first field means docking
        /// is not wanted.
        /// </summary>
        private static bool FlagaChceDok()
        {
            try
            {
                string[] p = File.ReadAllText(PlikDok()).Trim().Split(';');
                return p[0] == "1";
            }
            catch { return false; }
        }

        /// <summary>
        /// True only when a third field exists and equals "1"; the "0;WxH" form written after
        /// undocking has no third field.
        /// </summary>
        private static bool FlagaAutoZwijanie()
        {
            try
            {
                string[] p = File.ReadAllText(PlikDok()).Trim().Split(';');
                return p.Length > 2 && p[2] == "1";
            }
            catch { return false; }
        }

        /// <summary>
        /// End of the dock guard; DateTime.MinValue means no guard.
        /// </summary>
        private static DateTime _oslonaDo = DateTime.MinValue;
        /// <summary>
        /// Retries made in the current guard; WlaczOslone resets it.
        /// </summary>
        private static int _dokPonowien = 0;
        /// <summary>
        /// Set when four retries fail; until docking succeeds or a new guard starts, it stops
        /// PilnujDoku from saving an undocked flag.
        /// </summary>
        private static bool _dokNieudany = false;
        /// <summary>
        /// Null until PilnujDoku first runs, so that first call never counts as a dock transition.
        /// </summary>
        private static bool? _ostatniDok = null;
        private static Size _plywRozm = Size.Empty;
        /// <summary>
        /// Marks a size change made by this code. The next PilnujDoku call treats its echo as such,
        /// and the mark expires after 1 s.
        /// </summary>
        private static bool _korekta = false;
        private static DateTime _korektaT = DateTime.MinValue;
        private static bool _startDok = false;

        /// <summary>
        /// Each call resets the retry count and the failure flag and sets a new end time, so
        /// calling it again extends or reopens the guard.
        /// </summary>
        internal static void WlaczOslone(int sek)
        {
            _oslonaDo = DateTime.Now.AddSeconds(sek);
            _dokPonowien = 0;
            _dokNieudany = false;
            if (_dokPonowT == null)
            {
                _dokPonowT = new Timer { Interval = 1000 };
                _dokPonowT.Tick += (s, e) => TikDoku();
            }
            _dokPonowT.Stop();
            // Reset because TikDoku slows the timer to 2 s while the palette is docked.
            _dokPonowT.Interval = 1000;
            _dokPonowT.Start();
        }

        // jeszcze nie zadokowane: ponawiaj Dock=Right, az chwyci, minie oslona,
        // uzytkownik zlapie panel albo skoncza sie 4 proby
        private static void TikDoku()
        {
            try
            {
                if (_ps == null || DateTime.Now >= _oslonaDo) { _dokPonowT.Stop(); return; }
                // Docked: keep ticking every 2 s until the guard ends, so retries resume if the
                // palette comes undocked in that time.
                if (Zadokowany()) { _dokPonowT.Interval = 2000; return; }
                if (MyszWcisnieta())
                {
                    // user ciagnie palete - nie walcz, koniec oslony
                    _oslonaDo = DateTime.MinValue; _dokPonowT.Stop();
                    Log.W("dok oslona: uzytkownik ciagnie panel, koniec oslony");
                    return;
                }
                // Ticks 1 to 4 each retry the dock; a fifth undocked tick gives up and marks the
                // dock as failed.
                if (_dokPonowien >= 4)
                {
                    _dokNieudany = true; _dokPonowT.Stop();
                    Log.W("dok oslona: 4 proby bez skutku: " + StanDoku());
                    return;
                }
                _dokPonowien++;
                Try("dok-ponow", () => _ps.Dock = DockSides.Right);
                // Set again on each retry, so a dock that only takes late is still narrowed to
                // DOCK_W.
                _startDok = true;
                if (FlagaAutoZwijanie())
                {
                    Try("dok-ponow-autozwin", () => _ps.AutoRollUp = true);
                    Try("dok-ponow-zwin", () => _ps.RolledUp = true);
                }
                Log.W("dok oslona: proba " + _dokPonowien + ": " + StanDoku());
            }
            catch (Exception ex) { Log.W("dok oslona blad: " + ex.Message); }
        }

        // zmiana ukladu monitorow przy zapamietanym doku = ponowne dokowanie
        internal static void SprawdzEkrany(string skad)
        {
            // The first call only records the baseline. Later calls act only on a real change
            // while the file asks for a dock, opening a 10 s guard.
            string teraz = PodpisEkranow();
            if (_ekrany == null) { _ekrany = teraz; return; }
            if (teraz == _ekrany) return;
            _ekrany = teraz;
            if (_ps == null || !FlagaChceDok()) return;
            Log.W("dok ekrany zmienione (" + skad + "): " + teraz);
            WlaczOslone(10);
        }

        /// <summary>
        /// Runs after a dock-related event. It skips saving while a guard or failed retry would
        /// make an undocked reading misleading, and moves a left dock to the right. It handles
        /// three cases with a size correction: first dock after start, undocking and docking.
        /// Otherwise it saves the current state to the flag file.
        /// </summary>
        internal static void PilnujDoku(string zrodlo)
        {
            // Dock state is read before SprawdzEkrany, which may open a new guard for the
            // following calls.
            bool dok = Zadokowany();
            SprawdzEkrany(zrodlo);
            if (dok) _dokNieudany = false;
            else
            {
                // w czasie oslony nie zapisujemy flagi, chyba ze uzytkownik ciagnie panel
                if ((DateTime.Now < _oslonaDo || _dokNieudany) && !MyszWcisnieta())
                {
                    Log.Wf("dok oslona (" + zrodlo + "): bez zapisu flagi: " + StanDoku());
                    return;
                }
                // zwiniety panel w doku z auto-chowaniem to nie oddokowanie
                if (_ostatniDok.GetValueOrDefault() && AutoZwijanie())
                {
                    // A docked palette with auto-hide that reads as undocked, right after a docked
                    // reading, is treated as rolled up: nothing is saved and the transition is not
                    // recorded.
                    Log.Wf("dok zwiniety (" + zrodlo + "): to nie oddokowanie: " + StanDoku());
                    return;
                }
            }
            // Runs only while docked; it returns at once unless the panel sits on the left.
            if (dok) PrzestawLewaNaPrawa(zrodlo);
            if (_korekta)
            {
                // blokada tylko na echo wlasnej zmiany rozmiaru
                if ((DateTime.Now - _korektaT).TotalMilliseconds > 1000.0) { _korekta = false; Log.W("dok blokada korekty wygasla"); }
            }
            Size curr = Size.Empty;
            try { curr = _ps.Size; } catch { }
            // A transition needs a known previous state that differs from the current one.
            bool przejscie = _ostatniDok.HasValue && _ostatniDok.Value != dok;
            // zapamietaj rozmiar okna plywajacego tylko gdy realny (nie zmiana trybu)
            if (!dok && !przejscie && curr.Width >= DOCK_W && curr.Height >= 460) _plywRozm = curr;
            // The size above is remembered only when floating, not in a transition, and at least
            // DOCK_W by 460; a size read during a mode switch is ignored.
            _ostatniDok = dok;
            // First docked reading after a startup dock; the height check skips readings taken
            // while the palette is rolled up.
            if (_startDok && dok && !_korekta && curr.Height > 400)
            {
                // pierwszy dok po starcie: zwez do szerokosci doku
                _startDok = false; _korekta = true; _korektaT = DateTime.Now;
                Size waskiS = new Size(DOCK_W, curr.Height);
                Try("dok-waski-start", () => _ps.Size = waskiS);
                Try("dok-recalc-start", () => _ps.RecalculateDockSiteLayout());
                Log.W("dok start: szerokosc doku -> " + waskiS.Width + "x" + waskiS.Height + ": " + StanDoku());
                Try("dok-przebuduj-start", () => _panel?.PrzebudujZewn());
                // Returning here skips the save; the echo call after the resize writes the file.
                return;
            }
            else if (przejscie && !dok && !_plywRozm.IsEmpty && !_korekta)
            {
                // oddokowanie: przywroc zapamietany rozmiar plywajacego okna
                _korekta = true; _korektaT = DateTime.Now;
                // Przytnij fits the remembered size to the main window's monitor before it is
                // applied.
                Size cel = Przytnij(_plywRozm);
                Try("dok-rozm-po-oddoku", () => _ps.Size = cel);
                // kompensacja ramek: odczytaj rozmiar i popraw o roznice (max 100 px)
                Size pol = Size.Empty; try { pol = _ps.Size; } catch { }
                // Aiming at 908x858 and reading back 892x850 gives -16 and -8, so 924x866 is set
                // to compensate.
                int delW = pol.Width - cel.Width, delH = pol.Height - cel.Height;
                if (!pol.IsEmpty && (delW != 0 || delH != 0))
                    if (Math.Abs(delW) < 100 && Math.Abs(delH) < 100)
                    {
                        Size kor = new Size(cel.Width - delW, cel.Height - delH);
                        Try("dok-rozm-kompensacja", () => _ps.Size = kor);
                        Log.W("dok kompensacja get-set: dw=" + delW + " dh=" + delH + " -> ustawiam " + kor.Width + "x" + kor.Height);
                    }
                Log.W("dok po oddoku ustawiam " + cel.Width + "x" + cel.Height + ": " + StanDoku());
                // Written as "0;WxH" without an auto-hide field, which reads as auto-hide off.
                try { File.WriteAllText(PlikDok(), "0;" + cel.Width + "x" + cel.Height); } catch { }
                Try("dok-przebuduj-oddok", () => _panel?.PrzebudujZewn());
                Try("dok-na-ekranie", () => PilnujEkranu("oddok"));
                return;
            }
            else if (przejscie && dok && !_korekta)
            {
                // zadokowanie: szerokosc doku, wysokosc z okna
                _korekta = true; _korektaT = DateTime.Now;
                // Fallback height for when the palette height cannot be read.
                int h = 834;
                try { h = _ps.Size.Height; } catch { }
                Size waskiS = new Size(DOCK_W, h);
                Try("dok-waski-po-doku", () => _ps.Size = waskiS);
                Try("dok-recalc-dock", () => _ps.RecalculateDockSiteLayout());
                Log.W("dok po doku ustawiam " + waskiS.Width + "x" + waskiS.Height + ": " + StanDoku());
                // Saves the dock flag together with the remembered floating size, so a later
                // undock or restart restores it.
                try { File.WriteAllText(PlikDok(), "1;" + _plywRozm.Width + "x" + _plywRozm.Height + ";" + (AutoZwijanie() ? "1" : "0")); } catch { }
                Try("dok-przebuduj-dok", () => _panel?.PrzebudujZewn());
                return;
            }
            // First call after a correction: its size change is only the echo of that correction,
            // so the mark is cleared.
            if (_korekta) { _korekta = false; Log.Wf("dok echo korekty: " + StanDoku()); }
            // Steady state: the save below writes, for example, "1;908x858;0". Auto-hide is
            // written as 1 only while docked, and the size field is empty when no floating size is
            // known.
            Log.Wf("dok " + zrodlo + ": zadokowany=" + dok + " przejscie=" + przejscie + " plywRozm=" + _plywRozm.Width + "x" + _plywRozm.Height + " " + StanDoku());
            // zapisz biezacy stan doku i rozmiar na nastepna sesje
            try { Directory.CreateDirectory(Path.GetDirectoryName(PlikDok())); File.WriteAllText(PlikDok(), (dok ? "1" : "0") + ";" + (_plywRozm.IsEmpty ? "" : _plywRozm.Width + "x" + _plywRozm.Height) + ";" + ((dok && AutoZwijanie()) ? "1" : "0")); } catch { }
        }


        // plywajace okno palety musi byc widoczne na ekranie i ponizej gornej czesci okna GS
        internal static void PilnujEkranu(string skad)
        {
            // Without a palette window, nothing can be measured or moved.
            IntPtr h = ZnajdzOknoPalety();
            if (h == IntPtr.Zero || !GetWindowRect(h, out RECT r)) { Log.W("dok ekran(" + skad + "): brak okna palety"); return; }
            var okno = new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            bool widoczne = false;
            foreach (var sc in Screen.AllScreens)
            {
                // Visible means at least 120x80 px of the window lie inside some screen's working
                // area; anything less is re-centered over the main window.
                Rectangle ob = Rectangle.Intersect(sc.WorkingArea, okno);
                if (ob.Width >= 120 && ob.Height >= 80) { widoczne = true; break; }
            }
            if (!widoczne) { WysrodkujWGs(okno.Width, okno.Height); Log.W("dok ekran(" + skad + "): niewidoczne -> na srodek GstarCAD"); return; }
            try
            {
                // The top limit is the higher of the working-area top and 160 px below the main
                // window's top.
                var wa = Screen.FromRectangle(okno).WorkingArea;
                int minTop = wa.Top;
                IntPtr gs = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (gs != IntPtr.Zero && GetWindowRect(gs, out RECT gr))
                    minTop = Math.Max(minTop, gr.Top + 160);
                // okno szersze niz ekran: na srodek
                if (okno.Width > wa.Width)
                {
                    WysrodkujWGs(okno.Width, okno.Height);
                    Log.W("dok ekran(" + skad + "): szersze niz ekran -> na srodek GstarCAD");
                    return;
                }
                // On a 0..1920 working area, a 908-px window at X=1700 clamps to 1012. The bottom
                // limit is applied before minTop, so minTop wins when both cannot be met.
                int nx = Math.Min(Math.Max(okno.X, wa.Left), wa.Right - okno.Width);
                int ny = Math.Max(Math.Min(okno.Y, wa.Bottom - okno.Height), minTop);
                Log.W("dok ekran(" + skad + "): okno " + okno + " ekran " + wa + " gora=" + minTop + " -> " + nx + "," + ny);
                // MoveWindow is called only when the position actually changes.
                if (nx != okno.X || ny != okno.Y)
                { MoveWindow(h, nx, ny, okno.Width, okno.Height, true); Log.W("dok ekran(" + skad + "): dosuniete na ekran"); }
            }
            catch (Exception ex) { Log.W("dok ekran(" + skad + "): " + ex.Message); }
        }


        // rozmiar plywajacego okna: najwyzej 90% obszaru roboczego monitora GS, najmniej DOCK_W x 460
        internal static Size Przytnij(Size s)
        {
            // The caps use the monitor of the main window, not the primary screen. The minimums
            // are applied after the 90% caps, so they win: 2000x400 on 1920x1040 gives 1728x460.
            // Any exception returns the size unchanged.
            try
            {
                var gs = Screen.FromHandle(Process.GetCurrentProcess().MainWindowHandle);
                var wa = gs.WorkingArea;
                int w = Math.Min(s.Width, (int)(wa.Width * 0.9));
                int h = Math.Min(s.Height, (int)(wa.Height * 0.9));
                w = Math.Max(w, DOCK_W);
                h = Math.Max(h, 460);
                if (w != s.Width || h != s.Height)
                    Log.W("dok przyciecie " + s.Width + "x" + s.Height + " -> " + w + "x" + h + " (ekran " + wa + ")");
                return new Size(w, h);
            }
            catch { return s; }
        }

        // log ukladu monitorow i DPI
        internal static void LogMonitory()
        {
            // One log line with each screen's name, a "*" for the primary, its bounds, and the DPI
            // from a screen device context.
            try
            {
                var ekrany = Screen.AllScreens;
                string opis = "monitory=" + ekrany.Length;
                foreach (var sc in ekrany)
                    opis = opis + " | " + sc.DeviceName + (sc.Primary ? "*" : "") + " " + sc.Bounds;
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                    opis = opis + " | DPI " + g.DpiX;
                Log.W(opis);
            }
            catch (Exception ex) { Log.W("dok monitory blad: " + ex.Message); }
        }

        // okno palety na srodek okna GS, nie wyzej niz 160 px ponizej jego gory
        private static void WysrodkujWGs(int w, int h)
        {
            IntPtr gs = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            if (gs == IntPtr.Zero || !GetWindowRect(gs, out RECT gr)) return;
            int gw = gr.Right - gr.Left, gh = gr.Bottom - gr.Top;
            // Math.Max(0, ...) pins a window larger than the main window to its left or top edge.
            // For a 1920x1040 main window at 0,0 and a 908x858 palette: x is 506, and y is
            // max(160, 91) = 160.
            int nx = gr.Left + Math.Max(0, (gw - w) / 2);
            int ny = Math.Max(gr.Top + 160, gr.Top + Math.Max(0, (gh - h) / 2));
            IntPtr hw = ZnajdzOknoPalety();
            // Nothing moves when the palette window cannot be found.
            if (hw != IntPtr.Zero) { MoveWindow(hw, nx, ny, w, h, true); Log.W("panel wysrodkowany w GS"); }
        }

        // okno palety = okno tego procesu o tytule zawierajacym "Powertools"
        private static IntPtr ZnajdzOknoPalety()
        {
            // Returns the first top-level window of this process whose title contains
            // "Powertools", ignoring case, or IntPtr.Zero when there is none.
            IntPtr found = IntPtr.Zero;
            uint nasz = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) =>
            {
                // Windows of other programs are skipped even when their title has the word.
                if (GetWindowThreadProcessId(h, out uint pid) == 0 || pid != nasz) return true;
                // Titles longer than the 256-character buffer are cut off before the match.
                var sb = new StringBuilder(256); GetWindowText(h, sb, sb.Capacity);
                if (sb.ToString().IndexOf("Powertools", StringComparison.OrdinalIgnoreCase) >= 0) { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Opens the panel; the full exception text is logged, and nothing is rethrown to the
        /// command line.
        /// </summary>
        [CommandMethod("MELMELIN")]
        public static void Panel()
        {
            try { Pokaz(); try { if (_ps != null) _ps.Visible = true; } catch { } }
            catch (Exception ex) { Log.W("[BLAD] MELMELIN: " + ex.ToString()); }
        }

        [CommandMethod("MELMELIN_INFO")]
        public static void Info()
        {
            Log.W("=== MELMELIN_INFO ===");
            // A null Version logs only the label.
            try { Log.W("build: " + Gssoft.Gscad.ApplicationServices.Core.Application.Version?.ToString()); } catch { }
            // A screen DPI of 144 logs as 150%.
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) Log.W("DPI: " + g.DpiX + " (skala " + Math.Round(g.DpiX / 96.0 * 100) + "%)"); } catch { }
            try { Log.W("monitory: " + Screen.AllScreens.Length); } catch { }
        }

        /// <summary>
        /// Runs one step, logs its name as done or skipped with the error message, and never
        /// rethrows, so a sequence of steps always runs to the end.
        /// </summary>
        private static void Try(string co, Action a)
        { try { a(); Log.W("  ok: " + co); } catch (Exception ex) { Log.W("  pominieto (" + co + "): " + ex.Message); } }

        // -------------------- TEST WSTAZKI: 1 zakladka / n przyciskow --------------------
        private static int _testN = 0;
        private static RibbonPanelSource _testSrc;
        private static RibbonTab _testTab;

        /// <summary>
        /// Rebuilds the tab with id TEST_TAB from scratch with n buttons; n of 0 just removes it.
        /// Only that tab is ever removed, and afterwards a previous active tab that was not the
        /// test tab is made active again.
        /// </summary>
        private static void BudujTest(int n)
        {
            try
            {
                var ps = RibbonServices.RibbonPaletteSet;
                if (ps == null) { Log.W("RIBTEST: ps null"); return; }
                var rc = ps.RibbonControl;
                if (rc == null) { Log.W("RIBTEST: rc null"); return; }
                RibbonTab prev = null; try { prev = rc.ActiveTab; } catch { }
                // If the test tab was active it is about to be removed, so another tab must be
                // chosen instead of restoring it.
                bool przytrzymaj = prev != null && "TEST_TAB".Equals(prev.Id);   // aktywna byla zakladka testowa
                // usuwamy wylacznie TEST_TAB
                try { var dead = rc.FindTab("TEST_TAB"); if (dead != null) rc.Tabs.Remove(dead); } catch (Exception ex) { Log.W("RIBTEST remove: " + ex.Message); }
                if (n > 0)
                {
                    var tab = new RibbonTab { Id = "TEST_TAB", Title = "TEST", Name = "TEST" };
                    var src = new RibbonPanelSource();
                    var pan = new RibbonPanel { Source = src };
                    tab.Panels.Add(pan);
                    // Button ids run TB1 to TBn, so each rebuild recreates the same ids.
                    for (int i = 1; i <= n; i++)
                    {
                        var b = new RibbonButton { Id = "TB" + i, Text = "Btn" + i, ShowText = true };
                        try
                        {
                            // Each button carries the MELMELIN command macro as its parameter,
                            // handled by GsaiRibbonRunner; a failure here still adds the button
                            // without it.
                            b.CommandParameter = "^C^C_MELMELIN ";
                            b.CommandHandler = new GsaiRibbonRunner();
                        }
                        catch { }
                        src.Items.Add(b);
                    }
                    rc.Tabs.Add(tab);
                }
                try
                {
                    if (prev != null && !przytrzymaj) rc.ActiveTab = prev;
                    else
                    {
                        // Falls back to the first visible tab that is not the test tab; if there
                        // is none, the active tab is left as the ribbon set it.
                        foreach (var t in rc.Tabs)
                            if (t is RibbonTab rt && rt.IsVisible && !"TEST_TAB".Equals(rt.Id))
                            { rc.ActiveTab = rt; break; }
                    }
                }
                catch (Exception ex) { Log.W("RIBTEST akt: " + ex.Message); }
                Log.W("RIBTEST: PRZEBUDOWANO zakladke TEST z " + n + " przyciskami (akt przywrocona)");
            }
            catch (Exception ex) { Log.W("RIBTEST err: " + ex.ToString()); }
        }

        /// <summary>
        /// Calls TogglFav on the panel with "GSAI_DACH" and null for the other arguments; it does
        /// nothing before the panel exists.
        /// </summary>
        [CommandMethod("GSAI_RIBTEST_GWIAZDKA")]
        public static void RibTestGwiazdka()
        {
            try
            {
                if (_panel == null) { Log.Wf("RIBTEST_GWIAZDKA: panel nie istnieje"); return; }
                Log.Wf("RIBTEST_GWIAZDKA: przelaczam GSAI_DACH");
                _panel.TogglFav("GSAI_DACH", null, null);
            }
            catch (Exception ex) { Log.Wf("RIBTEST_GWIAZDKA: " + ex.Message); }
        }

        /// <summary>
        /// Each call raises the count by one and rebuilds the whole tab with that many buttons.
        /// </summary>
        [CommandMethod("GSAI_RIBTEST")]   // dodaje 1 przycisk
        public static void RibTest()
        { _testN += 1; BudujTest(_testN); }

        /// <summary>
        /// The count never goes below zero; at zero the test tab is removed.
        /// </summary>
        [CommandMethod("GSAI_RIBTEST_DEL")] // usuwa 1 przycisk
        public static void RibTestDel()
        { if (_testN > 0) _testN -= 1; BudujTest(_testN); }
    }
}
