using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GscadHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wtyczki.Tests
{
    [CollectionDefinition("Gospodarz")]
    public class KolekcjaGospodarza : ICollectionFixture<KoniecGospodarza> { }

    /// <summary>After the last test: the plug-ins ended and every window disposed on the UI thread (Mono's finalizers would lay them out).</summary>
    public class KoniecGospodarza : IDisposable
    {
        public void Dispose() => Gospodarz.Zakoncz();
    }

    /// <summary>
    /// The host stand-in, started once on its own UI thread, as the README's start command starts it;
    /// the tests make their data under the temporary HOME that test.sh gives them.
    /// </summary>
    public static class Gospodarz
    {
        public const string LOGI = @"C:\Users\Public\gs-ai";
        static OknoGlowne _okno;
        static readonly HashSet<string> _wczytane = new HashSet<string>();

        public static string Skrypty => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSAI", "skrypty");

        static readonly object _blokada = new object();

        // Not a static constructor: the UI thread reads this class's fields while the start waits for it.
        static void Start()
        {
            lock (_blokada) if (_okno != null) return; else Uruchom();
        }

        static void Uruchom()
        {
            Directory.CreateDirectory(LOGI);
            var gotowe = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                var okno = new OknoGlowne();
                okno.Show();
                Host.Start();
                _okno = okno;
                gotowe.Set();
                Application.Run(okno);
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            gotowe.Wait();
        }

        public static void Zakoncz()
        {
            if (_okno == null) return;
            W(() =>
            {
                Host.Zakoncz();
                foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToArray()) f.Dispose();
                Application.ExitThread();
            });
        }

        /// <summary>NETLOAD of a plug-in from the test folder, once.</summary>
        public static void Wczytaj(string dll)
        {
            lock (_wczytane) if (!_wczytane.Add(dll)) return;
            W(() => Host.Netload(Path.Combine(Path.GetDirectoryName(typeof(Gospodarz).Assembly.Location), dll)));
        }

        public static void W(Action a) { Start(); _okno.Invoke(a); }
        public static T W<T>(Func<T> f) { Start(); return (T)_okno.Invoke(f); }

        public static bool Czekaj(Func<bool> warunek, int ms = 8000)
        {
            var koniec = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < koniec) { if (W(warunek)) return true; Thread.Sleep(100); }
            return W(warunek);
        }

        public static void CzekajPrawda(Func<bool> warunek, int ms = 8000) => Assert.True(Czekaj(warunek, ms));

        public static string Log(string plik)
        {
            // MelmeLin laczy sciezke (katalog o doslownej nazwie), GsaiStart pisze plik o doslownej nazwie
            string p = Path.Combine(LOGI, plik);
            if (!File.Exists(p)) p = LOGI + "\\" + plik;
            if (!File.Exists(p)) return "";
            using (var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        /// <summary>A user's click: a link's LinkClicked, any other control's Click.</summary>
        public static void Klik(Control c)
        {
            if (c is LinkLabel l) typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(l, new object[] { new LinkLabelLinkClickedEventArgs(l.Links[0]) });
            else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>A panel made as PanelCmds makes it, with its window handle as on the palette; its timers stopped when done.</summary>
        public static void NowyPanel(Action<MelmeLin.GsaiToolPanel> test)
        {
            var p = W(() => { var n = new MelmeLin.GsaiToolPanel { Width = 900, Height = 800 }; n.CreateControl(); var h = n.Handle; return n; });
            try { test(p); }
            finally { W(() => { Wywolaj(p, "TimeryWstrzymaj"); p.Dispose(); }); }
        }

        public static bool WHistorii(string linia) => W(() => Host.Historia.Contains(linia));

        public static IEnumerable<Control> Wszystkie(Control c)
        {
            foreach (Control d in c.Controls) { yield return d; foreach (Control e in Wszystkie(d)) yield return e; }
        }

        public static Form Okno(string tytul) => W(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == tytul && f.Visible));

        /// <summary>A private member of the plug-in's own code.</summary>
        public static object Pole(object o, string nazwa) =>
            (o as Type ?? o.GetType()).GetField(nazwa, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).GetValue(o is Type ? null : o);

        public static object Wywolaj(object o, string nazwa, params object[] a) =>
            (o as Type ?? o.GetType()).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                .First(m => m.Name == nazwa && m.GetParameters().Length == a.Length).Invoke(o is Type ? null : o, a);

        /// <summary>Answers the next message box with the button of this text; returns the box's own text.</summary>
        public static string OdpowiedzNaKomunikat(string przycisk, Action wywolaj)
        {
            string tekst = null;
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                Form mb = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                if (mb == null) return;
                t.Stop();
                // Mono: a finalised message box lays out its owner on the finalizer thread and GDI+ throws there.
                GC.SuppressFinalize(mb);
                tekst = (mb.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(mb) as string) ?? mb.Text;
                Wszystkie(mb).OfType<Button>().First(b => b.Text.Replace("&", "") == przycisk).PerformClick();
            };
            W(() => { t.Start(); wywolaj(); });
            return tekst;
        }
    }
}
