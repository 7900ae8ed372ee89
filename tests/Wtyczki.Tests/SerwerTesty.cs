/*
 * Checks the tool panel's update light, its update bar and its feedback sending against a local
 * server that is run by the script named in GSAI_SERWER. Each test reads the panel's private
 * labels or calls its private methods by name through the statically imported Gospodarz helpers,
 * then polls until the expected text appears. The constructor runs before every test and resets
 * the default channel's version file to epoch 100. Tests compare other epochs with that value. The
 * Collection attribute puts these tests in the same collection as the other Gospodarz tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelmeLin;
using Microsoft.Win32;
using Xunit;
using static Wtyczki.Tests.Gospodarz;

namespace Wtyczki.Tests
{
    /// <summary>The light and the feedback form against the server stand-in that test.sh starts (GSAI_SERWER: its script).</summary>
    [Collection("Gospodarz")]
    public class SerwerTesty
    {
        static readonly string Serwer = Environment.GetEnvironmentVariable("GSAI_SERWER");
        /// <summary>
        /// The server's web root is the folder "dane/www" beside the script. Tests write version
        /// files into it and read stored reports from its "uwagi" subfolder.
        /// </summary>
        static string Www => Path.Combine(Path.GetDirectoryName(Serwer), "dane", "www");

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from epoch 100 on the
        /// default channel, with the "test" channel folder already in place.
        /// </summary>
        public SerwerTesty()
        {
            Dane.MelmeLin();
            Directory.CreateDirectory(Path.Combine(Www, "test"));
            File.WriteAllText(Path.Combine(Www, "version.json"), "{ \"epoka\": 100 }");
        }

        /// <summary>
        /// Runs the script through bash with one command word, such as "stop" or "start". The path
        /// is quoted so that spaces in it survive. WaitForExit blocks, so the server is settled
        /// before the test goes on.
        /// </summary>
        static void Skrypt(string co) => Process.Start(new ProcessStartInfo("bash", "\"" + Serwer + "\" " + co) { UseShellExecute = false }).WaitForExit();

        /// <summary>
        /// These helpers read private label fields by their names. Renaming "_ledTxt" or "_updTxt"
        /// in the panel breaks these tests.
        /// </summary>
        static string Lampka(GsaiToolPanel p) => W(() => ((Label)Pole(p, "_ledTxt")).Text);
        static string Pasek(GsaiToolPanel p) => W(() => ((Label)Pole(p, "_updTxt")).Text);

        /// <summary>
        /// Calls the private WyslijUwage with a callback that stores (ok, blad). The tuple is read
        /// as soon as Wywolaj returns, so if the callback has not run by then, the result stays
        /// (false, null).
        /// </summary>
        static (bool ok, string blad) Wyslij(GsaiToolPanel p, string tresc, List<string> zrzuty)
        {
            (bool, string) wynik = (false, null);
            Wywolaj(p, "WyslijUwage", null, "2026.12.1", tresc, "", zrzuty, new Action<bool, string>((ok, blad) => wynik = (ok, blad)));
            return wynik;
        }

        [Fact]
        public void Newer_epoch_on_the_test_channel_gives_yellow_light_and_the_bar_downloads()
        {
            // Epoch 300 on the test channel is above the default 100, so the panel should count
            // one update once the per-user registry value Channel points it at "test".
            File.WriteAllText(Path.Combine(Www, "test", "version.json"), "{ \"epoka\": 300 }");
            W(() => { using (var k = Registry.CurrentUser.CreateSubKey(@"Software\quarorex\GSAI")) k.SetValue("Channel", "test"); });
            try
            {
                NowyPanel(p =>
                {
                    CzekajPrawda(() => Lampka(p) == "Aktualizacja (1)");
                    Assert.StartsWith("Dostępna aktualizacja — kliknij", Pasek(p));
                    W(() => Klik((Control)Pole(p, "_updTxt")));
                    Assert.StartsWith("Pobieranie aktualizacji trwa w tle", Pasek(p));
                    // Clicking the bar sends GSAI_UPDATE_TLO to the host. The test host answers
                    // with "Nieznane polecenie", and that line in its history shows the command
                    // went out.
                    CzekajPrawda(() => GscadHost.Host.Historia.Contains("Nieznane polecenie: GSAI_UPDATE_TLO"));
                });
            }
            finally { W(() => { using (var k = Registry.CurrentUser.CreateSubKey(@"Software\quarorex\GSAI")) k.DeleteValue("Channel", false); }); }
        }

        [Fact]
        public void Same_epoch_is_green_and_a_server_that_does_not_answer_is_grey()
        {
            NowyPanel(p =>
            {
                CzekajPrawda(() => Lampka(p) == "Aktualne");
                // Stopping the server and then forcing a background check turns the light to
                // "Offline". Sending a report while the server is down gives the generic failure
                // text. The finally block restarts the server so that later tests find it running.
                Skrypt("stop");
                try
                {
                    W(() => Wywolaj(p, "SprawdzUpdateTlo"));
                    CzekajPrawda(() => Lampka(p) == "Offline");
                    Assert.Equal((false, "Nie udało się wysłać. Spróbuj później."), Wyslij(p, "uwaga", new List<string>()));
                }
                finally { Skrypt("start"); }
            });
        }

        [Fact]
        public void Report_sent_from_the_dialog_is_stored_and_the_dialog_closes()
        {
            string tresc = "Uwaga testowa " + Guid.NewGuid().ToString("N");
            // The "MELMELIN" command is sent only if the window is not already open, since earlier
            // tests in the collection may have left it open.
            W(() => { if (Okno("Ai Powertools") == null) GscadHost.Host.Wyslij("MELMELIN"); });
            CzekajPrawda(() => Okno("Ai Powertools") != null);
            var panel = W(() => Wszystkie(Okno("Ai Powertools")).OfType<GsaiToolPanel>().First());
            var link = W(() => Wszystkie(panel).OfType<LinkLabel>().First(l => l.Text == "Zgłoś uwagi"));
            // The click opens a modal dialog. BeginInvoke queues the click so this call does not
            // block on it, and the test then polls for the dialog.
            W(() => panel.BeginInvoke(new Action(() => Klik(link))));
            CzekajPrawda(() => Okno("Zgłoś uwagi") != null);
            Form dlg = Okno("Zgłoś uwagi");
            W(() => Wszystkie(dlg).OfType<TextBox>().First(t => t.Multiline).Text = tresc);
            W(() => Wszystkie(dlg).OfType<Button>().First(b => b.Text == "Wyślij").PerformClick());
            CzekajPrawda(() => !dlg.Visible);
            Assert.Equal(DialogResult.OK, W(() => dlg.DialogResult));
            W(() => dlg.Dispose());
            // The GUID makes the report text unique, so Single finds exactly this report among any
            // left by earlier runs. It then checks that the stored file carries the token field.
            string zapis = Directory.GetFiles(Path.Combine(Www, "uwagi")).Select(File.ReadAllText).Single(t => t.Contains(tresc));
            Assert.Contains("\"token\":\"UWAGI_TOKEN_PLACEHOLDER\"", zapis);
        }

        [Fact]
        public void Report_with_too_many_screenshots_is_refused_with_the_servers_reason()
        {
            // Builds four temporary files of four bytes each, one more than the server's limit of
            // three. The refusal reason from the server comes back unchanged as the error text.
            var zrzuty = Enumerable.Range(0, 4).Select(i => { string f = Path.GetTempFileName(); File.WriteAllBytes(f, new byte[] { 137, 80, 78, 71 }); return f; }).ToList();
            NowyPanel(p => Assert.Equal((false, "Odrzucono: najwyżej 3 zrzuty"), Wyslij(p, "", zrzuty)));
        }
    }
}
