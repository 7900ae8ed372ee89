/*
 * Writes the data files a test reads: current.json, two manifests, a changelog and banners under
 * Gospodarz.Skrypty, plus a workspace profile under the host's ROAMABLEROOTPREFIX. Przygotuj
 * writes all of them, replacing any earlier copies. Current can be called again on its own to
 * rewrite current.json with another release, epoka or market. MelmeLin does its work at most once
 * per process: it calls Przygotuj, seeds the MelmeLin log, and only then passes MelmeLin.dll to
 * Gospodarz.Wczytaj, so the plug-in starts on this data.
 */
using System.IO;

namespace Wtyczki.Tests
{
    /// <summary>The product's data files (current.json, manifest, changelog, banners) as a test makes them.</summary>
    public static class Dane
    {
        /// <summary>
        /// Four tools in three kategoria_id groups. GSAI_OPISY gives nazwa as an object keyed by
        /// market (PL, DE), while the other three give a plain string, so both shapes are present.
        /// </summary>
        public const string MANIFEST = @"{ ""narzedzia"": [
  { ""command"": ""GSAI_DACH"", ""nazwa"": ""Dach wielospadowy"", ""opis"": ""Rysuje rzut dachu z obrysu budynku."", ""kategoria"": ""Architektura i rysunek"", ""kategoria_id"": ""architektura-i-rysunek"" },
  { ""command"": ""GSAI_SCHODY"", ""nazwa"": ""Schody"", ""opis"": ""Schody proste i zabiegowe."", ""kategoria"": ""Architektura i rysunek"", ""kategoria_id"": ""architektura-i-rysunek"" },
  { ""command"": ""GSAI_OPISY"", ""nazwa"": { ""PL"": ""Opisy pomieszczeń"", ""DE"": ""Raumbeschriftung"" }, ""opis"": ""Numeruje pomieszczenia."", ""kategoria"": ""Dokumentacja rysunku"", ""kategoria_id"": ""dokumentacja-rysunku"" },
  { ""command"": ""GSAI_ZESTAW"", ""nazwa"": ""Zestawienie długości"", ""opis"": ""Sumuje długości linii."", ""kategoria"": ""Pomiary i zestawienia"", ""kategoria_id"": ""pomiary-i-zestawienia"" }
] }";

        /// <summary>
        /// The folder name carries the same version, 1.2, that Current always writes as narzedzia.
        /// </summary>
        public static string Narzedzia => Path.Combine(Gospodarz.Skrypty, "wersje", "narzedzia-1.2");

        public static void Przygotuj()
        {
            Directory.CreateDirectory(Narzedzia);
            Directory.CreateDirectory(Path.Combine(Gospodarz.Skrypty, "banery"));
            Current("2026.12.1", 100, "PL");
            File.WriteAllText(Path.Combine(Narzedzia, "manifest.json"), MANIFEST);
            // This is a flat array in the Skrypty root rather than an object with narzedzia. Its
            // only tool, GSAI_STARY, is absent from the versioned manifest, so a tool list shows
            // which of the two files was read.
            File.WriteAllText(Path.Combine(Gospodarz.Skrypty, "manifest.json"), @"[ { ""command"": ""GSAI_STARY"", ""nazwa"": ""Z katalogu skrypty"" } ]");
            // The second entry has an empty opis_krotki, so both a filled and an empty short
            // description are present.
            File.WriteAllText(Path.Combine(Narzedzia, "changelog-app.json"), @"{ ""wpisy"": [
  { ""tytul"": ""Dach wielospadowy"", ""data"": ""2026-12-01"", ""opis_krotki"": ""Nowe narzędzie."" },
  { ""tytul"": ""Szybsze wyszukiwanie"", ""data"": ""2026-11-10"", ""opis_krotki"": """" } ] }");
            File.WriteAllText(Path.Combine(Gospodarz.Skrypty, "banery", "banery.json"), @"[ { ""badge"": ""A"", ""tytul"": ""Slajd 1"" }, { ""badge"": ""B"", ""tytul"": ""Slajd 2"" } ]");
            // profil z karta schowana w obszarze roboczym hosta
            string prof = Path.Combine((string)Gssoft.Gscad.ApplicationServices.Core.Application.GetSystemVariable("ROAMABLEROOTPREFIX"), "Support", "profiles");
            Directory.CreateDirectory(prof);
            // Only the Rysowanie 2D block matches the host's default WSCURRENT. The Inny block
            // hides ID_TabInny, which is none of the three tabs the host creates (ID_TabHome,
            // ID_TabInsert, ID_TabExpress).
            File.WriteAllText(Path.Combine(prof, "profile.gws"), @"<Profile><Ribbon Workspace=""Rysowanie 2D"">
  <WSRibbonTabSourceReference MenuGroup=""GSCAD"" TabId=""ID_TabExpress"" Show=""false"" />
  <WSRibbonTabSourceReference MenuGroup=""GSCAD"" TabId=""ID_TabHome"" Show=""true"" /></Ribbon>
  <Ribbon Workspace=""Inny""><WSRibbonTabSourceReference TabId=""ID_TabInny"" Show=""false"" /></Ribbon></Profile>");
        }

        static bool _melmelin;

        /// <summary>MelmeLin loaded into the host on this data, with a previous session in its log.</summary>
        public static void MelmeLin()
        {
            // Once set, later calls return at once, even if a test has rewritten the files since.
            if (_melmelin) return;
            _melmelin = true;
            Gospodarz.W(() => { });
            Przygotuj();
            // The log starts with one line from an earlier session, so whatever the plug-in writes
            // can be told apart from what was already there.
            File.WriteAllText(Path.Combine(Gospodarz.LOGI, "melmelin.txt"), "poprzednia sesja\r\n");
            Gospodarz.Wczytaj("MelmeLin.dll");
        }

        /// <summary>
        /// The JSON is built by plain concatenation, so release and rynek must not contain quotes
        /// or backslashes. narzedzia is always 1.2, matching the Narzedzia folder.
        /// </summary>
        public static void Current(string release, long epoka, string rynek) =>
            File.WriteAllText(Path.Combine(Gospodarz.Skrypty, "current.json"),
                "{ \"release\": \"" + release + "\", \"epoka\": " + epoka + ", \"narzedzia\": \"1.2\", \"rynek\": \"" + rynek + "\" }");
    }
}
