/*
 * Builds a tool panel from a JSON manifest, the release string and a list of banners, lays it out
 * and shows the first unfiltered list; the order of these steps is fixed in the constructor.
 * Manifest fields may hold one string or a per-language object, which is resolved by a market code
 * read from a separate JSON file. Timers run only while the panel is visible: hiding stops them,
 * and showing restarts some of them and runs the restart and update checks at once. Pixel sizes go
 * through the UI scale factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelmeLin
{
    // Panel-harmonijka GSAI: narzedzia pogrupowane w branze, wyszukiwarka i dolny pasek.
    // manifest.json czytany z katalogu aktywnych narzedzi, fallback skrypty\.
    public partial class GsaiToolPanel : UserControl
    {
        /// <summary>
        /// Each entry here has a non-empty Command; the constructor replaces this list with the
        /// manifest result, which is empty when the manifest is missing or cannot be read.
        /// </summary>
        List<Tool> _tools = new List<Tool>();
        Motyw _m;
        TextBox _search;
        Panel _scroll;     // przewijalna lista kategorii
        Panel _inner;      // tor przewijalny o szerokosci listy
        Panel _body;       // split: lista (lewo) | rail (prawo)
        Panel _rail;
        Panel _content;
        int _lastW = -1;
        bool _prevDok;
        List<Control> _cards = new List<Control>();
        const int RAILW = 200;   // szerokosc railu, px
        TableLayoutPanel _tl;    // ramki: theme / lista / dolny pasek
        const int R_HERO = 2, R_UPD = 3;
        Label _verLbl;
        Panel _themeBtn;
        string _branza = "Architektura";
        Panel _updbar;
        Panel _foot;
        Panel _led;
        Label _updTxt;
        FlowLayoutPanel _recentHost;
        Label _ledTxt;
        string _prevBranza = "";
        string _release = "";
        string _ledStan = "zielony";
        bool _ledOn = true;
        int _ledN;
        Timer _blink, _restartTimer, _updTimer, _syncTimer;
        ToolTip _tt;
        List<Baner> _banery = new List<Baner>();
        int _heroIdx;
        Panel _heroPanel;
        Timer _heroTimer;
        Timer _resizeDeb;
        Timer _dokT;
        Timer _ribTimer;
        /// <summary>
        /// Every size passed through D is multiplied by this factor.
        /// </summary>
        float _sc = 1f;   // skala UI
        Color _err = Color.FromArgb(224, 90, 138);
        Color _ok = Color.FromArgb(46, 160, 67);     // zielona kropka #2EA043
        DateTime _updTloOd = DateTime.MinValue;

        const string GSAI_TAB_ID = "ID_GSAITAB";
        const string GSAI_PANEL_ID = "RBP_GSAI";
        const string BASE_STABLE = "https://aktualizacje.example/";
        const string BASE_TEST = "https://aktualizacje.example/test/";
        const string UWAGI_URL = "https://aktualizacje.example/changelog/uwagi.php";
        const string UWAGI_TOKEN = "UWAGI_TOKEN_PLACEHOLDER";
        const int UWAGI_TRESC_MAX = 2000;
        const int UWAGI_OBRAZ_ILE = 3;
        /// <summary>
        /// This equals 3 * 1024 * 1024 bytes, or 3 MiB.
        /// </summary>
        const long UWAGI_OBRAZ_MAX_B = 3145728L;
        const string TXT_BRAK_LICENCJI = "Narzędzia nie zostały włączone — wygasła licencja GstarCAD.\nOdnów licencję albo wersję próbną, potem uruchom GstarCAD ponownie.";
        const string TT_BRAK_LICENCJI = "GSAI wykrył wygasłą licencję GstarCAD i dlatego nie włączył narzędzi.\nOdnów licencję albo wersję próbną, potem uruchom GstarCAD ponownie.";
        const string KROTKI_BRAK_LICENCJI = "Brak licencji";

        FlowLayoutPanel _mruHost;
        string _mruSygn;
        int _mruTrwa;
        Font _fMru8;
        Font _fMru10;
        static Image _appIkonaCache;
        static bool _appIkonaTried;
        Image _znakCache;
        string _znakDlaMotywu;

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // With this style Windows paints the control and all its children off-screen in
                // one pass, from the bottom layer up, so the nested panels show less flicker.
                cp.ExStyle |= 0x02000000;   // WS_EX_COMPOSITED
                return cp;
            }
        }

        public GsaiToolPanel()
        {
            DoubleBuffered = true;
            _m = Motyw.Dla(Reg.Theme());
            _tools = WczytajManifest();
            _release = Wersja();
            _banery = WczytajBanery();
            BudujUklad();
            Przebuduj("");   // widok poczatkowy: lista (bez wyszukiwania)
            DiodaStart();
            // Each tick moves to the next banner and wraps around: with 3 banners the index goes
            // 0, 1, 2, 0. With zero or one banner nothing changes. An Invalidate that fails, for
            // example on a disposed panel, is ignored.
            _heroTimer = new Timer { Interval = 6000 };   // rotacja banerow
            _heroTimer.Tick += (s, e) =>
            {
                if (_banery.Count > 1) { _heroIdx = (_heroIdx + 1) % _banery.Count; try { _heroPanel?.Invalidate(); } catch { } }
            };
            _heroTimer.Start();
        }

        // Zatrzymuje timery panelu, gdy nie jest widoczny.
        void TimeryWstrzymaj()
        {
            // Includes the sync timer and the banner timer; null timers are skipped.
            foreach (var t in new Timer[] { _blink, _restartTimer, _updTimer, _heroTimer, _syncTimer })
                try { if (t != null) t.Stop(); } catch { }
        }

        void TimeryWznow()
        {
            // Only three timers restart here; the sync timer is not restarted by this method.
            foreach (var t in new Timer[] { _blink, _restartTimer, _updTimer })
                try { if (t != null) t.Start(); } catch { }
            // The banner timer restarts under the same rule as its tick: only when there are at
            // least two banners to rotate.
            try { if (_heroTimer != null && _banery.Count > 1) _heroTimer.Start(); } catch { }
            // natychmiast skan po wznowieniu, nie czeka na okresowy tick
            try { SprawdzRestart(); } catch { }
            try { SprawdzUpdateTlo(); } catch { }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // A hidden panel stops its timers and does nothing else.
            if (!Visible) { TimeryWstrzymaj(); return; }
            // BeginInvoke needs a window handle, so a panel shown before its handle exists skips
            // the resume.
            if (Visible && IsHandleCreated)
            {
                TimeryWznow();
                // The call is queued, so layout and repaint run after the current visibility
                // change has finished.
                try { BeginInvoke(new Action(() => {
                    // ponowny uklad i odrysowanie po pokazaniu
                    try { PerformLayout(); _verLbl?.PerformLayout(); Invalidate(true); } catch { }
                })); } catch { }
            }
        }

        List<Tool> WczytajManifest()
        {
            var lista = new List<Tool>();
            try
            {
                // Looks in the active tools folder first and falls back to the scripts root. The
                // path named in the log is the last one tried.
                string sciezka = Path.Combine(AktywnyNarzKatalog(), "manifest.json");
                if (!File.Exists(sciezka))
                    sciezka = Path.Combine(SkryptyRoot(), "manifest.json");
                if (!File.Exists(sciezka))
                {
                    Log.W("[BLAD] brak manifest.json: " + sciezka);
                    return lista;
                }
                using (var doc = JsonDocument.Parse(File.ReadAllText(sciezka)))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement narzedzia;
                    // Two shapes are accepted: a bare array of tools, or an object holding that
                    // array under "narzedzia".
                    if (root.ValueKind == JsonValueKind.Array)
                        narzedzia = root;
                    else if (!root.TryGetProperty("narzedzia", out narzedzia))
                    {
                        Log.W("[BLAD] manifest bez 'narzedzia'");
                        return lista;
                    }
                    // If "narzedzia" is not an array, EnumerateArray throws. The catch below then
                    // logs the error, and the returned list stays empty.
                    foreach (JsonElement el in narzedzia.EnumerateArray())
                    {
                        var t = new Tool();
                        t.Command = Str(el, "command");
                        t.Nazwa = Str(el, "nazwa");
                        t.Opis = Str(el, "opis");
                        t.Kategoria = Str(el, "kategoria");
                        t.KatId = Str(el, "kategoria_id");
                        // Str returns "" for a missing key, so an entry without a command is
                        // dropped and never reaches the list.
                        if (t.Command.Length > 0) lista.Add(t);
                    }
                }
                Log.W("manifest: " + lista.Count + " narzedzi");
            }
            catch (Exception ex)
            {
                // Parse and I/O errors end up here. The list is returned as collected so far.
                Log.W("[BLAD] manifest: " + ex.Message);
            }
            return lista;
        }

        // Pole tekstowe manifestu; slownik {PL,DE,RO} rozwiazywany wg rynku.
        static string Str(JsonElement e, string k)
        {
            try
            {
                JsonElement v;
                // A missing key gives "", not null.
                if (!e.TryGetProperty(k, out v)) return "";
                if (v.ValueKind == JsonValueKind.String) return v.GetString();
                if (v.ValueKind == JsonValueKind.Object)
                {
                    Log.W("manifest: pole '" + k + "' jest slownikiem {PL,DE,RO} zamiast tekstu — krok lokalizacji rynku nie wykonal sie na tym pliku; rozwiazuje sam");
                    // Languages are tried in this order: the market code, then PL, DE and RO. With
                    // market DE and {"PL":"a","DE":"b"}, the result is "b".
                    foreach (string jezyk in new string[] { RynekKod(), "PL", "DE", "RO" })
                    {
                        JsonElement tekst;
                        if (jezyk != null && v.TryGetProperty(jezyk, out tekst) && tekst.ValueKind == JsonValueKind.String)
                            return tekst.GetString();
                    }
                    // If no known language key holds a string, the first string property in the
                    // object is used, in document order.
                    foreach (JsonProperty p in v.EnumerateObject())
                    {
                        if (p.Value.ValueKind == JsonValueKind.String)
                            return p.Value.GetString();
                    }
                }
                // Numbers, arrays, booleans and objects without any string value all give "".
                return "";
            }
            catch
            {
                return "";
            }
        }

        // Kod rynku z current.json (PL/DE/RO), domyslnie PL.
        static string RynekKod()
        {
            try
            {
                // The file lives in the user's local application data, under GSAI\skrypty.
                string sciezka = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSAI", "skrypty", "current.json");
                if (!File.Exists(sciezka)) return "PL";
                using (var doc = JsonDocument.Parse(File.ReadAllText(sciezka)))
                {
                    JsonElement rynek;
                    if (doc.RootElement.TryGetProperty("rynek", out rynek) && rynek.ValueKind == JsonValueKind.String)
                    {
                        // The value is trimmed and upper-cased, so " de " becomes "DE". Any other
                        // code, such as "FR", falls through to the "PL" default.
                        string kod = (rynek.GetString() ?? "").Trim().ToUpperInvariant();
                        if (kod == "PL" || kod == "DE" || kod == "RO") return kod;
                    }
                }
            }
            catch { }
            return "PL";
        }

        /// <summary>
        /// Rounds the scaled value to the nearest pixel. Math.Round uses banker's rounding: 200 at
        /// scale 1.25 gives 250, but 10 at scale 1.25 gives 12.5, which rounds to 12.
        /// </summary>
        int D(int v)
        {
            return (int)Math.Round(v * _sc);
        }
    }
}
