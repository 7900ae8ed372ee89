/*
 * Tests the tool palette in the shared host. The constructor prepares the plug-in's data and makes
 * sure the palette window is visible, sending MELMELIN when it is not. The first group works
 * through the UI: it finds controls by text, Tag or private field, clicks them with Klik and reads
 * the registry, log files and command history. The second group, under "rules", calls private
 * parsing methods through Wywolaj and Pole. Every control and registry access runs on the UI
 * thread through W. NowyPanel is used where a test needs a panel built after it has changed the
 * data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Gssoft.Gscad.Ribbon;
using Gssoft.Gscad.Windows;
using MelmeLin;
using Microsoft.Win32;
using Xunit;
using static Wtyczki.Tests.Gospodarz;
using App = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace Wtyczki.Tests
{
    /// <summary>The panel's jobs in the host stand-in, then the rules they rest on.</summary>
    [Collection("Gospodarz")]
    public class MelmeLinTesty
    {
        /// <summary>
        /// The key under HKCU that holds the plug-in's ShowStartup, Favorites and Theme values.
        /// </summary>
        const string KLUCZ = @"Software\quarorex\GSAI";

        public MelmeLinTesty()
        {
            Dane.MelmeLin();
            W(() => { if (Okno("Ai Powertools") == null) GscadHost.Host.Wyslij("MELMELIN"); });
            CzekajPrawda(() => Okno("Ai Powertools") != null);
        }

        /// <summary>
        /// Throws if the palette window holds no panel.
        /// </summary>
        static GsaiToolPanel Panel => W(() => Wszystkie(Okno("Ai Powertools")).OfType<GsaiToolPanel>().First());
        /// <summary>
        /// The palette window keeps its PaletteSet in Tag.
        /// </summary>
        static PaletteSet Paleta => W(() => (PaletteSet)Okno("Ai Powertools").Tag);
        /// <summary>
        /// Returns null when no control matches, so a missing control fails later at the point of
        /// use.
        /// </summary>
        static T Znajdz<T>(Control c, Func<T, bool> f) where T : Control => W(() => Wszystkie(c).OfType<T>().FirstOrDefault(f));
        static string[] Teksty(Control c) => W(() => Wszystkie(c).Select(k => k.Text).ToArray());

        /// <summary>Closes a dialog and disposes it on the UI thread (Mono would otherwise lay it out in its finalizer).</summary>
        static void Zamknij(Form f)
        {
            W(() => f.Close());
            // Close does not always hide the form at once, so disposal waits until it is no longer
            // visible.
            CzekajPrawda(() => !f.Visible);
            W(() => f.Dispose());
        }

        /// <summary>
        /// The first TextBox in the panel is the search box. Setting its Text filters the list
        /// straight away.
        /// </summary>
        static void Szukaj(GsaiToolPanel p, string q) => W(() => Wszystkie(p).OfType<TextBox>().First().Text = q);
        // Rejestr Mono nie jest bezpieczny watkowo: zapis i odczyt na watku UI, jak w programie.
        static object Rejestr(string nazwa) => W(() => { using (var k = Registry.CurrentUser.OpenSubKey(KLUCZ)) return k?.GetValue(nazwa); });
        /// <summary>
        /// Passing null deletes the value, and a missing value is not an error; anything else is
        /// written as given.
        /// </summary>
        static void Rejestr(string nazwa, object v) => W(() => { using (var k = Registry.CurrentUser.CreateSubKey(KLUCZ)) { if (v == null) k.DeleteValue(nazwa, false); else k.SetValue(nazwa, v); } });

        [Fact]
        public void Autoload_shows_panel_restarts_log_and_the_start_box_turns_it_off()
        {
            // The log from before this session was moved to melmelin.1.txt when the plug-in was
            // loaded.
            Assert.Contains("poprzednia sesja", File.ReadAllText(Path.Combine(LOGI, "melmelin.1.txt")));
            CheckBox start = Znajdz<CheckBox>(Panel, c => c.Text == "Pokazuj przy starcie");
            Assert.True(W(() => start.Checked));
            Assert.Equal(new Size(908, 858), W(() => Paleta.Size));
            W(() => start.Checked = false);
            // Unchecking the box writes 0 at once.
            Assert.Equal(0, Rejestr("ShowStartup"));
            W(() => Okno("Ai Powertools").Hide());
            // With ShowStartup at 0, Initialize leaves the hidden palette hidden, so Okno returns
            // null.
            W(() => new PanelApp().Initialize());
            Assert.Null(Okno("Ai Powertools"));
            Assert.StartsWith("melmelin log", Log("melmelin.txt"));
            W(() => start.Checked = true);
            // Checking the box again makes the next Initialize show the palette.
            W(() => new PanelApp().Initialize());
            Assert.NotNull(Okno("Ai Powertools"));
        }

        [Fact]
        public void Tools_come_from_the_active_folder_by_category_with_market_names()
        {
            string[] t = Teksty(Panel);
            Assert.Contains("Dach wielospadowy", t);
            Assert.DoesNotContain("Z katalogu skrypty", t);
            Assert.Contains(t, s => s.Contains("Dokumentacja"));
            // The Dokumentacja category starts closed, so its tools are not listed.
            Assert.DoesNotContain("Opisy pomieszczeń", t);   // zamknieta kategoria
            Label nag = Znajdz<Label>(Panel, l => l.Text.Contains("Dokumentacja"));
            // Clicking a category header opens that category and closes the other one, as the
            // asserts after each click show.
            W(() => Klik(nag));
            Assert.Contains("Opisy pomieszczeń", Teksty(Panel));
            Assert.DoesNotContain("Dach wielospadowy", Teksty(Panel));
            Label arch = Znajdz<Label>(Panel, l => l.Text.Contains("Architektura"));
            W(() => Klik(arch));
            Assert.Contains("Dach wielospadowy", Teksty(Panel));
            Assert.DoesNotContain("Opisy pomieszczeń", Teksty(Panel));
            // Switching the release market to DE changes the tool names; the finally block
            // restores PL for later tests.
            Dane.Current("2026.12.1", 100, "DE");
            try { NowyPanel(p => { Szukaj(p, "GSAI_OPISY"); Assert.Contains("Raumbeschriftung", Teksty(p)); }); }
            finally { Dane.Current("2026.12.1", 100, "PL"); }
        }

        [Fact]
        public void Search_folds_diacritics_and_no_hit_gives_the_info_line()
        {
            var p = Panel;
            try
            {
                // A search without Polish letters still finds "długości", and exactly one
                // "Uruchom" button means a single hit.
                Szukaj(p, "DLUGOSCI");
                Assert.Contains("Zestawienie długości", Teksty(p));
                Assert.Single(Teksty(p), s => s == "Uruchom");
                Szukaj(p, "zzz");
                // The no-hit message quotes the search text.
                Assert.Contains("Brak narzędzi dla „zzz”.", Teksty(p));
            }
            finally { Szukaj(p, ""); }
        }

        [Fact]
        public void Run_sends_the_tool_command_to_the_drawing()
        {
            var p = Panel;
            Szukaj(p, "GSAI_ZESTAW");
            W(() => Znajdz<Button>(p, b => b.Text == "Uruchom").PerformClick());
            Szukaj(p, "");
            // The host does not know GSAI_ZESTAW, so the "unknown command" line in the history
            // proves the command was sent to the drawing.
            CzekajPrawda(() => GscadHost.Host.Historia.Contains("Nieznane polecenie: GSAI_ZESTAW"));
        }

        [Fact]
        public void Star_toggles_favourite_rail_and_ribbon_sync_and_remove_all_asks()
        {
            var p = Panel;
            Rejestr("Favorites", null);
            Szukaj(p, "GSAI_SCHODY");
            // The star's Tag records its state: "favN:" when the tool is not a favourite, "favY:"
            // when it is.
            Label gw = Znajdz<Label>(p, l => l.Tag as string == "favN:GSAI_SCHODY");
            W(() => Klik(gw));
            Assert.Equal("GSAI_SCHODY", Rejestr("Favorites"));
            Assert.Equal("favY:GSAI_SCHODY", W(() => gw.Tag));
            Assert.NotNull(Znajdz<LinkLabel>(p, l => l.Text == "Schody"));
            // With no ribbon runtime available, the ribbon sync falls back to sending GSAI_SYNC.
            Assert.Contains("runtime niedostepny -> fallback GSAI_SYNC", Log("melmelin.txt"));
            CzekajPrawda(() => GscadHost.Host.Historia.Contains("Nieznane polecenie: GSAI_SYNC"));
            // The confirmation question holds the number of favourites; answering Yes empties the
            // stored list and turns the star back to "favN:".
            string pytanie = OdpowiedzNaKomunikat("Yes", () => Klik(Wszystkie(p).OfType<LinkLabel>().First(l => l.Text == "Usuń wszystkie")));
            Assert.Contains("Usunąć wszystkie ulubione (1)?", pytanie);
            Assert.Equal("", Rejestr("Favorites"));
            Assert.NotNull(Znajdz<Label>(p, l => l.Tag as string == "favN:GSAI_SCHODY"));
            Szukaj(p, "");
        }

        [Fact]
        public void Ribtest_star_toggles_the_roof_tool()
        {
            Rejestr("Favorites", "GSAI_SCHODY");
            W(() => GscadHost.Host.Wyslij("GSAI_RIBTEST_GWIAZDKA"));
            // Each GSAI_RIBTEST_GWIAZDKA toggles GSAI_DACH: it is added after the existing entry,
            // then removed, and the existing entry is kept.
            CzekajPrawda(() => (string)Rejestr("Favorites") == "GSAI_SCHODY,GSAI_DACH");
            W(() => GscadHost.Host.Wyslij("GSAI_RIBTEST_GWIAZDKA"));
            CzekajPrawda(() => (string)Rejestr("Favorites") == "GSAI_SCHODY");
        }

        [Fact]
        public void Feedback_dialog_checks_empty_and_long_text()
        {
            // BeginInvoke returns at once, so the dialog the click opens does not block W while
            // the test waits for the window.
            W(() => Okno("Ai Powertools").BeginInvoke(new Action(() => Klik(Wszystkie(Panel).OfType<LinkLabel>().First(l => l.Text == "Zgłoś uwagi")))));
            CzekajPrawda(() => Okno("Zgłoś uwagi") != null);
            Form dlg = Okno("Zgłoś uwagi");
            try
            {
                Assert.Contains("(ogólne)", Teksty(dlg)[1]);
                Button wys = Znajdz<Button>(dlg, b => b.Text == "Wyślij");
                Assert.Equal("Opisz uwagę lub dołącz zrzut.", OdpowiedzNaKomunikat("OK", () => wys.PerformClick()));
                // 2001 characters, one more than the limit given in the message.
                W(() => Wszystkie(dlg).OfType<TextBox>().First(t => t.Multiline).Text = new string('x', 2001));
                Assert.Equal("Za długa wiadomość — najwyżej 2000 znaków.", OdpowiedzNaKomunikat("OK", () => wys.PerformClick()));
                // A label found by its vertical position, which scales with the dialog's client
                // height. It stays empty after both rejected sends.
                Assert.Equal("", W(() => Wszystkie(dlg).OfType<Label>().First(l => l.Top == dlg.ClientSize.Height * 414 / 556).Text));
            }
            finally { Zamknij(dlg); }
        }

        [Fact]
        public void Whats_new_marks_entries_after_the_saved_baseline()
        {
            // Deleting this file removes the saved baseline, so the first open marks entries as
            // new, and the second open, after the baseline is saved, marks none.
            File.Delete(Path.Combine(Skrypty, "gsai-conowego.json"));
            int Nowe()
            {
                W(() => Okno("Ai Powertools").BeginInvoke(new Action(() => Klik(Wszystkie(Panel).OfType<LinkLabel>().First(l => l.Text == "Co nowego")))));
                CzekajPrawda(() => Okno("Co nowego") != null);
                Form d = Okno("Co nowego");
                int n = Teksty(d).Count(s => s == "NOWE");
                Zamknij(d);
                return n;
            }
            Assert.Equal(2, Nowe());
            Assert.Equal(0, Nowe());
        }

        [Fact]
        public void Theme_switch_saves_redraws_and_keeps_the_light()
        {
            // No stored value, so the theme starts from its default, and the first click switches
            // it to dark.
            Rejestr("Theme", null);
            var p = Panel;
            string lampka = W(() => ((Label)Pole(p, "_ledTxt")).Text);
            try
            {
                W(() => Klik((Control)Pole(p, "_themeBtn")));
                Assert.Equal("dark", Rejestr("Theme"));
                Assert.Equal(Color.FromArgb(0x1B, 0x1D, 0x22).ToArgb(), W(() => ((Control)Pole(p, "_tl")).BackColor.ToArgb()));
                // The status light's text does not change when the theme changes, and the tool
                // list is drawn again.
                Assert.Equal(lampka, W(() => ((Label)Pole(p, "_ledTxt")).Text));
                Assert.Contains("Dach wielospadowy", Teksty(p));
            }
            finally { W(() => Klik((Control)Pole(p, "_themeBtn"))); }
            Assert.Equal("light", Rejestr("Theme"));
        }

        [Fact]
        public void Hero_slides_rotate()
        {
            var p = Panel;
            int a = W(() => (int)Pole(p, "_heroIdx"));
            // The slide index must change within eight seconds, or the test fails.
            CzekajPrawda(() => (int)Pole(p, "_heroIdx") != a, 8000);
        }

        [Fact]
        public void Release_changed_while_open_turns_the_light_red_with_restart_bar()
        {
            NowyPanel(p =>
            {
                // Changes the release while the panel is open; the panel is expected to notice
                // within seven seconds.
                Dane.Current("2026.12.2", 100, "PL");
                try
                {
                    CzekajPrawda(() => ((Label)Pole(p, "_ledTxt")).Text == "Zrestartuj GstarCAD", 7000);
                    Assert.StartsWith("Zaktualizowano", W(() => ((Label)Pole(p, "_updTxt")).Text));
                    // klik w czerwony pasek: nic nie wysyla, tekst restartu zostaje
                    string wyslane = null;
                    // Records any text sent to a document, so the click can be shown to send
                    // nothing. The handler is removed in finally because the event is static.
                    Action<Gssoft.Gscad.ApplicationServices.Document, string> h = (d, t) => wyslane = t;
                    Gssoft.Gscad.ApplicationServices.Document.TextSent += h;
                    try { W(() => Klik((Control)Pole(p, "_updTxt"))); }
                    finally { Gssoft.Gscad.ApplicationServices.Document.TextSent -= h; }
                    Assert.Null(wyslane);
                    Assert.StartsWith("Zaktualizowano", W(() => ((Label)Pole(p, "_updTxt")).Text));
                }
                finally { Dane.Current("2026.12.1", 100, "PL"); }
            });
        }

        [Fact]
        public void Recent_drawings_from_host_registry_missing_greyed_click_opens()
        {
            string jest = Path.Combine(Skrypty, "jest.dwg");
            File.WriteAllText(jest, "");
            string klucz = GscadHost.Host.ROOT + @"\Profiles\" + App.GetSystemVariable("CPROFILE") + @"\Recent File List";
            W(() =>
            {
                Registry.CurrentUser.DeleteSubKeyTree(klucz, false);
                // One entry points to a file that exists and one to a path that does not, so both
                // states appear in the list.
                using (var k = Registry.CurrentUser.CreateSubKey(klucz)) { k.SetValue("File1", jest); k.SetValue("File2", "/nie/ma/brak.dwg"); }
            });
            NowyPanel(p =>
            {
                var host = (Control)Pole(p, "_recentHost");
                LinkLabel a = Znajdz<LinkLabel>(host, l => l.Text == "jest.dwg"), b = Znajdz<LinkLabel>(host, l => l.Text == "brak.dwg");
                Assert.True(W(() => a.Enabled));
                Assert.False(W(() => b.Enabled));
                W(() => Klik(a));
                // Clicking the link opens the drawing, which becomes the active document.
                CzekajPrawda(() => App.DocumentManager.MdiActiveDocument.Name == jest);
            });
        }

        [Fact]
        public void Licence_off_shows_no_licence_and_its_text_instead_of_an_empty_list()
        {
            string stan = Path.Combine(Skrypty, "stan-narzedzi.json");
            // A state file with ok set to false and the reason "licencja".
            File.WriteAllText(stan, "{ \"ok\": false, \"powod\": \"licencja\" }");
            try
            {
                NowyPanel(p =>
                {
                    Assert.Equal("Brak licencji", W(() => ((Label)Pole(p, "_ledTxt")).Text));
                    Szukaj(p, "zzz");
                    // With no hits, the list shows the reason text instead of the usual no-hit
                    // line.
                    Assert.Contains(Teksty(p), s => s.StartsWith("Narzędzia nie zostały włączone"));
                });
            }
            finally { File.Delete(stan); }
        }

        [Fact]
        public void Dock_narrows_float_restores_and_state_is_restored_at_next_start()
        {
            PaletteSet ps = Paleta;
            // The dock state is saved only after the palette has been laid out once, so the test
            // waits for that first.
            CzekajPrawda(() => Pole(typeof(PanelCmds), "_ostatniDok") != null);   // paleta ulozona po pokazaniu
            W(() => ps.Dock = DockSides.Right);
            // Docking narrows the palette to a width of 340. The state file starts with the dock
            // flag, the floating size and a third field that is 0 here.
            CzekajPrawda(() => ps.Size.Width == 340);
            Assert.StartsWith("1;908x858;0", File.ReadAllText(Flaga));
            System.Threading.Thread.Sleep(1200);   // uzytkownik nie oddokowuje w ciagu sekundy
            W(() => ps.Dock = DockSides.None);
            CzekajPrawda(() => ps.Size == new Size(908, 858));
            CzekajPrawda(() => File.ReadAllText(Flaga).StartsWith("0;908x858"));

            // nastepny start: zapisany dok z auto-chowaniem, rozmiar podniesiony do minimum
            File.WriteAllText(Flaga, "1;100x100;1");
            var t = typeof(PanelCmds);
            Form stara = Okno("Ai Powertools");
            W(() =>
            {
                Wywolaj(Panel, "TimeryWstrzymaj");
                stara.Hide();
                // Clearing the cached palette makes Pokaz build a new one from the state file.
                t.GetField("_ps", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                PanelCmds.Pokaz();
            });
            W(() => stara.Dispose());
            PaletteSet nowa = Paleta;
            Assert.NotSame(ps, nowa);
            Assert.Equal(DockSides.Right, W(() => nowa.Dock));
            Assert.True(W(() => nowa.AutoRollUp && nowa.RolledUp));
            // The stored 100x100 floating size is raised to 340x460.
            Assert.Equal(new Size(340, 460), (Size)Pole(t, "_plywRozm"));
            // Returns the new palette to floating, without roll-up, for later tests.
            W(() => { nowa.RolledUp = false; nowa.AutoRollUp = false; nowa.Dock = DockSides.None; });
        }

        [Fact]
        public void Tab_guard_hides_profile_hidden_tabs_again()
        {
            // The hidden-tab list may have been written before the log was restarted, so both log
            // files are searched.
            Assert.Contains("ukryte=[GSCAD#ID_TabExpress]", Log("melmelin.txt") + File.ReadAllText(Path.Combine(LOGI, "melmelin.1.txt")));
            var tab = W(() => RibbonServices.RibbonPaletteSet.RibbonControl.FindTab("ID_TabExpress"));
            W(() => tab.IsVisible = true);
            // Schedules the tab guard with a 300 delay; it must hide the tab again within three
            // seconds and leave the Home tab visible.
            W(() => Wywolaj(typeof(PanelApp).Assembly.GetType("MelmeLin.StraznikKart"), "Zaplanuj", "test", new[] { 300 }));
            CzekajPrawda(() => !tab.IsVisible, 3000);
            Assert.True(W(() => RibbonServices.RibbonPaletteSet.RibbonControl.FindTab("ID_TabHome").IsVisible));

            // inny obszar roboczy: lista poprzedniego nie zostaje
            var sk = typeof(PanelApp).Assembly.GetType("MelmeLin.StraznikKart");
            try
            {
                // A different workspace reloads the profile, so the previous workspace's hidden
                // tabs no longer count.
                W(() => { App.SetSystemVariable("WSCURRENT", "Inny"); Wywolaj(sk, "WczytajProfil"); });
                Assert.True((bool)Wywolaj(sk, "Ukryta", "ID_TabInny"));
                Assert.False((bool)Wywolaj(sk, "Ukryta", "ID_TabExpress"));
            }
            finally { W(() => { App.SetSystemVariable("WSCURRENT", "Rysowanie 2D"); Wywolaj(sk, "WczytajProfil"); }); }
        }

        // ---------------- rules ----------------

        static readonly Type P = typeof(GsaiToolPanel);
        /// <summary>
        /// The dock state file path, taken from the private PlikDok.
        /// </summary>
        static string Flaga => (string)Wywolaj(typeof(PanelCmds), "PlikDok");

        static List<string> Nazwy(GsaiToolPanel p) =>
            W(() => ((IEnumerable)Wywolaj(p, "WczytajManifest")).Cast<object>().Select(t => (string)t.GetType().GetField("Nazwa").GetValue(t)).ToList());

        [Fact]
        public void Manifest_shapes_array_and_object_missing_list()
        {
            string m = Path.Combine(Dane.Narzedzia, "manifest.json");
            var p = Panel;
            try
            {
                // An entry without a command is dropped, so only "Jeden" is kept.
                File.WriteAllText(m, @"[ { ""command"": ""A"", ""nazwa"": ""Jeden"" }, { ""nazwa"": ""bez polecenia"" } ]");
                Assert.Equal(new[] { "Jeden" }, Nazwy(p));
                // An object without the expected list gives an empty result, not an exception.
                File.WriteAllText(m, @"{ ""inne"": [] }");
                Assert.Empty(Nazwy(p));
            }
            finally { File.WriteAllText(m, Dane.MANIFEST); }
        }

        [Fact]
        public void Favorites_parse_trimmed_and_save_deduplicated()
        {
            var reg = P.Assembly.GetType("MelmeLin.Reg");
            Rejestr("Favorites", " a, ,b,a,");
            // Reading trims each item and drops empty ones but keeps duplicates: " a, ,b,a," gives
            // a, b, a.
            Assert.Equal(new[] { "a", "b", "a" }, W(() => (List<string>)Wywolaj(reg, "Favorites")));
            W(() => Wywolaj(reg, "SetFavorites", new List<string> { "a", "B", "", null, "a", "b" }));
            // Saving drops null and empty items and duplicates, compared with case: a, B, "",
            // null, a, b is stored as "a,B,b".
            Assert.Equal("a,B,b", Rejestr("Favorites"));
            Rejestr("Favorites", null);
        }

        [Fact]
        public void Theme_from_registry_then_system_value()
        {
            var reg = P.Assembly.GetType("MelmeLin.Reg");
            const string SYS = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            try
            {
                Rejestr("Theme", "  DARK ");
                // The stored value is trimmed and lowercased before use.
                Assert.Equal("dark", W(() => Wywolaj(reg, "Theme")));
                Rejestr("Theme", "niebieski");
                // An unknown theme name falls back to the system value, and a DWORD of 0 there
                // means dark.
                W(() => { using (var k = Registry.CurrentUser.CreateSubKey(SYS)) k.SetValue("AppsUseLightTheme", 0, RegistryValueKind.DWord); });
                Assert.Equal("dark", W(() => Wywolaj(reg, "Theme")));
                // The same 0 stored as a string is not taken as 0, so the theme is light.
                W(() => { using (var k = Registry.CurrentUser.CreateSubKey(SYS)) k.SetValue("AppsUseLightTheme", "0"); });
                Assert.Equal("light", W(() => Wywolaj(reg, "Theme")));
            }
            finally { Rejestr("Theme", null); W(() => Registry.CurrentUser.DeleteSubKeyTree(SYS, false)); }
        }

        [Fact]
        public void Tools_state_only_json_false_disables()
        {
            string stan = Path.Combine(Skrypty, "stan-narzedzi.json");
            var m = P.GetMethod("NarzedziaOk", BindingFlags.NonPublic | BindingFlags.Static);
            // A single null argument for the one parameter.
            object[] a = { null };
            try
            {
                // Only a JSON boolean false disables the tools; the string "false" and text that
                // is not JSON both count as enabled.
                File.WriteAllText(stan, "{ \"ok\": \"false\" }");
                Assert.True((bool)m.Invoke(null, a));
                File.WriteAllText(stan, "nie json");
                Assert.True((bool)m.Invoke(null, a));
            }
            finally { File.Delete(stan); }
        }

        [Fact]
        public void Active_tools_folder_from_current_json_else_scripts()
        {
            // The test does not create a folder for version 9.9, so the scripts folder is returned
            // instead.
            File.WriteAllText(Path.Combine(Skrypty, "current.json"), "{ \"narzedzia\": \"9.9\" }");
            try { Assert.Equal(Skrypty, Wywolaj(P, "AktywnyNarzKatalogZPliku")); }
            finally { Dane.Current("2026.12.1", 100, "PL"); }
        }
    }
}
