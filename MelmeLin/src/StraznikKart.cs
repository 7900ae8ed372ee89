/*
 * Keeps ribbon tabs hidden when the workspace profile marks them Show="false". WczytajProfil
 * parses the .gws file into the shared _ukryte set, ZapamietajZWstazki adds tabs that are
 * currently invisible in the ribbon, and Zaplanuj stores absolute due times that a 500 ms WinForms
 * timer polls. When a due time passes, Przywroc looks up each listed tab, sets any visible one
 * back to invisible and, if something changed, calls PrzeliczPasek so the tab bar lays itself out
 * again. Ids may carry a "group#" prefix, so Ukryta and ZnajdzKarte fall back to comparing only
 * the part after '#'. WczytajProfil, ZapamietajZWstazki, Zaplanuj and Przywroc catch their own
 * exceptions rather than throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Gssoft.Gscad.Ribbon;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Windows;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace MelmeLin
{
    /// <summary>
    /// Straznik kart paska: ponownie chowa karty, ktore profil (Show="false") ukrywa,
    /// gdy wstazka je pokaze.
    ///
    /// Jest defensywny: jesli nie znajdzie profilu, nie uda mu sie
    /// odczytac paska ani przeliczyc ukladu — zaloguje i zostawi wszystko jak bylo.
    /// </summary>
    internal static class StraznikKart
    {
        // Id kart, ktore mialy Show="false" w biezacym obszarze roboczym
        // (z profilu i/lub z wstazki). Chowamy z powrotem TYLKO te.
        private static readonly HashSet<string> _ukryte =
            new HashSet<string>(StringComparer.Ordinal);

        // Harmonogram sprawdzen (terminy) + powod do logu.
        private static System.Windows.Forms.Timer _t;
        /// <summary>
        /// Kept sorted ascending, so the tick handler only inspects index 0. Example:
        /// Zaplanuj("start", 3000, 8000) at time t adds t+3 s and t+8 s.
        /// </summary>
        private static readonly List<DateTime> _termin = new List<DateTime>();
        /// <summary>
        /// Overwritten by every Zaplanuj call, so pending times from an earlier call report the
        /// latest reason.
        /// </summary>
        private static string _powod = "";
        // Obszar roboczy, z ktorego ostatnio wczytano profil.
        private static string _wsProfilu;

        // ---------------------------------------------------------------- odczyt profilu

        internal static void WczytajProfil()
        {
            try
            {
                string sciezka = SciezkaProfilu();
                // With no profile file the set keeps whatever it already held and nothing is
                // cleared.
                if (sciezka == null)
                {
                    Log.Wf("straznik-kart: profile.gws nie znaleziony");
                    return;
                }
                // profile.gws jest w UTF-8.
                string tekst = File.ReadAllText(sciezka, Encoding.UTF8);

                // WSCURRENT: ktory <Ribbon Workspace="..."> czytac.
                string ws = "";
                // A failure or a non-string value leaves ws empty, which makes the whole file the
                // segment parsed below.
                try { ws = Application.GetSystemVariable("WSCURRENT") as string ?? ""; }
                catch { }
                // After a workspace switch the list of the previous workspace no longer holds.
                if (_wsProfilu != null && _wsProfilu != ws) _ukryte.Clear();
                _wsProfilu = ws;

                string segment = tekst;
                if (ws.Length > 0)
                {
                    // Ordinal, literal match: ws is not escaped, and Workspace must directly
                    // follow "<Ribbon " with double quotes.
                    int start = tekst.IndexOf("<Ribbon Workspace=\"" + ws + "\"",
                                              StringComparison.Ordinal);
                    if (start >= 0)
                    {
                        // The segment runs from that opening tag to just before the next
                        // </Ribbon>, or to the end of the text if no closing tag follows.
                        int koniec = tekst.IndexOf("</Ribbon>", start, StringComparison.Ordinal);
                        segment = koniec > start
                            ? tekst.Substring(start, koniec - start)
                            : tekst.Substring(start);
                    }
                }

                // A regex reads each WSRibbonTabSourceReference start tag up to its first '>'.
                // Attributes are then matched separately, so their order in the tag does not
                // matter.
                foreach (Match m in Regex.Matches(segment,
                    "<WSRibbonTabSourceReference\\b[^>]*>"))
                {
                    Match id   = Regex.Match(m.Value, "\\bTabId=\"([^\"]+)\"");
                    Match show = Regex.Match(m.Value, "\\bShow=\"([^\"]+)\"");
                    Match grp  = Regex.Match(m.Value, "\\bMenuGroup=\"([^\"]+)\"");
                    // A tag without TabId or Show is skipped, while MenuGroup is optional.
                    if (!id.Success || !show.Success) continue;

                    // Tylko jawne Show="false". Nigdy na podstawie braku wpisu.
                    if (show.Groups[1].Value != "false") continue;

                    // Nasza karta nie trafia na liste.
                    if (NaszaKarta(id.Groups[1].Value)) continue;

                    // The key is "MenuGroup#TabId" when a group exists, e.g. MenuGroup="G"
                    // TabId="T" gives "G#T", otherwise just "T". The comparer is ordinal, so case
                    // variants count as separate ids.
                    _ukryte.Add(grp.Success
                        ? grp.Groups[1].Value + "#" + id.Groups[1].Value
                        : id.Groups[1].Value);
                }
                // Entries from an earlier call for the same workspace stay in the set.
                Log.Wf("straznik-kart: profil " + sciezka + " ws=" + ws +
                       " ukryte=[" + string.Join(",", _ukryte) + "]");
            }
            catch (Exception ex)
            {
                Log.Wf("straznik-kart: odczyt profilu: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first matching .gws file or null. Roots are tried in order:
        /// ROAMABLEROOTPREFIX\Support\profiles, then "profiles" beside the MENUNAME file. Within a
        /// root, CPROFILE.gws wins, then profile.gws, then the *.gws with the latest write time.
        /// </summary>
        private static string SciezkaProfilu()
        {
            var korzenie = new List<string>();
            try
            {
                string roam = Application.GetSystemVariable("ROAMABLEROOTPREFIX") as string;
                if (!string.IsNullOrEmpty(roam))
                    korzenie.Add(Path.Combine(roam, "Support", "profiles"));
            }
            catch { }
            try
            {
                string menu = Application.GetSystemVariable("MENUNAME") as string;
                if (!string.IsNullOrEmpty(menu))
                    korzenie.Add(Path.Combine(Path.GetDirectoryName(menu), "profiles"));
            }
            catch { }

            string aktywny = "";
            try { aktywny = Application.GetSystemVariable("CPROFILE") as string ?? ""; }
            catch { }

            foreach (string f in korzenie)
            {
                try
                {
                    // A missing folder or any IO error in one root moves on to the next root.
                    if (!Directory.Exists(f)) continue;
                    // Najpierw plik aktywnego profilu (CPROFILE).
                    if (aktywny.Length > 0 &&
                        File.Exists(Path.Combine(f, aktywny + ".gws")))
                        return Path.Combine(f, aktywny + ".gws");
                    // potem profile.gws, a jak go nie ma — najswiezszy .gws
                    if (File.Exists(Path.Combine(f, "profile.gws")))
                        return Path.Combine(f, "profile.gws");
                    string najnowszy = null;
                    DateTime data = DateTime.MinValue;
                    foreach (string plik in Directory.GetFiles(f, "*.gws"))
                    {
                        DateTime d = File.GetLastWriteTime(plik);
                        // Strict > keeps the first file enumerated when timestamps are equal.
                        if (d > data) { data = d; najnowszy = plik; }
                    }
                    if (najnowszy != null) return najnowszy;
                }
                catch { }
            }
            // Null makes WczytajProfil stop without touching the set.
            return null;
        }

        /// <summary>
        /// Ordinal suffix test, so "ID_GSAITAB" and a prefixed "X#ID_GSAITAB" both match. This tab
        /// is never stored in the set, and it is the one PrzeliczPasek reinserts.
        /// </summary>
        private static bool NaszaKarta(string id)
        {
            return id != null &&
                id.EndsWith("ID_GSAITAB", StringComparison.Ordinal);
        }

        // ---------------------------------------------------------------- wykrywanie

        /// <summary>Czy id karty (z kontekstem ws#, jesli byl) jest na naszej liscie.</summary>
        internal static bool Ukryta(string id)
        {
            if (string.IsNullOrEmpty(id) || _ukryte.Count == 0) return false;
            if (_ukryte.Contains(id)) return true;
            // Fallback strips everything up to the first '#' on both sides, so "A#T" matches a
            // stored "B#T" or "T". It scans the whole set.
            string bezKontekstu = id.Contains("#")
                ? id.Substring(id.IndexOf('#') + 1) : id;
            foreach (string u in _ukryte)
            {
                string u2 = u.Contains("#") ? u.Substring(u.IndexOf('#') + 1) : u;
                if (u2 == bezKontekstu) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- programowy ratunek

        private static RibbonTab ZnajdzKarte(dynamic rc, string id)
        {
            RibbonTab tab = null;
            // The full id is tried first. A throw (rc is dynamic, so binding errors surface at run
            // time) or a null result falls through to the prefix-insensitive scan of Tabs.
            try { tab = (RibbonTab)rc.FindTab(id); }
            catch { }
            if (tab != null) return tab;

            string bez = id.Contains("#") ? id.Substring(id.IndexOf('#') + 1) : id;
            try
            {
                foreach (var item in rc.Tabs)
                {
                    RibbonTab t = item as RibbonTab;
                    if (t == null || string.IsNullOrEmpty(t.Id)) continue;
                    string t2 = t.Id.Contains("#")
                        ? t.Id.Substring(t.Id.IndexOf('#') + 1) : t.Id;
                    if (t2 == bez) return t;
                }
            }
            catch { }
            return null;
        }

        // ---------------------------------------------------------------- zapis-przed

        /// <summary>Karty juz schowane we wstazce dopisuje do listy.</summary>
        internal static void ZapamietajZWstazki(dynamic rc)
        {
            // Adds raw tab ids, without a group prefix, for every invisible tab except our own.
            // Duplicates of profile keys can arise when the profile stored "G#T" and the ribbon
            // reports "T".
            try
            {
                int dodano = 0;
                foreach (var item in rc.Tabs)
                {
                    RibbonTab t = item as RibbonTab;
                    if (t == null || string.IsNullOrEmpty(t.Id)) continue;
                    if (t.IsVisible) continue;
                    if (NaszaKarta(t.Id)) continue;
                    // Add returns false for ids already present, so dodano counts only new ones.
                    if (_ukryte.Add(t.Id)) dodano++;
                }
                Log.Wf("straznik-kart: przed CUIUNLOAD ukryte=[" +
                       string.Join(",", _ukryte) + "] (+" + dodano + " z wstazki)");
            }
            catch (Exception ex)
            {
                Log.Wf("straznik-kart: odczyt wstazki: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- harmonogram

        internal static void Zaplanuj(string powod, params int[] ms)
        {
            try
            {
                if (_ukryte.Count == 0) return;   // nie ma czego pilnowac
                _powod = powod;
                DateTime teraz = DateTime.Now;
                // Offsets are milliseconds from now and join any times still pending from earlier
                // calls. The sort restores earliest-first order.
                foreach (int i in ms) _termin.Add(teraz.AddMilliseconds(i));
                _termin.Sort();

                // One timer is created lazily and reused, and its handler is attached once, so
                // repeated calls don't stack handlers.
                if (_t == null)
                {
                    // A WinForms timer ticks through the message loop of the thread that created
                    // it, so Przywroc runs on that thread.
                    _t = new System.Windows.Forms.Timer();
                    // Because of the 500 ms poll, a check may run up to about half a second after
                    // its due time.
                    _t.Interval = 500;
                    _t.Tick += delegate
                    {
                        if (_termin.Count == 0) { _t.Stop(); return; }
                        if (DateTime.Now < _termin[0]) return;
                        // zeby kilka zaleglych terminow nie robilo kilku sprawdzen pod rzad
                        while (_termin.Count > 0 && DateTime.Now >= _termin[0])
                            _termin.RemoveAt(0);
                        Przywroc(_powod);
                        // The timer stops once no times remain, and a later Zaplanuj starts it
                        // again.
                        if (_termin.Count == 0) _t.Stop();
                    };
                }
                _t.Start();
            }
            catch (Exception ex)
            {
                Log.Wf("straznik-kart: zaplanuj: " + ex.Message);
            }
        }

        internal static void Przywroc(string powod)
        {
            try
            {
                // With an empty set, or with no palette set or ribbon control, this returns
                // silently.
                if (_ukryte.Count == 0) return;
                RibbonPaletteSet ps = RibbonServices.RibbonPaletteSet;
                if (ps == null) return;           // wstazki nie ma
                RibbonControl rc = ps.RibbonControl;
                if (rc == null) return;

                // Collects the space-separated ids hidden in this pass. It stays empty when every
                // listed tab was missing or already invisible.
                string przywrocone = "";
                foreach (string id in _ukryte)
                {
                    RibbonTab tab = ZnajdzKarte(rc, id);
                    // karta juz schowana — nie ruszamy
                    if (tab == null || !tab.IsVisible) continue;
                    try
                    {
                        // A failure on one tab is reported, and the loop carries on with the rest.
                        tab.IsVisible = false;
                        przywrocone += " " + id;
                    }
                    catch (Exception ex) { Log.Wf("straznik-kart: " + id + ": " + ex.Message); }
                }

                if (przywrocone.Length > 0)
                {
                    Log.Wf("straznik-kart (" + powod + "): schowano z powrotem" + przywrocone);
                    // Re-layout only runs when at least one tab changed, so idle checks leave the
                    // bar alone.
                    PrzeliczPasek(rc, powod);
                }
            }
            catch (Exception ex)
            {
                Log.Wf("straznik-kart: przywroc: " + ex.Message);
            }
        }

        /// <summary>
        /// Zmusza wstazke do przeliczenia paska kart:
        ///  1. odswieza widok niepublicznego MainTabs (CollectionViewSource),
        ///  2. a gdy sie nie da — wyjmuje nasza karte z Tabs, wstawia ja na to samo
        ///     miejsce i przywraca aktywna karte.
        /// </summary>
        private static void PrzeliczPasek(object rcObj, string powod)
        {
            // Records which approach worked. Left empty, it triggers the reinsert fallback.
            string opis = "";
            try
            {
                // 1. widok MainTabs
                PropertyInfo pi = rcObj.GetType().GetProperty("MainTabs",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // MainTabs is read by reflection, including non-public members. If it is absent or
                // not a CollectionViewSource, mt is null and the fallback runs.
                System.Windows.Data.CollectionViewSource mt = pi != null
                    ? pi.GetValue(rcObj) as System.Windows.Data.CollectionViewSource
                    : null;
                if (mt != null && mt.View != null)
                {
                    mt.View.Refresh();
                    opis = "MainTabs.View.Refresh";
                }
            }
            catch (Exception ex) { Log.Wf("straznik-kart: przelicz MainTabs: " + ex.Message); }

            if (opis.Length == 0)
            {
                // 2. ponowne wstawienie naszej karty na jej miejsce
                try
                {
                    dynamic rc = rcObj;
                    // The active tab is captured before Remove so it can be set back afterwards.
                    RibbonTab aktywna = rc.ActiveTab as RibbonTab;
                    dynamic kolekcjaRc = rc.Tabs;
                    RibbonTab nasza = null;
                    // przed ends as our tab's index in rc.Tabs, counting every item including
                    // non-tabs, which matches the index Insert expects. It stays -1 if our tab is
                    // absent.
                    int przed = -1, idx = 0;
                    foreach (var cb in kolekcjaRc)
                    {
                        RibbonTab t = cb as RibbonTab;
                        if (t != null && NaszaKarta(t.Id)) { nasza = t; przed = idx; break; }
                        idx++;
                    }
                    if (nasza != null)
                    {
                        kolekcjaRc.Remove(nasza);
                        // Reinserting at the same index keeps the tab order unchanged.
                        kolekcjaRc.Insert(przed, nasza);
                        // Only a tab that is still visible is reselected, so a tab hidden in this
                        // pass is not made active again.
                        if (aktywna != null && aktywna.IsVisible) rc.ActiveTab = aktywna;
                        opis = "karta Ai Powertools wstawiona ponownie (" + przed + ")";
                    }
                }
                catch (Exception ex) { Log.Wf("straznik-kart: przelicz karta: " + ex.Message); }
            }

            // Written even when neither approach worked, and the message then marks that case.
            Log.Wf("straznik-kart (" + powod + "): pasek kart przeliczony" +
                   (opis.Length > 0 ? ": " + opis : ": BRAK sposobu — luka moze zostac"));
        }
    }
}
