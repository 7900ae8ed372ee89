/*
 * Runs the startup plug-in's Initialize in the shared test host and checks what it writes to its
 * log. The constructor resets the plug-in's private static session fields by reflection, clears
 * GSAI_LOADER_TICK and records the log's length, so Nowe returns only lines written during the
 * current test. Each test writes Python scripts into a per-run temp folder, lists them under the
 * profile's Startup registry key, calls Start and polls the log for the expected lines. Every
 * script first appends its own name to kolejnosc.txt, so the order in which the scripts ran can be
 * read back afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GscadHost;
using Microsoft.Win32;
using Xunit;
using static Wtyczki.Tests.Gospodarz;
using App = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace Wtyczki.Tests
{
    /// <summary>GsaiStart in the host stand-in with the native stand-ins (kernel32, pyloader.grx).</summary>
    [Collection("Gospodarz")]
    public class GsaiStartTesty
    {
        const string LOG = "gsai-start.txt";
        static readonly string Bin = Path.GetDirectoryName(typeof(GsaiStartTesty).Assembly.Location);
        /// <summary>
        /// One folder for every test of this class in a run; a six-character slice of a GUID keeps
        /// separate runs apart.
        /// </summary>
        static readonly string Kat = Path.Combine(Path.GetTempPath(), "gsai-start-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        /// <summary>
        /// Static because xUnit creates a new instance for each test, and the native module must be
        /// loaded into the host only once per process.
        /// </summary>
        static bool _pyloader;
        readonly int _od;

        public GsaiStartTesty()
        {
            Directory.CreateDirectory(Kat);
            if (!_pyloader) { _pyloader = true; W(() => Host.WczytajPyloader(Path.Combine(Bin, "natywne", "pyloader.grx"))); }
            // nowa sesja GsaiStart: tryb nieustalony, bez ponowien, tick 0
            var t = typeof(GsaiStart.App);
            // The fields are static, so whatever mode or retry count one test leaves behind would
            // carry into the next test without this reset.
            W(() =>
            {
                foreach (var p in new[] { "_oczekujePonowienie", "_poddane", "_diagnozaZrobiona" }) Pole(t, p, false);
                Pole(t, "_tryb", 0); Pole(t, "_ponowien", 0); Pole(t, "_fnWlasny", null);
                Environment.SetEnvironmentVariable("GSAI_LOADER_TICK", null);
            });
            // Read after the reset, so that lines written by earlier tests fall before _od.
            _od = Log(LOG).Length;
        }

        /// <summary>
        /// A misspelt or renamed field yields a null FieldInfo, so the constructor throws and every
        /// test fails at once.
        /// </summary>
        static void Pole(Type t, string n, object v) => t.GetField(n, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
        string Nowe() => Log(LOG).Substring(_od);
        /// <summary>
        /// On timeout the assertion message holds the missing text and all the log output this test
        /// produced.
        /// </summary>
        void Czekaj(string tekst, int ms = 8000) => Assert.True(Gospodarz.Czekaj(() => Nowe().Contains(tekst), ms), "brak w logu: " + tekst + "\n" + Nowe());

        /// <summary>
        /// The key path depends on CPROFILE, so changing that system variable points every later
        /// read at a different key.
        /// </summary>
        static string Klucz => Host.ROOT + @"\Profiles\" + App.GetSystemVariable("CPROFILE") + @"\Dialogs\Appload\Startup";

        static string Skrypt(string nazwa, string kod)
        {
            string p = Path.Combine(Kat, nazwa);
            // The raw string r'...' keeps the backslashes in Kat as they are. After a.py and then
            // c.py run, the file reads "a.py;c.py;".
            File.WriteAllText(p, "import os\nopen(os.path.join(r'" + Kat + "', 'kolejnosc.txt'), 'a').write('" + nazwa + ";')\n" + kod + "\n");
            return p;
        }

        /// <summary>
        /// Arguments alternate between value names and values. Deleting the whole key first drops
        /// entries left by earlier tests.
        /// </summary>
        static void Startup(params string[] nazwyIWartosci) => W(() =>
        {
            Registry.CurrentUser.DeleteSubKeyTree(Klucz, false);
            using (var k = Registry.CurrentUser.CreateSubKey(Klucz))
                for (int i = 0; i < nazwyIWartosci.Length; i += 2) k.SetValue(nazwyIWartosci[i], nazwyIWartosci[i + 1]);
        });

        // tick procesu (os.environ Pythona to kopia z chwili startu interpretera)
        const string TICK = "import ctypes\ng = ctypes.CDLL(None).getenv\ng.restype = ctypes.c_char_p\nos.environ['GSAI_LOADER_TICK'] = str(int(g(b'GSAI_LOADER_TICK') or 0) + 1)";

        /// <summary>
        /// Each call creates a new App, but the plug-in keeps its session state in the static
        /// fields that the constructor resets.
        /// </summary>
        static void Start() => W(() => new GsaiStart.App().Initialize());

        [Fact]
        public void Active_mode_runs_listed_py_files_in_number_order()
        {
            File.Delete(Path.Combine(Kat, "kolejnosc.txt"));
            // The names sort as 1, 2, 10 only when compared by number; compared as text, 10Startup
            // would come before 2Startup. 3Startup points to a file that does not exist, 4Startup
            // to a file that is not .py, and "Inne" does not follow the numbered pattern.
            Startup("10Startup", Skrypt("c.py", ""), "2Startup", Skrypt("GSAI_LOADER.py", TICK), "1Startup", Skrypt("a.py", ""),
                "3Startup", Path.Combine(Kat, "brak.py"), "4Startup", Path.Combine(Kat, "uwagi.txt"), "Inne", Skrypt("x.py", ""));
            Start();
            Czekaj("c.py -> 1");
            string log = Nowe();
            Assert.Contains("tryb ustalony: AKTYWNY (tick=0)", log);
            Assert.Contains("] a.py -> 1", log);
            Assert.Contains("GSAI_LOADER.py -> 1 tick 0->1", log);
            Assert.Contains("brak pliku " + Path.Combine(Kat, "brak.py"), log);
            // Only the three listed .py files ran, in the order 1, 2, 10. x.py, listed under
            // "Inne", never appended its name.
            Assert.Equal("a.py;GSAI_LOADER.py;c.py;", File.ReadAllText(Path.Combine(Kat, "kolejnosc.txt")));
            Assert.DoesNotContain("ponowienie", log);

            // nowy rysunek w trybie AKTYWNYM: skrypty jeszcze raz, z jego nazwa
            string rys = Path.Combine(Kat, "Nowy.dwg");
            // Opening a drawing in active mode runs the scripts again, and the log lines carry the
            // drawing name in brackets.
            W(() => Host.Wyslij("_.OPEN \"" + rys + "\""));
            Czekaj("[Nowy.dwg] c.py -> 1");
        }

        [Fact]
        public void Passive_mode_loads_nothing()
        {
            Startup("1Startup", Skrypt("a.py", ""));
            // A tick already above zero before Start produces passive mode.
            W(() => Environment.SetEnvironmentVariable("GSAI_LOADER_TICK", "3"));
            Start();
            Czekaj("tryb ustalony: PASYWNY (startup .py dziala, tick=3)");
            // This pause leaves time for any script that was started anyway to show up in the log.
            Thread.Sleep(500);
            Assert.DoesNotContain("startup:", Nowe());
        }

        [Fact]
        public void Failing_loader_is_diagnosed_repaired_and_retried_until_it_succeeds()
        {
            string znacznik = Path.Combine(Kat, "gotowe");
            File.Delete(znacznik);
            string pf = Path.Combine(Kat, "pf");
            // An empty python311.dll under a Program Files folder made for this test gives the
            // diagnosis a default Python folder to report.
            Directory.CreateDirectory(Path.Combine(pf, @"GSAI\Python311"));
            File.WriteAllText(Path.Combine(pf, @"GSAI\Python311", "python311.dll"), "");
            W(() => Environment.SetEnvironmentVariable("ProgramFiles", pf));
            Startup("1Startup", Skrypt("GSAI_LOADER.py", "if not os.path.exists(r'" + znacznik + "'): raise RuntimeError('loader nie wstal')\n" + TICK));
            Start();
            Czekaj("ponowienie 1/5");
            string log = Nowe();
            Assert.Contains("GSAI_LOADER.py -> 0 tick 0->0", log);
            Assert.Contains("diag: pyloader.grx=" + Path.Combine(Bin, "natywne", "pyloader.grx") + "; modul pyloader3_11.dll NIEZALADOWANY", log);
            Assert.Contains("diag: katalog Pythona (python311.dll)=" + Path.Combine(pf, @"GSAI\Python311") + " [domyslny]", log);
            Assert.Contains("NAPRAWA: zaladowano pyloader3_11.dll, initPython wywolany", log);
            Assert.Contains("GSAI_LOADER.py (po NAPRAWIE) -> 0", log);
            File.WriteAllText(znacznik, "");
            Czekaj("ponowienie 2 udane, tick=1");
            // Only one diagnosis block is written, however many retries ran.
            Assert.Single(Nowe().Split('\n'), l => l.Contains("diag: pyloader.grx="));
        }

        [Fact]
        public void Retries_end_when_the_tick_rose_meanwhile()
        {
            Startup("1Startup", Skrypt("GSAI_LOADER.py", "raise RuntimeError('nie')"));
            Start();
            Czekaj("GSAI_LOADER.py -> 0");
            // The tick rises from outside while the retry is pending, which the next line shows
            // ends the retries.
            W(() => Environment.SetEnvironmentVariable("GSAI_LOADER_TICK", "1"));
            Czekaj("ponowienie zbedne: tick=1 (loader wstal)");
            Assert.DoesNotContain("ponowienie 1/5", Nowe());
        }

        [Fact]
        public void A_zero_result_with_a_rising_tick_is_success()
        {
            // The tick goes from 0 to 1 before the exception, so a result of 0 still counts as
            // success.
            Startup("1Startup", Skrypt("GSAI_LOADER.py", TICK + "\nraise RuntimeError('po ticku')"));
            Start();
            Czekaj("GSAI_LOADER.py -> 0 tick 0->1");
            Thread.Sleep(1500);
            Assert.DoesNotContain("ponowienie", Nowe());
            Assert.DoesNotContain("diag:", Nowe());
        }

        [Fact]
        public void No_startup_key_or_no_loader_in_the_list_is_success_without_retries()
        {
            Startup("1Startup", Skrypt("a.py", "raise RuntimeError('inny skrypt')"));
            Start();
            Czekaj("a.py -> 0");
            // A profile with no Startup key. Opening a drawing runs startup again, and this time
            // it finds no key.
            W(() => App.SetSystemVariable("CPROFILE", "BezStartupu"));
            try
            {
                W(() => Registry.CurrentUser.DeleteSubKeyTree(Klucz, false));
                W(() => Host.Wyslij("OPEN \"" + Path.Combine(Kat, "Drugi.dwg") + "\""));
                Czekaj("brak klucza Startup");
                Thread.Sleep(1500);
                Assert.DoesNotContain("ponowienie", Nowe());
            }
            finally { W(() => App.SetSystemVariable("CPROFILE", "<<Bez nazwy>>")); }
        }

        [Fact]
        public void Without_pyloader_in_the_process_nothing_is_retried()
        {
            // osobny proces programu CAD bez pyloader.grx obok niego
            string kat = Path.Combine(Kat, "bez-grx");
            Directory.CreateDirectory(kat);
            // The path the child process writes to: LOGI joined to the file name with a backslash,
            // then placed under the working directory.
            string log = Path.Combine(kat, LOGI + "\\" + LOG);
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "GscadHost.exe") + "\" \"" + Path.Combine(Bin, "GsaiStart.dll") + "\"")
                { WorkingDirectory = kat, UseShellExecute = false });
            try
            {
                // A longer timeout, because a separate mono process has to start first.
                Assert.True(Gospodarz.Czekaj(() => File.Exists(log) && File.ReadAllText(log).Contains("brak pyloader.grx w procesie"), 20000));
                Thread.Sleep(1500);
                Assert.DoesNotContain("ponowienie", File.ReadAllText(log));
            }
            finally { try { p.Kill(); } catch { } }
        }
    }
}
