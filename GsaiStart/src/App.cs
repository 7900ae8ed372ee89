/*
 * Loads the startup .py files registered for the current host profile through pyloader.grx, at
 * most once per Idle pass. On the first Idle the mode is fixed from the process variable
 * GSAI_LOADER_TICK, and only active mode (tick 0) loads anything. Initialize subscribes
 * DocumentCreated and arms a one-shot Idle handler, and each new drawing in active mode re-arms
 * it. A failed load is retried on later Idle passes with growing delays. A failed GSAI_LOADER.py
 * triggers a one-time diagnostic log and an attempt to load the pyloader*_*.dll module directly.
 * All state is static and shared by the event handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using G = Gssoft.Gscad;

// Loader plikow startup .py.
//
// Tryb jest ustalany przy pierwszym Idle:
//   TRYB_AKTYWNY jesli tick==0, PASYWNY jesli tick>0 (wtedy startup .py odpala pyloader).
// W trybie AKTYWNYM pliki .py ze startupu profilu (HKCU ...\Dialogs\Appload\Startup,
// w kolejnosci numerow) laduje eksport pyloader.grx, z ponowieniami w odstepach
// oraz diagnoza i naprawa PATH dla DLL Pythona.

namespace GsaiStart

{

    /// <summary>
    /// Registered with the host as an extension application, so the host calls Initialize on load
    /// and Terminate on unload.
    /// </summary>
    public class App : Gssoft.Gscad.Runtime.IExtensionApplication

    {

        /// <summary>
        /// Fixed log file path; Log swallows any error, so a missing folder only loses messages.
        /// </summary>
        const string LOG = @"C:\Users\Public\gs-ai\gsai-start.txt";

        /// <summary>
        /// Set once in NaIdle and never reset, so the mode chosen on the first Idle holds for the
        /// whole session.
        /// </summary>
        static int _tryb;                 // 0=nieustalony 1=PASYWNY 2=AKTYWNY
        /// <summary>
        /// True while NaIdle is subscribed; guards against subscribing the same handler twice.
        /// </summary>
        static bool _czekaIdle;

        [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string n);
        [DllImport("kernel32", CharSet = CharSet.Ansi)]    static extern IntPtr GetProcAddress(IntPtr h, string n);
        [DllImport("ntdll")] static extern int NtQueryInformationProcess(IntPtr h, int klasa, ref PBI pbi, int rozmiar, out int ret);

        /// <summary>
        /// Filled by NtQueryInformationProcess; only ParentPid is read, for the diagnostic log
        /// line.
        /// </summary>
        struct PBI
        {
            public IntPtr Exit;
            public IntPtr Peb;
            public IntPtr Affinity;
            public IntPtr Prio;
            public IntPtr Pid;
            public IntPtr ParentPid;
        }

        static void Log(string s)
        {
            try
            {
               
                // Before each append, a log already over 262144 bytes is deleted, so the file
                // restarts instead of growing without limit.
                if (File.Exists(LOG) && new FileInfo(LOG).Length > 262144) File.Delete(LOG);
                File.AppendAllText(LOG, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>
        /// Reads the tick from this process's environment; a missing or non-numeric value counts as
        /// 0, which NaIdle treats as the loader not running.
        /// </summary>
        static int Tick()
        {
            int t;
            return int.TryParse(Environment.GetEnvironmentVariable("GSAI_LOADER_TICK"), out t) ? t : 0;
        }

        public void Initialize()
        {
            Log("Initialize, tick=" + Tick());
            // Failure to hook DocumentCreated is only logged; the first Idle pass still runs.
            try { G.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += NaNowyRysunek; }
            catch (Exception e) { Log("DocumentCreated BLAD " + e.Message); }
            CzekajNaIdle();
        }

        public void Terminate() { }

        /// <summary>
        /// Subscribes NaIdle only if it is not already pending; NaIdle unsubscribes itself, so each
        /// call yields at most one pass.
        /// </summary>
        static void CzekajNaIdle()
        {
            if (_czekaIdle) return;
            _czekaIdle = true;
            G.ApplicationServices.Core.Application.Idle += NaIdle;
        }

        /// <summary>
        /// In passive or undetermined mode new drawings are ignored; in active mode each one
        /// schedules another Idle pass, which calls Zaladuj again.
        /// </summary>
        static void NaNowyRysunek(object s, Gssoft.Gscad.ApplicationServices.DocumentCollectionEventArgs e)
        {
            if (_tryb == 2) CzekajNaIdle();
        }

        static void NaIdle(object s, EventArgs e)
        {
           

            // Unsubscribes first so the handler runs once per arming; every path that wants
            // another pass calls CzekajNaIdle again.
            G.ApplicationServices.Core.Application.Idle -= NaIdle;
            _czekaIdle = false;
            // Decided on the first Idle only: for example, a tick of 3 gives passive mode and this
            // method then returns on every later pass.
            if (_tryb == 0)
            {
                int t = Tick();
                _tryb = t > 0 ? 1 : 2;
                Log("tryb ustalony: " + (_tryb == 1 ? "PASYWNY (startup .py dziala, tick=" + t + ")" : "AKTYWNY (tick=0)"));
            }
            if (_tryb != 2) return;   // TRYB_PASYWNY: startup .py zajmie sie GSAI_LOADER

            // TRYB_AKTYWNY: ladujemy sami, z ponowieniami w odstepach
            
            if (_oczekujePonowienie)
            {
                // A retry is due only once _nastepna has passed; earlier Idle passes simply re-arm
                // and wait.
                if (DateTime.UtcNow < _nastepna) { CzekajNaIdle(); return; }
                // Przed ponowieniem sprawdz, czy pierwszy load nie zdazyl JUZ dac tickow.
                if (Tick() > 0) { Log("ponowienie zbedne: tick=" + Tick() + " (loader wstal)"); _oczekujePonowienie = false; _ponowien = 0; return; }
                // Counts the retry before loading, so a failure that leaves _ponowien at 5 ends in
                // giving up.
                _ponowien++;
                Log("ponowienie " + _ponowien + "/" + MAKS_PONOWIEN);
            }
            // Success clears all retry state, including a previous give-up, so a later new drawing
            // starts from a clean count.
            if (Zaladuj())
            {
                if (_ponowien > 0) Log("ponowienie " + _ponowien + " udane, tick=" + Tick());
                _oczekujePonowienie = false; _ponowien = 0; _poddane = false;
                return;
            }
            // Once given up, a failed load from a new drawing's Idle pass is not rescheduled.
            if (_poddane) return;   // po poddaniu nie powtarzaj w kolko
            if (_ponowien >= MAKS_PONOWIEN)
            {
                _oczekujePonowienie = false; _poddane = true;
                Log("PODDANE po " + MAKS_PONOWIEN + " ponowieniach (tick=" + Tick() + ")");
                return;
            }
            // Schedules the next attempt: the delay index equals retries done so far, so attempts
            // wait 1000, 2000, 4000, 8000 and then 16000 ms; index 4 is the largest reached,
            // because scheduling needs _ponowien below 5.
            _oczekujePonowienie = true;
            _nastepna = DateTime.UtcNow.AddMilliseconds(ODSTEPY_MS[_ponowien]);
            CzekajNaIdle();
        }

        // Nasz wlasny adres eksportu, ustawiany przez diag/NAPRAWE (niżej). Null  =  właściwy
        // eksport pyloader.grx (standardowa droga).
        static StartReg _fnWlasny;

        // Odstepy kolejnych ponowien.
        static readonly int[] ODSTEPY_MS = { 1000, 2000, 4000, 8000, 16000 };
        /// <summary>
        /// Earliest UTC time for the next retry; read only while _oczekujePonowienie is set.
        /// </summary>
        static DateTime _nastepna = DateTime.MinValue;
        static int _ponowien;
        static bool _oczekujePonowienie;
        static bool _poddane;
        /// <summary>
        /// Ensures the diagnostic lines are written once per session, though the repair part can
        /// run again on later failures.
        /// </summary>
        static bool _diagnozaZrobiona;
        const int MAKS_PONOWIEN = 5;

        /// Sygnatura eksportu ladujacego plik .py: sciezka, wynik 0 = niepowodzenie.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate byte StartReg([MarshalAs(UnmanagedType.LPWStr)] string sciezka);

        /// <summary>Bez argumentow; Marshal.GetDelegateForFunctionPointer bez DynamicInvoke.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void BezArg();

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryExW(string n, IntPtr zero, uint flagi);
        [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern uint GetModuleFileNameW(IntPtr h, System.Text.StringBuilder sb, uint n);

        /// <summary>Pelna sciezka pliku zaladowanego modulu albo null.</summary>
        static string ModulPlik(IntPtr h)
        {
            // GetModuleFileNameW returns the copied length; 0 means failure, so null is returned
            // and callers treat the directory as unknown.
            var sb = new System.Text.StringBuilder(1024);
            return GetModuleFileNameW(h, sb, 1024) > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Katalog z DLL Pythona: szukany w PATH Machine, potem PATH User, na koniec
        /// w domyslnym <c>GSAI\Python311</c> pod %ProgramFiles%.
        /// </summary>
        static string KatalogPythona(string dllPython, out string zrodlo)
        {
            // Candidates keep their order: Machine PATH entries, then User PATH entries, then the
            // default folder; the first one holding the DLL wins, with its source label returned
            // through zrodlo.
            var kandydaci = new List<KeyValuePair<string, string>>();
            foreach (var zakres in new[] { EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User })
            {
                string p = null;
                try { p = Environment.GetEnvironmentVariable("Path", zakres); } catch { }
                if (p == null) continue;
                // Empty entries are skipped and surrounding spaces and quotes are removed, so
                // "\"C:\\Py\" " becomes C:\Py.
                foreach (string c in p.Split(';'))
                    if (c.Trim().Length > 0) kandydaci.Add(new KeyValuePair<string, string>(c.Trim().Trim('"'), "PATH-" + zakres));
            }
            string pf = Environment.GetEnvironmentVariable("ProgramFiles");
            if (!string.IsNullOrEmpty(pf)) kandydaci.Add(new KeyValuePair<string, string>(Path.Combine(pf, @"GSAI\Python311"), "domyslny"));
            // Errors from malformed paths are swallowed per candidate so one bad entry does not
            // stop the search.
            foreach (var c in kandydaci)
            {
                try { if (File.Exists(Path.Combine(c.Key, dllPython))) { zrodlo = c.Value; return c.Key; } }
                catch { }
            }
            zrodlo = null;
            return null;
        }

        const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;

        /// <summary>
        /// Checks the current process PATH, not the registry values; comparison ignores case,
        /// quotes and trailing backslashes, so "C:\Py\" matches c:\py.
        /// </summary>
        static bool PathMaKatalog(string kat)
        {
            var p = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string c in p.Split(';'))
                if (string.Equals(c.Trim().Trim('"').TrimEnd('\\'), kat.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns a working load delegate and caches it in _fnWlasny, or null when repair is not
        /// needed or fails; every exception becomes a logged null.
        /// </summary>
        static StartReg DiagnozujINapraw(IntPtr hGrx)
        {
            try
            {
                string grxPlik = ModulPlik(hGrx);
                string grxKat = grxPlik == null ? null : Path.GetDirectoryName(grxPlik);
                // Plik pyloader*_*.dll z katalogu pyloader.grx (pomijajac pyloader.grx).
                string pyd = null;
                // When several files match, the last one in the listing is kept.
                if (grxKat != null)
                    foreach (string f in Directory.GetFiles(grxKat, "pyloader*_*.dll"))
                        if (!Path.GetFileName(f).Equals("pyloader.grx", StringComparison.OrdinalIgnoreCase)) { pyd = f; }
                string pydPlik = pyd == null ? null : Path.GetFileName(pyd);

                // Nazwa DLL pythona: czesc nazwy po '_' -> python3<czesc>.dll.
                string py = null;
                // The Python DLL name comes from the second underscore-separated part:
                // pyloader_12.dll gives python312.dll; a name with no underscore part leaves py
                // null.
                if (pydPlik != null)
                {
                    string[] czesci = Path.GetFileNameWithoutExtension(pydPlik).Split('_');
                    if (czesci.Length >= 2) py = "python3" + czesci[1] + ".dll";
                }
                // GetModuleHandleW finds only modules already loaded, so this tells whether the
                // host loaded the module itself.
                bool czyPydZaladowany = pydPlik != null && GetModuleHandleW(pydPlik) != IntPtr.Zero;
                bool czyPythonZaladowany = py != null && GetModuleHandleW(py) != IntPtr.Zero;
                string pythonZrodlo = null;
                string pythonKat = py == null ? null : KatalogPythona(py, out pythonZrodlo);
                bool czyWPath = pythonKat != null && PathMaKatalog(pythonKat);

                // A) Diagnoza (raz): moduly, katalog Pythona, PATH procesu, proces rodzica, uprawnienia.
                if (!_diagnozaZrobiona)
                {
                    // Set before logging so a failure inside the diagnostics is not repeated on
                    // later calls.
                    _diagnozaZrobiona = true;
                    Log("diag: pyloader.grx=" + grxPlik + "; modul " + pydPlik + (czyPydZaladowany ? " ZALADOWANY" : " NIEZALADOWANY") + "; " + py + (czyPythonZaladowany ? " zaladowany" : " NIEzaladowany"));
                    Log("diag: katalog Pythona (" + py + ")=" + (pythonKat ?? "NIE ZNALEZIONO") + " [" + (pythonZrodlo ?? "-") + "]; w PATH procesu=" + (pythonKat == null ? "?" : czyWPath ? "TAK" : "NIE"));
                    string rodzic = "?";
                    try
                    {
                        var pbi = new PBI();
                        // The return status is ignored; if the query fails ParentPid stays zero
                        // and the lookup below reports it as missing.
                        NtQueryInformationProcess(System.Diagnostics.Process.GetCurrentProcess().Handle, 0, ref pbi, Marshal.SizeOf(pbi), out _);
                        int rpid = (int)pbi.ParentPid;
                        try { var rp = System.Diagnostics.Process.GetProcessById(rpid); rodzic = rp.ProcessName + "(" + rpid + ") start " + rp.StartTime.ToString("HH:mm:ss"); }
                        catch { rodzic = "pid " + rpid + " (nieistnieje)"; }
                    }
                    catch { }
                    bool admin = false;
                    try { admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); } catch { }
                    Log("diag: proces pid=" + System.Diagnostics.Process.GetCurrentProcess().Id
                        + " admin=" + (admin ? "T" : "N")
                        + " rodzic=" + rodzic
                        + " cwd=" + Environment.CurrentDirectory
                        + " PYTHONHOME=" + (Environment.GetEnvironmentVariable("PYTHONHOME") ?? "-")
                        + " wpisow PATH=" + (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';').Length);
                }

                // B) NAPRAWA - tylko gdy modul pyloader*_*.dll nie jest zaladowany.
                if (czyPydZaladowany) { Log("NAPRAWA zbedna: modul pyloader3 jest zaladowany, 0 ma inna przyczyne"); return null; }
                // Repair needs both the module file and the Python directory; without either, the
                // caller keeps the original export.
                if (pyd == null) { Log("NAPRAWA niemozliwa: brak pliku pyloader*_*.dll obok pyloader.grx"); return null; }
                if (pythonKat == null) { Log("NAPRAWA niemozliwa: nie znaleziono " + py + " w PATH systemowym/uzytkownika ani w katalogu domyslnym"); return null; }
                // 1) katalog Pythona do PATH procesu, 2) LoadLibraryEx modulu, 3) initPython(),
                // 4) dalej PyGrxParseCmds z tego modulu.
                if (!czyWPath)
                {
                    // Prepends the directory so it is searched before any other PATH entry; this
                    // changes only this process's PATH.
                    Environment.SetEnvironmentVariable("PATH", pythonKat + ";" + Environment.GetEnvironmentVariable("PATH"));
                    Log("NAPRAWA: dopisano do PATH procesu " + pythonKat);
                }
                // The altered search path flag makes the module's dependencies resolve from its
                // own folder and PATH, where the Python DLL now is.
                IntPtr pythonMod = LoadLibraryExW(pyd, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
                if (pythonMod == IntPtr.Zero) { Log("NAPRAWA: LoadLibraryEx(" + pydPlik + ") blad " + Marshal.GetLastWin32Error()); return null; }
                IntPtr adInit = GetProcAddress(pythonMod, "initPython");
                IntPtr adStart = GetProcAddress(pythonMod, "PyGrxParseCmds");
                if (adInit == IntPtr.Zero || adStart == IntPtr.Zero) { Log("NAPRAWA: brak eksportu initPython/PyGrxParseCmds"); return null; }
                // initPython is called once here, before any script is passed to PyGrxParseCmds.
                Marshal.GetDelegateForFunctionPointer<BezArg>(adInit)();
                // Cached so every later Zaladuj call uses this export instead of
                // startRegPythonCmds from pyloader.grx.
                _fnWlasny = Marshal.GetDelegateForFunctionPointer<StartReg>(adStart);
                Log("NAPRAWA: zaladowano " + pydPlik + ", initPython wywolany; dalej PyGrxParseCmds z naszego uchwytu");
                return _fnWlasny;
            }
            catch (Exception e) { Log("diag/NAPRAWA BLAD " + e.Message); return null; }
        }

        /// <summary>
        /// Returns false only when GSAI_LOADER.py ran and failed even after any repair, or on an
        /// exception; NaIdle retries only on false.
        /// </summary>
        static bool Zaladuj()
        {
            try
            {
                IntPtr hGrx = GetModuleHandleW("pyloader.grx");
                // A missing pyloader.grx or export is reported as success, so NaIdle does not
                // retry for it.
                if (hGrx == IntPtr.Zero) { Log("brak pyloader.grx w procesie"); return true; }
                StartReg fn = _fnWlasny;
                if (fn == null)
                {
                    IntPtr adFn = GetProcAddress(hGrx, "startRegPythonCmds");
                    if (adFn == IntPtr.Zero) { Log("brak eksportu startRegPythonCmds"); return true; }
                    fn = Marshal.GetDelegateForFunctionPointer<StartReg>(adFn);
                }
                // The active document name only labels log lines; with no active document it stays
                // empty.
                string doc = ""; try { doc = G.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name; } catch { }
                // loaderOk starts true so that runs without GSAI_LOADER.py do not count as
                // failures.
                bool loaderOk = true, loaderZnaleziony = false, diagOdpalona = false;
                foreach (string script in PlikiZeStartupu())
                {
                    string nazwa = Path.GetFileName(script);
                    if (!File.Exists(script)) { Log("brak pliku " + script); continue; }
                    // Only the exact file name GSAI_LOADER.py decides the result; other scripts
                    // are loaded and logged but never counted as failures.
                    bool loader = nazwa == "GSAI_LOADER.py";
                    int przed = Tick();
                    // A result of 0 alone is not treated as failure: a rising tick during the call
                    // also counts as success.
                    byte wynik = fn(script);
                    Log("[" + Path.GetFileName(doc) + "] " + nazwa + " -> " + wynik + (loader ? " tick " + przed + "->" + Tick() : ""));
                    if (loader) { loaderZnaleziony = true; loaderOk = (wynik != 0) || Tick() > przed; }
                    // Nieudany GSAI_LOADER: jednorazowa diagnoza i naprawa, potem ponowne wywolanie.
                    if (loader && !loaderOk && !diagOdpalona && _fnWlasny == null)
                    {
                        // Repair is tried once per Zaladuj call and only while no repaired export
                        // is cached.
                        diagOdpalona = true;
                        StartReg naprawiona = DiagnozujINapraw(hGrx);
                        if (naprawiona != null)
                        {
                            fn = naprawiona;
                            przed = Tick();
                            wynik = fn(script);
                            Log("[" + Path.GetFileName(doc) + "] " + nazwa + " (po NAPRAWIE) -> " + wynik + " tick " + przed + "->" + Tick());
                            loaderOk = (wynik != 0) || Tick() > przed;
                        }
                    }
                }
                // With GSAI_LOADER.py present, its outcome is the result; otherwise the pass
                // counts as successful.
                return loaderZnaleziony ? loaderOk : true;   // brak GSAI_LOADER w startupie => sukces
            }
            catch (Exception e) { Log("BLAD " + e); return false; }
        }

        /// <summary>
        /// Pliki startup .py z HKCU &lt;ProductRootKey&gt;\Profiles\&lt;CPROFILE&gt;\Dialogs\Appload\Startup,
        /// w kolejnosci numerow.
        /// </summary>
        static List<string> PlikiZeStartupu()
        {
            // Any failure below yields an empty list, which Zaladuj treats as nothing to load.
            var pliki = new List<string>();
            string product = null, cprofile = null;
            try
            {
                // The root key is read by reflection from HostApplicationServices.Current; if it
                // or CPROFILE fails, the null part joins as an empty string.
                product = (string)typeof(G.DatabaseServices.HostApplicationServices)
                    .GetProperty("UserRegistryProductRootKey")
                    .GetValue(G.DatabaseServices.HostApplicationServices.Current);
            }
            catch (Exception ex) { Log("root BLAD " + ex.Message); }
            try { cprofile = (string)G.ApplicationServices.Core.Application.GetSystemVariable("CPROFILE"); }
            catch (Exception ex) { Log("CPROFILE BLAD " + ex.Message); }
            string klucz = product + @"\Profiles\" + cprofile + @"\Dialogs\Appload\Startup";
            Log("startup: HKCU\\" + klucz);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(klucz))
            {
                // A missing Startup key is not an error; no files are loaded.
                if (k == null) { Log("brak klucza Startup"); return pliki; }
                // Numerowane wartosci: 1Startup, 2Startup ...;
                // sortujemy po numerze, nie po nazwie ("10" < "2" alfabetycznie).
                var poNr = new SortedDictionary<int, string>();
                foreach (string n in k.GetValueNames())
                {
                    int nr;
                    // Strips the 7-character suffix "Startup" and keeps names whose rest is an
                    // integer, so 12Startup gives 12; two names with the same number, such as
                    // 1Startup and 01Startup, leave the one enumerated last.
                    if (!n.EndsWith("Startup") || !int.TryParse(n.Substring(0, n.Length - 7), out nr)) continue;
                    string sciezka = k.GetValue(n) as string;
                    if (!string.IsNullOrEmpty(sciezka) && sciezka.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
                        poNr[nr] = sciezka;
                }
                // SortedDictionary yields values in ascending key order, so the files run as 1, 2,
                // 10.
                pliki.AddRange(poNr.Values);
            }
            return pliki;
        }
    }
}
