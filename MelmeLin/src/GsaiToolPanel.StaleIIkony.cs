/*
 * Static resources for the tool panel: category slugs with their colors, short labels, status LED
 * and navy colors, a shared HttpClient, image caches and the default banner. Ikona finds a
 * command's icon by looking first in the active tool pack's ribbon-icons folder and then in the
 * scripts root. In each folder it prefers the 64px tile over the 32px icon, scales the image to
 * 46x46 and caches the result by lowercased command, even when nothing was found. SetCue shows
 * placeholder text in an empty TextBox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Drawing;
using System.Windows.Forms;

namespace MelmeLin
{
    public partial class GsaiToolPanel : UserControl
    {
        // Ustawia podpowiedź (EM_SETCUEBANNER) w polu tekstowym.
        private static void SetCue(TextBox tb, string cue)
        {
            // wParam 1 keeps the cue text visible while the box has focus; reading Handle creates
            // the window handle if it does not exist yet.
            try { SendMessage(tb.Handle, 0x1501, (IntPtr)1, cue); } catch { }
        }

        /// <summary>
        /// Nine category slugs; KAT_KOL below lists nine colors in the same order.
        /// </summary>
        private static readonly string[] KAT_ORDER = {
            "architektura-i-rysunek", "dokumentacja-rysunku", "warstwy-i-organizacja",
            "pomiary-i-zestawienia", "mechanika", "kontekst-dzialki",
            "analizy-i-obliczenia", "serwis", "porzadek-w-rysunku" };

        private static readonly Color[] KAT_KOL = {
            Color.FromArgb(22, 103, 200), Color.FromArgb(15, 157, 140),
            Color.FromArgb(122, 90, 240), Color.FromArgb(224, 104, 42),
            Color.FromArgb(214, 51, 108), Color.FromArgb(46, 125, 50),
            Color.FromArgb(176, 137, 0), Color.FromArgb(85, 96, 128), Color.FromArgb(138, 90, 43) };

        /// <summary>
        /// Only two slugs have a short label here.
        /// </summary>
        private static readonly Dictionary<string, string> KROTKA = new Dictionary<string, string> {
            { "architektura-i-rysunek", "Architektura" }, { "dokumentacja-rysunku", "Dokumentacja" } };

        /// <summary>
        /// One client shared by every panel instance.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private static readonly Color LED_ZIEL = Color.FromArgb(34, 196, 99);
        private static readonly Color LED_ZOLT = Color.FromArgb(239, 171, 39);
        private static readonly Color LED_CZER = Color.FromArgb(226, 75, 74);
        private static readonly Color LED_SZAR = Color.FromArgb(138, 143, 154);
        private static readonly Color NAVY_LO = Color.FromArgb(0, 18, 46);
        private static readonly Color NAVY_HI = Color.FromArgb(15, 46, 94);

        private static readonly Dictionary<string, System.Drawing.Image> _glifCache = new Dictionary<string, System.Drawing.Image>();

        private static bool _cuixOdpiety;
        private static bool _runtimeOK;
        private static bool _wrocNaNasza;
        private static string _aktywnyNarzKatalog;

        private static readonly Dictionary<string, System.Drawing.Image> _ikonaCache = new Dictionary<string, System.Drawing.Image>();

        private static System.Drawing.Image Ikona(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return null;
            string k = cmd.ToLowerInvariant();
            // A cached null is returned too, so an icon that was not found is not searched for
            // again by this method.
            if (_ikonaCache.ContainsKey(k)) return _ikonaCache[k];
            System.Drawing.Image im = null;
            try
            {
                // Najpierw aktywny pakiet narzędzi (użytkownika), potem paczka dystrybucyjna.
                string[] bazy = { Path.Combine(AktywnyNarzKatalog(), "ribbon-icons"),
                                  Path.Combine(SkryptyRoot(), "ribbon-icons") };
                foreach (string baza in bazy)
                {
                    // For "MLWarstwy" the key is "mlwarstwy", giving tiles/tile_mlwarstwy_64.png
                    // first, then ico_mlwarstwy_32.png.
                    string[] pliki = {
                        Path.Combine(baza, "tiles", "tile_" + k + "_64.png"),
                        Path.Combine(baza, "ico_" + k + "_32.png")
                    };
                    foreach (string p in pliki)
                        if (File.Exists(p))
                        {
                            // Copying into a new Bitmap before disposing the source releases the
                            // file lock that Image.FromFile holds until the image is disposed.
                            using (var src = System.Drawing.Image.FromFile(p))
                                im = new Bitmap(src, new Size(46, 46));
                            break;
                        }
                    if (im != null) break;
                }
            }
            catch (Exception ex) { Log.W("[ikona] " + cmd + ": " + ex.Message); }
            _ikonaCache[k] = im;
            return im;
        }

        private static readonly Baner _baneryDefault = new Baner {
            Badge = "Ai Powertools", Tytul = "Powtarzalna robota w CAD? Zostaw ją narzędziom.",
            Podtytul = "Kliknij, aby zobaczyć katalog na narzedzia-ai.example" };

        /// <summary>
        /// Text fields start as empty strings and Bmp starts as null.
        /// </summary>
        private class Baner { public Image Bmp; public string Obraz = "", Badge = "", Tytul = "", Podtytul = ""; }

        /// <summary>
        /// Entry fields start as empty strings, not null.
        /// </summary>
        private class CnWpis { public string Tytul = "", Data = "", Opis = ""; }
    }
}
