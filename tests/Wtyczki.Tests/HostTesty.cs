/*
 * Sends commands to the shared host and checks that they show the palette, build and remove a
 * ribbon tab, and write to the log. The constructor prepares the plug-in's data for each test, and
 * every UI access goes through W.
 */
using System.Linq;
using Gssoft.Gscad.Ribbon;
using Gssoft.Windows;
using MelmeLin;
using Xunit;
using static Wtyczki.Tests.Gospodarz;
using App = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace Wtyczki.Tests
{
    /// <summary>MelmeLin's commands as the host stand-in runs them.</summary>
    [Collection("Gospodarz")]
    public class HostTesty
    {
        public HostTesty() { Dane.MelmeLin(); }

        [Fact]
        public void Melmelin_sent_to_the_drawing_shows_the_palette_with_the_panel()
        {
            // Okno only finds visible forms, so hiding the palette first means the wait below
            // proves the command showed it.
            W(() => Okno("Ai Powertools")?.Hide());
            W(() => App.DocumentManager.MdiActiveDocument.SendStringToExecute("_MELMELIN ", true, false, true));
            CzekajPrawda(() => Okno("Ai Powertools") != null);
            Assert.True(W(() => Wszystkie(Okno("Ai Powertools")).OfType<GsaiToolPanel>().Any()));
            Assert.True(WHistorii("Polecenie: MELMELIN"));
        }

        [Fact]
        public void Ribtest_builds_test_tab_whose_buttons_open_the_palette()
        {
            RibbonControl rc = RibbonServices.RibbonPaletteSet.RibbonControl;
            // -1 when the tab does not exist, so the wait cannot pass by chance.
            int Przyciski() => W(() => rc.FindTab("TEST_TAB")?.Panels[0].Source.Items.Count ?? -1);
            W(() => Host("GSAI_RIBTEST"));
            W(() => Host("GSAI_RIBTEST"));
            // Two GSAI_RIBTEST runs are expected to leave two buttons, and one GSAI_RIBTEST_DEL to
            // leave one.
            CzekajPrawda(() => Przyciski() == 2);
            W(() => Host("GSAI_RIBTEST_DEL"));
            CzekajPrawda(() => Przyciski() == 1);
            W(() => Okno("Ai Powertools")?.Hide());
            var b = W(() => (RibbonButton)rc.FindTab("TEST_TAB").Panels[0].Source.Items[0]);
            W(() => b.CommandHandler.Execute(b));
            CzekajPrawda(() => Okno("Ai Powertools") != null);
            W(() => Host("GSAI_RIBTEST_DEL"));
            CzekajPrawda(() => rc.FindTab("TEST_TAB") == null);
        }

        [Fact]
        public void Melmelin_info_writes_to_the_log()
        {
            W(() => Host("MELMELIN_INFO"));
            CzekajPrawda(() => Log("melmelin.txt").Contains("=== MELMELIN_INFO ===") && Log("melmelin.txt").Contains("build: 27.0"));
        }

        /// <summary>
        /// The local name Host hides the GscadHost.Host class, which is why that class is written
        /// out in full.
        /// </summary>
        static void Host(string tekst) => GscadHost.Host.Wyslij(tekst);
    }
}
