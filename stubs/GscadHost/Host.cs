// Stand-in for the CAD host program: loads plug-ins as NETLOAD does, keeps the system variables,
// the drawings and the ribbon, and runs command text through one queue (typed on the command line
// or sent with SendStringToExecute), echoing each command in the history.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Ribbon;
using Gssoft.Gscad.Runtime;
using Gssoft.Windows;
using Microsoft.Win32;
using App = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace GscadHost
{
    public static class Host
    {
        public const string ROOT = @"Software\Gstarsoft\GstarCAD\R27\Zastepstwo";
        private static readonly Queue<string> _kolejka = new Queue<string>();
        private static readonly Dictionary<string, MethodInfo> _polecenia = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<IExtensionApplication> _aplikacje = new List<IExtensionApplication>();
        private static bool _wystartowal;

        /// <summary>Lines of the command history.</summary>
        public static readonly List<string> Historia = new List<string>();
        public static event Action<string> NowaLinia;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryExW(string n, IntPtr zero, uint flagi);

        public static void Pisz(string linia)
        {
            Historia.Add(linia);
            NowaLinia?.Invoke(linia);
        }

        /// <summary>The host's state at start: system variables, one drawing, the ribbon with its own tabs, the Python module.</summary>
        public static void Start()
        {
            if (_wystartowal) return;
            _wystartowal = true;
            foreach (var z in new[] {
                new[] { "CPROFILE", "<<Bez nazwy>>" }, new[] { "WSCURRENT", "Rysowanie 2D" },
                new[] { "ROAMABLEROOTPREFIX", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GscadHost") },
                new[] { "MENUNAME", "" } })
                App.SetSystemVariable(z[0], Environment.GetEnvironmentVariable("GSCAD_" + z[0]) ?? z[1]);
            App.SetSystemVariable("FILEDIA", 1);
            App.SetSystemVariable("CMDECHO", 1);
            HostApplicationServices.Current.UserRegistryProductRootKey = ROOT;
            Document.TextSent += (d, tekst) => Wyslij(tekst);
            RibbonServices.RibbonPaletteSet = new RibbonPaletteSet();
            RibbonControl rc = RibbonServices.RibbonPaletteSet.RibbonControl;
            foreach (var k in new[] { new[] { "ID_TabHome", "Narzędzia główne" }, new[] { "ID_TabInsert", "Wstaw" }, new[] { "ID_TabExpress", "Express" } })
                rc.Tabs.Add(new RibbonTab { Id = k[0], Title = k[1], Name = k[1] });
            rc.ActiveTab = rc.Tabs[0];
            App.DocumentManager.Open("Rysunek1.dwg");
            // Modul Pythona programu CAD: pyloader.grx obok programu, jesli jest.
            string grx = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "pyloader.grx");
            if (File.Exists(grx)) WczytajPyloader(grx);
        }

        /// <summary>Loads the Python module through kernel32, as the CAD program does at start.</summary>
        public static void WczytajPyloader(string grx)
        {
            try { Pisz(LoadLibraryExW(grx, IntPtr.Zero, 0) != IntPtr.Zero ? "Wczytano pyloader.grx" : "Nie wczytano pyloader.grx (blad " + Marshal.GetLastWin32Error() + ")"); }
            catch (Exception e) { Pisz("Nie wczytano pyloader.grx: " + e.Message); }
        }

        /// <summary>NETLOAD: the assembly's IExtensionApplication is initialised and its commands registered.</summary>
        public static void Netload(string sciezka)
        {
            try
            {
                Assembly a = Assembly.LoadFrom(Path.GetFullPath(sciezka));
                var typy = new List<Type>();
                foreach (ExtensionApplicationAttribute at in a.GetCustomAttributes(typeof(ExtensionApplicationAttribute), false)) typy.Add(at.Type);
                if (typy.Count == 0)
                    foreach (Type t in a.GetExportedTypes())
                        if (typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract) typy.Add(t);
                foreach (Type t in a.GetTypes())
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                        foreach (CommandMethodAttribute cm in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                            _polecenia[cm.GlobalName] = m;
                foreach (Type t in typy)
                {
                    var app = (IExtensionApplication)Activator.CreateInstance(t);
                    _aplikacje.Add(app);
                    app.Initialize();
                }
                Pisz("NETLOAD " + Path.GetFileName(sciezka) + ": " + typy.Count + " aplikacji, polecen razem " + _polecenia.Count);
            }
            catch (Exception e) { Pisz("NETLOAD " + sciezka + ": blad " + (e.InnerException ?? e).Message); }
        }

        public static void Zakoncz()
        {
            foreach (var app in _aplikacje) { try { app.Terminate(); } catch { } }
            _aplikacje.Clear();
        }

        /// <summary>The profile's recent files, newest first, as the CAD program keeps them.</summary>
        static void Ostatnie(string plik)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ROOT + @"\Profiles\" + App.GetSystemVariable("CPROFILE") + @"\Recent File List"))
            {
                var l = new List<string> { plik };
                for (int i = 1; i <= 9; i++) if (k.GetValue("File" + i) is string v && v != plik) l.Add(v);
                for (int i = 0; i < l.Count && i < 9; i++) k.SetValue("File" + (i + 1), l[i]);
            }
        }

        public static void Wyslij(string tekst) { lock (_kolejka) _kolejka.Enqueue(tekst); }

        /// <summary>Idle: the queued text runs, then Application.Idle is raised.</summary>
        public static void Bezczynnosc()
        {
            while (true)
            {
                string t;
                lock (_kolejka) { if (_kolejka.Count == 0) break; t = _kolejka.Dequeue(); }
                Wykonaj(t);
            }
            App.RaiseIdle();
        }

        /// <summary>Tokens split on spaces outside double quotes; ^C dropped.</summary>
        public static List<string> Tokeny(string tekst)
        {
            var l = new List<string>();
            var b = new StringBuilder();
            bool cudzyslow = false;
            foreach (char c in tekst.Replace("^C", " "))
            {
                if (c == '"') { cudzyslow = !cudzyslow; continue; }
                if ((c == ' ' || c == '\n' || c == '\r') && !cudzyslow) { if (b.Length > 0) { l.Add(b.ToString()); b.Clear(); } continue; }
                b.Append(c);
            }
            if (b.Length > 0) l.Add(b.ToString());
            return l;
        }

        static void Wykonaj(string tekst)
        {
            // Text that starts with a parenthesis is echoed and reported as not run. The CAD
            // program evaluates such text as an AutoLISP expression.
            if (tekst.TrimStart().StartsWith("("))
            {
                Pisz("Polecenie: " + tekst.Trim());
                Pisz("AutoLISP nie jest dostepny w tym programie - nie wykonano.");
                return;
            }
            List<string> tok = Tokeny(tekst);
            for (int i = 0; i < tok.Count; i++)
            {
                string nazwa = tok[i].TrimStart('_', '.', '-').ToUpperInvariant();
                if (nazwa.Length == 0) continue;
                Document d = App.DocumentManager.MdiActiveDocument;
                Pisz("Polecenie: " + nazwa);
                switch (nazwa)
                {
                    case "OPEN":
                        if (++i < tok.Count) { App.DocumentManager.Open(tok[i]); Pisz("Otwarto " + tok[i]); Ostatnie(tok[i]); }
                        continue;
                    case "FILEDIA":
                    case "CMDECHO":
                        if (++i < tok.Count) App.SetSystemVariable(nazwa, int.Parse(tok[i]));
                        continue;
                    case "NETLOAD":
                        if (++i < tok.Count) Netload(tok[i]);
                        continue;
                }
                // Only OPEN, FILEDIA, CMDECHO, NETLOAD and the plug-ins' CommandMethod names are
                // known here. Any other built-in command of the CAD program is reported as
                // unknown.
                if (!_polecenia.TryGetValue(nazwa, out MethodInfo m)) { Pisz("Nieznane polecenie: " + nazwa); continue; }
                try
                {
                    d.RunCommand(nazwa, () =>
                    {
                        try { m.Invoke(m.IsStatic ? null : Activator.CreateInstance(m.DeclaringType), null); }
                        catch (TargetInvocationException e) { throw e.InnerException; }
                    });
                }
                catch (Exception e) { Pisz(nazwa + ": blad " + e.Message); }
            }
        }
    }
}
