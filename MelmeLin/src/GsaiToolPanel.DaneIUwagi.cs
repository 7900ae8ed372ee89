/*
 * Helpers for the GSAI tool panel. They read state files under the local application data folder
 * (current.json for the release and the active tools directory, stan-narzedzi.json for whether
 * tools are enabled, a changelog, and the "what's new" baseline). They run commands in the active
 * drawing by sending command strings, and debounce a ribbon resync through a WinForms timer. The
 * feedback dialog collects text, an email and screenshot paths, then hands a snapshot to
 * WyslijUwage on a pool thread, which posts JSON and reports back through a callback marshalled
 * onto the dialog's thread. The changelog dialog marks entries newer than the stored baseline,
 * then moves the baseline forward. Most file and JSON reads swallow exceptions and fall back to a
 * default value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using App = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace MelmeLin
{
    /// <summary>Panel ze zbiorami narzędzi GSAI.</summary>
    public partial class GsaiToolPanel : UserControl
    {
        /// <summary>
        /// Reads a public property by name through reflection and returns it as text, with distinct
        /// markers so callers can tell the cases apart: "&lt;null&gt;" for a null object, "-" when
        /// the type has no such property, "null" for a null value, and "err" when the lookup or the
        /// getter throws.
        /// </summary>
        private static string Ref(object o, string prop)
        {
            try
            {
                if (o == null) return "<null>";
                PropertyInfo p = o.GetType().GetProperty(prop);
                if (p == null) return "-";
                object v = p.GetValue(o);
                return v == null ? "null" : v.ToString();
            }
            catch { return "err"; }
        }
        /// <summary>
        /// Tries three PNG files in order and returns the first that exists: the command's 32 px
        /// icon in the active tools directory, the same name in the scripts root, then the generic
        /// app icon. The command is lowercased first, so "GSAI_SYNC" looks for
        /// ico_gsai_sync_32.png. Returns null when none exist or anything throws, including a null
        /// cmd.
        /// </summary>
        private static System.Windows.Media.ImageSource IkonaWpf(string cmd)
        {
            try
            {
                string kl = cmd.ToLowerInvariant();
                string rIco = Path.Combine(AktywnyNarzKatalog(), "ribbon-icons");
                string r2 = Path.Combine(SkryptyRoot(), "ribbon-icons");
                string[] kand = new[]
                {
                    Path.Combine(rIco, "ico_" + kl + "_32.png"),
                    Path.Combine(r2, "ico_" + kl + "_32.png"),
                    Path.Combine(SkryptyRoot(), "ikony", "app-ikona-52.png"),
                };
                foreach (string p in kand)
                {
                    // A file that exists but fails to decode throws out of the loop into the
                    // catch, so later candidates are not tried and the result is null.
                    if (!File.Exists(p)) continue;
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. Freeze makes the image immutable, so it can be used from a
                    // thread other than the one that built it.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(p, UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch { }
            return null;
        }
        // Przy zamknięciu panelu odpala zaległy sync wstążki (GSAI_SYNC),
        // żeby kolejny start ruszył z aktualnymi ikonami.
        internal void FlushSyncWstazki()
        {
            try
            {
                // A sync is pending only while the timer is enabled. Stopping it first means the
                // Tick handler cannot send GSAI_SYNC a second time.
                if (_syncTimer != null && _syncTimer.Enabled)
                {
                    _syncTimer.Stop();
                    Log.Wf("flush sync wstazki (zamkniecie panelu) -> GSAI_SYNC");
                    Odpal("GSAI_SYNC");
                }
            }
            catch { }
        }
        /// <summary>
        /// Debounces ribbon resync requests: each call restarts a 1500 ms countdown, so a burst of
        /// calls sends GSAI_SYNC once, 1500 ms after the last call. The timer and both handlers are
        /// created only on the first call, so HandleDestroyed gets a single subscription that
        /// flushes a pending sync when the panel goes away.
        /// </summary>
        private void ZaplanujSyncWstazki()
        {
            if (_syncTimer == null)
            {
                _syncTimer = new System.Windows.Forms.Timer { Interval = 1500 };
                _syncTimer.Tick += delegate
                {
                    // Stopping inside Tick makes the timer one-shot; a WinForms timer would
                    // otherwise repeat every interval.
                    _syncTimer.Stop();
                    Log.Wf("sync wstazki -> GSAI_SYNC");
                    Odpal("GSAI_SYNC");
                    // After the command is sent, activation goes back to the host application's
                    // main window.
                    FokusGS();
                };
                HandleDestroyed += delegate { FlushSyncWstazki(); };
            }
            // Stop followed by Start resets the countdown, which is what makes repeated calls push
            // the sync later.
            _syncTimer.Stop();
            _syncTimer.Start();
        }
        private static void FokusGS()
        {
            // user32: SetForegroundWindow nie zabiera aktywacji procesowi,
            // który sam nie ma foregroundu (blokada foreground-lock).
            try
            {
                // Uses the current process's main window handle. The handle is zero when the
                // process has no main window, and then nothing is done.
                IntPtr h = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (h != IntPtr.Zero) SetForegroundWindow(h);
            }
            catch { }
        }
        /// <summary>
        /// Sends a command string to the active document. When no document is active it only logs
        /// and returns. Exceptions are logged and not rethrown, so callers never see a failure.
        /// </summary>
        private void Odpal(string cmd)
        {
            try
            {
                var doc = App.DocumentManager.MdiActiveDocument;
                if (doc == null) { Log.W("[BLAD] brak dokumentu — nie odpalam " + cmd); return; }
                // The trailing space ends the command the way Enter would.
                doc.SendStringToExecute(cmd + " ", true, false, true);
                Log.W("klik -> " + cmd);
            }
            catch (Exception ex) { Log.W("[BLAD] odpal " + cmd + ": " + ex.Message); }
        }

        /// <summary>
        /// Only the tool's text is folded here, so qf must already be lowercase and free of Polish
        /// diacritics. An empty query matches every tool. Example: query "linia" matches a Nazwa of
        /// "Linia łamana" because folding turns it into "linia lamana".
        /// </summary>
        private static bool Pasuje(Tool t, string qf)
        {
            if (qf.Length == 0) return true;
            return Fold(t.Nazwa + " " + t.Opis + " " + t.Command + " " + t.Kategoria).Contains(qf);
        }

        /// <summary>
        /// Lowercases with the invariant culture and then maps the nine Polish lowercase diacritic
        /// letters to ASCII. Uppercase letters are covered because lowercasing comes first: "ŁĄKA"
        /// becomes "łąka" and then "laka". Null becomes "".
        /// </summary>
        private static string Fold(string s)
        {
            if (s == null) return "";
            s = s.ToLowerInvariant();
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case 'ą': b.Append('a'); break;
                    case 'ć': b.Append('c'); break;
                    case 'ę': b.Append('e'); break;
                    case 'ł': b.Append('l'); break;
                    case 'ń': b.Append('n'); break;
                    case 'ó': b.Append('o'); break;
                    case 'ś': b.Append('s'); break;
                    case 'ż': b.Append('z'); break;
                    case 'ź': b.Append('z'); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }
        private static string Skroc(string s, int n)
        {
            if (s == null) return "";
            // The result is at most n characters including the ellipsis: "Narzędzia" (9 chars)
            // with n = 5 gives "Narz" plus "…". Null gives "".
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }

        // ---------------------------------------------------------------
        // DANE / WERSJA
        // ---------------------------------------------------------------

        private static string CurrentPath()
        {
            // current.json in the scripts root is read by both Wersja and
            // AktywnyNarzKatalogZPliku.
            return Path.Combine(SkryptyRoot(), "current.json");
        }

        // stan-narzedzi.json: ok=false oznacza wyłączone narzędzia (np. wygasła licencja),
        // powod podaje przyczynę
        private static bool NarzedziaOk(out string powod)
        {
            powod = "";
            try
            {
                string p = Path.Combine(SkryptyRoot(), "stan-narzedzi.json");
                if (!File.Exists(p)) return true;
                JsonElement r = JsonDocument.Parse(File.ReadAllText(p)).RootElement;
                // Only a literal JSON false disables the tools. A missing file, unparsable JSON, a
                // missing "ok", or any other value all count as enabled, and powod stays "" unless
                // "powod" is present.
                if (r.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.False)
                {
                    if (r.TryGetProperty("powod", out JsonElement pw)) powod = pw.GetString() ?? "";
                    return false;
                }
            }
            catch { }
            return true;
        }

        // brak licencji: zastąp placeholder zakładki jednym komunikatem
        private int DodajPusto(string zwykly, int w, int y)
        {
            // The reason is discarded here. When tools are disabled, the licence message replaces
            // the normal placeholder text, and the call's result is passed back to the caller
            // unchanged.
            if (!NarzedziaOk(out _)) return DodajInfo(TXT_BRAK_LICENCJI, w, y, 68, _m.AmberTxt);
            return DodajInfo(zwykly, w, y);
        }

        private static string SkryptyRoot()
        {
            // Resolves to LocalApplicationData\GSAI\skrypty, recomputed on each call. All state
            // files in this class are located relative to it.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GSAI", "skrypty");
        }

        // Katalog aktywnej wersji narzędzi: wersje\narzedzia-<narzedzia z current.json>,
        // a gdy go brak — skrypty\.
        private static string AktywnyNarzKatalog()
        {
            // The resolved directory is cached in a static field and re-read from current.json
            // only when the field is unset or the cached directory no longer exists. A change to
            // current.json is therefore not picked up while the old directory is still present.
            if (_aktywnyNarzKatalog == null || !Directory.Exists(_aktywnyNarzKatalog))
                _aktywnyNarzKatalog = AktywnyNarzKatalogZPliku();
            return _aktywnyNarzKatalog;
        }

        /// <summary>
        /// With "narzedzia": "1.4" in current.json, the result is skrypty\wersje\narzedzia-1.4,
        /// provided that directory exists. A missing file, a non-string or empty value, a missing
        /// directory, or a parse error all fall back to the scripts root.
        /// </summary>
        private static string AktywnyNarzKatalogZPliku()
        {
            try
            {
                string cur = CurrentPath();
                if (File.Exists(cur))
                {
                    JsonElement r = JsonDocument.Parse(File.ReadAllText(cur)).RootElement;
                    if (r.TryGetProperty("narzedzia", out JsonElement n)
                        && n.ValueKind == JsonValueKind.String)
                    {
                        string rel = n.GetString();
                        if (!string.IsNullOrEmpty(rel))
                        {
                            string d = Path.Combine(SkryptyRoot(), "wersje", "narzedzia-" + rel);
                            if (Directory.Exists(d)) return d;
                        }
                    }
                }
            }
            catch { }
            return SkryptyRoot();
        }

        /// <summary>
        /// Returns the "release" string from current.json, or "" when the file, the property or a
        /// string value is missing, or when parsing fails. ZglosUwagi shows "?" in place of "".
        /// </summary>
        private static string Wersja()
        {
            try
            {
                string path = CurrentPath();
                if (File.Exists(path))
                {
                    using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
                    {
                        if (doc.RootElement.TryGetProperty("release", out JsonElement rel)
                            && rel.ValueKind == JsonValueKind.String)
                            return rel.GetString() ?? "";
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the integer "epoka" from a JSON text, or 0 otherwise. Invalid JSON and a
        /// non-numeric value throw into the catch, and a fractional number makes TryGetInt64 return
        /// false; all of these give 0.
        /// </summary>
        private static long EpokaZ(string json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                    if (doc.RootElement.TryGetProperty("epoka", out JsonElement e) && e.TryGetInt64(out long v))
                        return v;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Reads the per-user registry value "Channel". The result is "test" only when the value is
        /// a string that trims and lowercases to "test", so " Test " counts. A missing key (k is
        /// null), a non-string value, or any other text gives "stable".
        /// </summary>
        private static string Kanal()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\quarorex\GSAI"))
                {
                    string v = k?.GetValue("Channel") as string;
                    if (v != null && v.Trim().ToLowerInvariant() == "test") return "test";
                }
            }
            catch { }
            return "stable";
        }

        private static string VersionUrl()
        {
            // The channel picks the base address constant, and the version file name is appended
            // to it.
            return (Kanal() == "test" ? BASE_TEST : BASE_STABLE) + "version.json";
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute hands the address to the shell so it opens in the default browser.
            // Without it, Process.Start would try to run it as an executable. Failures are only
            // logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.W("[BLAD] open url " + url + ": " + ex.Message); }
        }

        // --- Zgłoś uwagi (okno ze zrzutami → POST) -------
        private void ZglosUwagi(string cmd)
        {
            try
            {
                string wer = Wersja();
                if (string.IsNullOrEmpty(wer)) wer = "?";
                // Holds file paths only. The files are read again at send time in WyslijUwage.
                var zrzuty = new List<string>();

                Form dlg = new Form
                {
                    Text = "Zgłoś uwagi", FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent,
                    ClientSize = new Size(D(520), D(556)), MaximizeBox = false, MinimizeBox = false,
                    BackColor = _m.Page, Font = new Font("Segoe UI", 9f), ShowIcon = false,
                };
                Label naglowek = new Label
                {
                    Text = "Zgłoś uwagi do narzędzia", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = _m.Title,
                    BackColor = _m.Sec, Left = D(0), Top = D(0), Width = D(520), Height = D(38),
                    TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(D(16), D(0), D(0), D(0)),
                };
                Label zakres = new Label
                {
                    Text = (string.IsNullOrEmpty(cmd) ? "(ogólne)" : cmd) + "   ·   wersja " + wer,
                    ForeColor = _m.Muted, BackColor = _m.Sec, Left = D(0), Top = D(38), Width = D(520), Height = D(22),
                    TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(D(16), D(0), D(0), D(0)),
                };
                Label wstep = new Label
                {
                    Text = "Coś nie gra albo masz pomysł na usprawnienie? Napisz — trafia prosto do nas, wrócimy mailem.",
                    ForeColor = _m.Muted, Left = D(16), Top = D(70), Width = D(488), Height = D(44),
                };
                Label lblTresc = new Label { Text = "Twoja uwaga", ForeColor = _m.Ink, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Left = D(16), Top = D(116), AutoSize = true };
                TextBox tbox = new TextBox
                {
                    Multiline = true, ScrollBars = ScrollBars.Vertical, Left = D(16), Top = D(138), Width = D(488), Height = D(138),
                    BackColor = _m.Card, ForeColor = _m.Ink, BorderStyle = BorderStyle.FixedSingle,
                };
                Label lic = new Label { Text = "0 / " + UWAGI_TRESC_MAX, ForeColor = _m.Muted, Font = new Font("Segoe UI", 8f), Left = D(420), Top = D(279), AutoSize = true };
                // The counter updates live but does not stop typing. The length limit is enforced
                // only on send, against the trimmed text.
                tbox.TextChanged += delegate { lic.Text = tbox.Text.Length + " / " + UWAGI_TRESC_MAX; };
                Label lblEmail = new Label { Text = "Twój email", ForeColor = _m.Ink, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Left = D(16), Top = D(300), AutoSize = true };
                TextBox ebox = new TextBox
                {
                    Left = D(16), Top = D(322), Width = D(488), BackColor = _m.Card, ForeColor = _m.Ink, BorderStyle = BorderStyle.FixedSingle,
                };
                Label plus = new Label
                {
                    Text = "＋ Dodaj zrzut", ForeColor = _m.Blue, BackColor = _m.Card, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    Left = D(16), Top = D(356), AutoSize = true, Cursor = Cursors.Hand, Padding = new Padding(D(8), D(5), D(8), D(5)),
                    BorderStyle = BorderStyle.FixedSingle,
                };
                Label zlbl = new Label { Text = "dołączono 0 / " + UWAGI_OBRAZ_ILE, ForeColor = _m.Muted, Font = new Font("Segoe UI", 8.5f), Left = plus.Left + plus.PreferredWidth + D(14), Top = D(360), AutoSize = true };
                plus.Click += delegate
                {
                    // The count limit is checked before the file picker opens, so a full list
                    // never shows the picker.
                    if (zrzuty.Count >= UWAGI_OBRAZ_ILE) { MessageBox.Show(dlg, "Najwyżej 3 zrzuty.", "GSAI", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog { Filter = "Zrzuty (PNG, JPG)|*.png;*.jpg;*.jpeg", Title = "Dodaj zrzut" };
                    if (fd.ShowDialog(dlg) != DialogResult.OK) return;
                    try
                    {
                        var info = new FileInfo(fd.FileName);
                        // The size limit is checked for each file separately, against its length
                        // on disk.
                        if (info.Length > UWAGI_OBRAZ_MAX_B) { MessageBox.Show(dlg, "Plik jest za duży (najwyżej ~3 MB łącznie).", "GSAI", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        // The full decode only checks that the file is a readable image. The
                        // bitmap is not kept; only the path is stored. A decode failure lands in
                        // the catch, and the path is not added.
                        bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bmp.UriSource = new Uri(fd.FileName); bmp.EndInit(); bmp.Freeze();
                        zrzuty.Add(fd.FileName);
                        zlbl.Text = "dołączono " + zrzuty.Count + " / " + UWAGI_OBRAZ_ILE;
                    }
                    catch { MessageBox.Show(dlg, "Nie udało się wczytać pliku.", "GSAI", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                };
                Label lblInne = new Label { Text = "Inne pliki (DWG, LSP, PDF): mailem na uwagi@pomoc.example", ForeColor = _m.Muted, Font = new Font("Segoe UI", 8.5f), Left = D(16), Top = D(392), AutoSize = true };
                Label stat = new Label { Text = "", Left = D(16), Top = D(414), Width = D(488), Height = D(44), ForeColor = _m.Muted };
                Button wys = new Button { Text = "Wyślij", Left = D(16), Top = D(508), Width = D(130), Height = D(32), FlatStyle = FlatStyle.Flat, BackColor = _m.Blue, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
                wys.FlatAppearance.BorderSize = 0;
                // The flag and the disabled button both block a second send while one is running.
                // Both are reset only on failure, because success closes the dialog.
                bool wysylanie = false;
                wys.Click += delegate
                {
                    if (wysylanie) return;
                    string tresc = (tbox.Text ?? "").Trim();
                    if (tresc.Length > UWAGI_TRESC_MAX)
                    {
                        MessageBox.Show(dlg, "Za długa wiadomość — najwyżej " + UWAGI_TRESC_MAX + " znaków.", "GSAI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The message can be empty if at least one screenshot is attached, and
                    // screenshots are optional when there is text.
                    if (tresc.Length == 0 && zrzuty.Count == 0)
                    {
                        MessageBox.Show(dlg, "Opisz uwagę lub dołącz zrzut.", "GSAI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    wysylanie = true;
                    wys.Enabled = false;
                    stat.ForeColor = _m.Muted;
                    stat.Text = "Wysyłam…";
                    // The send runs on the thread pool so the blocking HTTP call does not freeze
                    // the dialog. The text boxes are read here, on the UI thread, before the task
                    // starts.
                    // The worker gets a copy of the list, since "+ Dodaj zrzut" stays usable.
                    List<string> doWyslania = new List<string>(zrzuty);
                    Task.Run(() => WyslijUwage(cmd, wer, tresc, (ebox.Text ?? "").Trim(), doWyslania, delegate(bool ok, string blad)
                    {
                        // The callback runs on the pool thread, so BeginInvoke posts the UI update
                        // to the dialog's thread. On success, setting DialogResult closes the
                        // modal dialog. On failure, the error shows in amber and sending can be
                        // retried.
                        dlg.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate
                        {
                            if (ok) { stat.ForeColor = _m.Muted; stat.Text = "Uwaga wysłana. Dziękujemy za pomoc w rozwoju GSAI."; dlg.DialogResult = DialogResult.OK; }
                            else { stat.ForeColor = _m.AmberTxt; stat.Text = blad; wys.Enabled = true; wysylanie = false; }
                        }));
                    }));
                };
                // The controls are added only after every handler is wired. The font list below
                // depends on all of them being children of the dialog.
                foreach (Control cc in new Control[] { naglowek, zakres, wstep, lblTresc, tbox, lic, lblEmail, ebox, plus, zlbl, lblInne, stat, wys })
                    dlg.Controls.Add(cc);
                // The dialog does not dispose its controls' fonts; they go after it.
                List<Font> fonty = new List<Font>();
                // A control without its own font reports the form's font, so the dialog's base
                // font is in this list as well.
                foreach (Control cc in dlg.Controls) fonty.Add(cc.Font);
                // ShowDialog blocks until the dialog closes. The using block then disposes the
                // form and its controls, and only after that are the fonts released.
                using (dlg) dlg.ShowDialog(this);
                foreach (Font f in fonty) f.Dispose();
            }
            catch (Exception ex)
            {
                Log.W("[BLAD] zglos uwagi: " + ex.Message);
                OpenUrl("https://pomoc.example");
            }
        }

        // --- Co nowego ---------------------------------------------------------
        private static string ConowegoStatePath() { return Path.Combine(SkryptyRoot(), "gsai-conowego.json"); }

        /// <summary>
        /// Returns the stored "baseline" string, or "" when the file, the property or a string
        /// value is missing, or when parsing fails. An empty baseline marks every changelog entry
        /// as new.
        /// </summary>
        private static string ConowegoBaseline()
        {
            try
            {
                string p = ConowegoStatePath();
                if (File.Exists(p))
                {
                    JsonElement r = JsonDocument.Parse(File.ReadAllText(p)).RootElement;
                    if (r.TryGetProperty("baseline", out JsonElement b) && b.ValueKind == JsonValueKind.String) return b.GetString();
                }
            }
            catch { }
            return "";
        }

        private static void ConowegoZapiszBaseline(string data)
        {
            // Overwrites the state file with a single "baseline" property. Null is stored as "",
            // and write errors are ignored.
            try { File.WriteAllText(ConowegoStatePath(), JsonSerializer.Serialize(new Dictionary<string, string>{{"baseline", data ?? ""}})); }
            catch { }
        }

        /// <summary>
        /// Looks for changelog-app.json in the active tools directory first, then in the scripts
        /// root. The root may be an array, or an object holding the array under "wpisy" or else
        /// "items". Entries without a title are skipped and file order is kept. On an exception it
        /// logs and returns whatever entries were added before the failure.
        /// </summary>
        private static List<CnWpis> WczytajChangelog()
        {
            var lista = new List<CnWpis>();
            try
            {
                string p = Path.Combine(AktywnyNarzKatalog(), "changelog-app.json");
                if (!File.Exists(p)) p = Path.Combine(SkryptyRoot(), "changelog-app.json");
                if (!File.Exists(p)) return lista;
                JsonElement root = JsonDocument.Parse(File.ReadAllText(p)).RootElement;
                JsonElement it;
                if (root.ValueKind == JsonValueKind.Array) it = root;
                else if (!root.TryGetProperty("wpisy", out it) && !root.TryGetProperty("items", out it)) return lista;
                foreach (JsonElement w in it.EnumerateArray())
                {
                    var c = new CnWpis { Tytul = Str(w, "tytul"), Data = Str(w, "data"), Opis = Str(w, "opis_krotki") };
                    if (c.Tytul.Length > 0) lista.Add(c);
                }
            }
            catch (Exception ex) { Log.W("[conowego] " + ex.Message); }
            return lista;
        }

        private void CoNowego()
        {
            try
            {
                var wpisy = WczytajChangelog();
                // With no entries, no dialog is built and the help page opens in the browser
                // instead.
                if (wpisy.Count == 0) { OpenUrl("https://pomoc.example"); return; }
                // The old baseline is read before ConowegoZapiszBaseline overwrites it, so the
                // tags reflect what was new since the previous opening.
                string baseline = ConowegoBaseline();
                Form dlg = new Form
                {
                    Text = "Co nowego", FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent,
                    ClientSize = new Size(D(480), D(560)), MaximizeBox = false, MinimizeBox = false,
                    BackColor = _m.Page, Font = new Font("Segoe UI", 9f), ShowIcon = false,
                };
                Label head = new Label
                {
                    Text = "Co nowego w GSAI", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = _m.Title,
                    BackColor = _m.Sec, Dock = DockStyle.Top, Height = D(44), TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(D(16), D(0), D(0), D(0)),
                };
                DbPanel body = new DbPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = _m.Page, Padding = new Padding(D(16), D(8), D(16), D(8)) };
                int y = D(6), W = D(430);
                var tip = new ToolTip { ShowAlways = true, AutoPopDelay = 20000, InitialDelay = 350 };
                for (int i = 0; i < wpisy.Count; i++)
                {
                    CnWpis w = wpisy[i];
                    // The comparison is ordinal on strings, so it follows time order only if dates
                    // are zero-padded year-first text. An entry equal to the baseline is not new.
                    bool nowe = baseline.Length == 0 || string.Compare(w.Data, baseline, StringComparison.Ordinal) > 0;
                    // tytuł w JEDNYM wierszu: za długi skraca się wielokropkiem,
                    // pełny w podpowiedzi.
                    int tw = W - D(130);
                    var fCap = new Font("Segoe UI", 10f, FontStyle.Bold);
                    string cap = (w.Tytul ?? "");
                    if (TextRenderer.MeasureText(cap, fCap).Width > tw)
                    {
                        // Removes one character at a time until the title plus ellipsis fits,
                        // stopping at a single character. TrimEnd then drops a space left in front
                        // of the ellipsis.
                        while (cap.Length > 1 && TextRenderer.MeasureText(cap + "…", fCap).Width > tw)
                            cap = cap.Substring(0, cap.Length - 1);
                        cap = cap.TrimEnd() + "…";
                    }
                    var lbl = new Label
                    {
                        Text = cap, ForeColor = _m.Ink, Font = fCap,
                        Left = D(0), Top = y, Width = tw, AutoSize = false, Height = D(20),
                    };
                    tip.SetToolTip(lbl, w.Tytul);
                    body.Controls.Add(lbl);
                    if (nowe)
                    {
                        var tag = new Label
                        {
                            Text = "NOWE", ForeColor = Color.FromArgb(4, 34, 42), BackColor = Color.FromArgb(0, 183, 205),
                            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), Left = W - D(120), Top = y, AutoSize = true,
                            Padding = new Padding(D(4), D(2), D(4), D(2)),
                        };
                        body.Controls.Add(tag);
                    }
                    var dt = new Label
                    {
                        Text = w.Data, ForeColor = _m.Muted, Font = new Font("Segoe UI", 8f),
                        Left = W - D(74), Top = y + D(2), AutoSize = true,
                    };
                    body.Controls.Add(dt);
                    y += D(22);
                    if (w.Opis.Length > 0)
                    {
                        // opis: najwyżej 3 linie, pełny w podpowiedzi
                        var fOp = new Font("Segoe UI", 9f);
                        // The height of "Ag" gives one line's height, and the description box is
                        // capped at three lines.
                        int lhOp = TextRenderer.MeasureText("Ag", fOp).Height;
                        int opH = Math.Min(TextRenderer.MeasureText(w.Opis, fOp, new Size(W, 0), TextFormatFlags.WordBreak).Height, lhOp * 3);
                        var o = new Label
                        {
                            ForeColor = _m.Muted, Font = fOp, Left = D(0), Top = y, Width = W, AutoSize = false, Height = opH,
                        };
                        // The text is drawn in Paint rather than set as Text, so EndEllipsis can
                        // end the third line with "…". NoPrefix keeps "&" from being read as a
                        // mnemonic marker.
                        o.Paint += delegate(object s, PaintEventArgs ev)
                        {
                            TextRenderer.DrawText(ev.Graphics, w.Opis, fOp,
                                new Rectangle(0, 0, o.Width, o.Height), _m.Muted,
                                TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                        };
                        tip.SetToolTip(o, w.Opis);
                        body.Controls.Add(o);
                        y += opH + D(4);
                    }
                    // A 1-unit-high panel serves as the separator line, and y moves past it to the
                    // next entry.
                    var sep = new DbPanel { BackColor = _m.Bd, Left = D(0), Top = y, Width = W, Height = D(1) };
                    body.Controls.Add(sep);
                    y += D(12);
                }
                var more = new Label
                {
                    Text = "Zobacz więcej na pomoc.example", ForeColor = _m.Blue, Font = new Font("Segoe UI", 9f, FontStyle.Underline),
                    Left = D(0), Top = y + D(2), AutoSize = true, Cursor = Cursors.Hand,
                };
                more.Click += delegate { OpenUrl("https://pomoc.example"); };
                body.Controls.Add(more);
                dlg.Controls.Add(body);
                dlg.Controls.Add(head);
                // The first entry in file order becomes the new baseline before the dialog is
                // shown, so the next opening marks only entries whose date sorts after it.
                ConowegoZapiszBaseline(wpisy[0].Data);
                // fonty wpisow nie sa zwalniane razem z oknem; zwalniane po nim
                List<Font> fonty = new List<Font>();
                // Only the fonts of the body's controls are collected; they are disposed after the
                // dialog and tooltip are.
                foreach (Control cc in body.Controls) fonty.Add(cc.Font);
                using (dlg)
                using (tip)
                    dlg.ShowDialog(this);
                foreach (Font f in fonty) f.Dispose();
            }
            catch (Exception ex) { Log.W("[BLAD] co nowego: " + ex.Message); OpenUrl("https://pomoc.example"); }
        }

        // POST JSON na UWAGI_URL; wynik oddaje przez cb(ok, blad)
        private void WyslijUwage(string cmd, string wer, string tresc, string email, List<string> zrzuty, Action<bool, string> cb)
        {
            bool ok = false;
            string blad = "Nie udało się wysłać. Spróbuj później.";
            try
            {
                var obrazki = new List<string>();
                foreach (string p in zrzuty)
                {
                    try
                    {
                        byte[] b = File.ReadAllBytes(p);
                        // The size is checked again here because the file may have changed since
                        // it was picked.
                        if (b.Length <= UWAGI_OBRAZ_MAX_B) obrazki.Add(Convert.ToBase64String(b));
                    }
                    catch { }
                }
                // The field names form the request contract. "hp" is always sent as an empty
                // string, and screenshots go as an array of Base64 strings.
                string json = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    { "token", UWAGI_TOKEN },
                    { "hp", "" },
                    { "narzedzie", cmd ?? "" },
                    { "wersja", wer },
                    { "tresc", tresc },
                    { "email", email },
                    { "obrazki", obrazki },
                });
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = _http.PostAsync(UWAGI_URL, content).GetAwaiter().GetResult();
                string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    ok = doc.RootElement.TryGetProperty("ok", out JsonElement e)
                         && (e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.String && e.GetString() == "1"));
                    // A server "blad" string replaces the generic message with an "Odrzucono: "
                    // prefix. Otherwise the default message stays.
                    if (!ok && doc.RootElement.TryGetProperty("blad", out JsonElement br)
                        && br.ValueKind == JsonValueKind.String)
                        blad = "Odrzucono: " + br.GetString();
                }
            }
            catch (Exception ex) { Log.W("[uwagi POST] " + ex.Message); }
            cb(ok, blad);
        }

        /// <summary>
        /// Returns a flag for each path, in the same order, telling whether the file exists.
        /// Example: ["a.dwg", "b.dwg"] with only a.dwg present gives [true, false]. A path whose
        /// check throws stays false.
        /// </summary>
        private static bool[] MruIstnieje(List<string> pliki)
        {
            bool[] r = new bool[pliki.Count];
            for (int i = 0; i < pliki.Count; i++)
            {
                try { r[i] = File.Exists(pliki[i]); }
                catch { }
            }
            return r;
        }
    }
}
