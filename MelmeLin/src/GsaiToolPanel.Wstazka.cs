/*
 * Rebuilds a custom ribbon tab in code. It finds the ribbon control, removes earlier copies of the
 * tab by Id, fills one panel with a start button, a refresh button and one button per registered
 * favourite command, and inserts the tab after the last visible tab. The first call in a session
 * also queues a LISP unload of the welsato_ai menu group and arms a timer that calls this method
 * again 1.5 seconds later. The shared fields _cuixOdpiety, _wrocNaNasza and _runtimeOK carry state
 * between calls.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Ribbon;
using Gssoft.Gscad.Runtime;
using Gssoft.Windows;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Security.Principal;
using System.Text.Json;
using App = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace MelmeLin
{
    public partial class GsaiToolPanel : System.Windows.Forms.UserControl
    {
        // ===================== WSTAZKA =====================
        // Karta NASZA (Id ID_GSAITAB) budowana w kodzie i wstawiana za ostatnia widoczna karta.
        internal bool BudujWstazkeGSAI()
        {
            // Set when the active tab is ours, by Id or by a title containing "Powertools", so the
            // rebuilt tab can be made active again.
            bool naszaAktywna = false;   // czy aktywna karta to NASZA
            try
            {
                RibbonPaletteSet ps = RibbonServices.RibbonPaletteSet;
                if (ps == null) return false;
                RibbonControl ctrl = ps.RibbonControl;
                if (ctrl == null) return false;
                RibbonTab aktywnaPrzed = ctrl.ActiveTab;
                if (aktywnaPrzed != null && (GSAI_TAB_ID.Equals(aktywnaPrzed.Id) || Zawiera(aktywnaPrzed.Title, "Powertools"))) naszaAktywna = true;
                // The flag is set before anything else, so the timer's own call to this method
                // skips this block and does not rearm the timer.
                if (!_cuixOdpiety)
                {
                    // pierwsze wywolanie w sesji: CUIUNLOAD starej grupy menu + opozniona przebudowa
                    _cuixOdpiety = true;
                    // Kept in a field so the delayed rebuild still reactivates our tab after the
                    // unload changes the active tab; the Tick handler clears it afterwards.
                    _wrocNaNasza = naszaAktywna;
                    StraznikKart.ZapamietajZWstazki(ctrl);
                    try
                    {
                        Document doc = App.DocumentManager.MdiActiveDocument;
                        // CMDECHO is off during the unload, and vl-catch-all-apply stops an unload
                        // error from aborting the rest of the string.
                        if (doc != null)
                            doc.SendStringToExecute("(vl-load-com)(setvar \"CMDECHO\" 0)(vl-catch-all-apply (function (lambda () (command \"_.CUIUNLOAD\" \"welsato_ai\"))))(setvar \"CMDECHO\" 1)(princ) ", true, false, false);
                    }
                    catch { }
                    try
                    {
                        // The handler is attached only when the timer is created, so repeated
                        // calls cannot stack handlers; Stop then Start restarts the 1500 ms
                        // countdown.
                        if (_ribTimer == null)
                        {
                            _ribTimer = new System.Windows.Forms.Timer { Interval = 1500 };
                            _ribTimer.Tick += (s, e) =>
                            {
                                // Stopped first so each Start triggers exactly one rebuild instead
                                // of one every 1.5 seconds.
                                _ribTimer.Stop();
                                try { BudujWstazkeGSAI(); } catch { }
                                _wrocNaNasza = false;
                                StraznikKart.Przywroc("gwiazdka");
                                StraznikKart.Zaplanuj("gwiazdka", 1500, 4000, 8000);
                            };
                        }
                        _ribTimer.Stop();
                        _ribTimer.Start();
                    }
                    catch { }
                }
                if (_wrocNaNasza) { naszaAktywna = true; }
                // usun wczesniejsze egzemplarze naszej karty
                try
                {
                    // Loops because FindTab returns one match at a time; the proby counter caps
                    // the loop at 30 removals in case Remove leaves the tab in place.
                    RibbonTab old; int proby = 0;
                    while ((old = ctrl.FindTab(GSAI_TAB_ID)) != null && proby++ < 30) ctrl.Tabs.Remove(old);
                }
                catch { }
                RibbonTab gTab = new RibbonTab
                {
                    Id = GSAI_TAB_ID,            // stabilny ID: FindTab po Id
                    Title = "Ai Powertools",     // tytul karty
                    Name = "Ai Powertools",
                };
                RibbonPanelSource gSrc = new RibbonPanelSource();
                RibbonPanel gPanel = new RibbonPanel { Source = gSrc };
                gTab.Panels.Add(gPanel);
                dynamic items = gSrc.Items;
                // The LISP tries _MELMELIN and falls back to _GSAI_START if that command errors.
                DodajPrzyciskWstazki(items, "GSAI_START", "Okno Ai Powertools", "(if (vl-catch-all-error-p (vl-catch-all-apply (function (lambda () (command \"_MELMELIN\"))))) (command \"_GSAI_START\"))(princ) ");
                DodajPrzyciskWstazki(items, "GSAI_ODSWIEZ", NazwaNarz("GSAI_ODSWIEZ", "Odśwież"));
                // narzedzia z ulubionych; GSAI_START/GSAI_ODSWIEZ juz sa na pasku
                foreach (string cmd in Reg.Favorites())
                {
                    // Skips empty entries and the two fixed commands so that no button appears
                    // twice.
                    if (string.IsNullOrEmpty(cmd) || cmd == "GSAI_ODSWIEZ" || cmd == "GSAI_START") continue;
                    string nazwa = NazwaNarz(cmd, null);
                    if (nazwa == null) continue;   // nie ma w rejestrze - pomin
                    DodajPrzyciskWstazki(items, cmd, nazwa);
                }
                // nasza karta wchodzi za ostatnia widoczna karta (poza nasza i schowanymi przez strażnika)
                dynamic tabs = ctrl.Tabs;
                int posNasza = -1, liczbaKart = 0; string jakOparta = "";
                try
                {
                    // posNasza ends one past the index of the last qualifying tab. For example,
                    // tabs A (visible), B (visible) and C (hidden) give posNasza 2 and liczbaKart
                    // 3, so the new tab goes between B and C.
                    foreach (object o in ctrl.Tabs)
                    {
                        RibbonTab t = o as RibbonTab;
                        if (t != null && t.IsVisible && !Zawiera(t.Title, "Powertools") && !StraznikKart.Ukryta(t.Id))
                        {
                            posNasza = liczbaKart + 1;   // za tym tabem (jego pozycja = liczbaKart)
                            jakOparta = t.Title;
                        }
                        liczbaKart++;
                    }
                }
                catch { posNasza = -1; }
                bool wstawiona = false;
                // If the last qualifying tab is also the last tab overall, posNasza equals
                // liczbaKart and Add places the tab at that same end position. A value of -1,
                // meaning no tab qualified or enumeration failed, also falls through to Add.
                if (posNasza >= 0 && posNasza < liczbaKart)
                {
                    try { tabs.Insert(posNasza, gTab); wstawiona = true; } catch (Exception ei) { Log.Wf("wstazka-runtime: Insert: " + ei.Message); }
                }
                if (!wstawiona) tabs.Add(gTab);
                Log.Wf("wstazka-runtime: karta " + (wstawiona ? "wstawiona na pozycji " + posNasza + "/" + liczbaKart + " za [" + jakOparta + "]" : "na koncu (" + liczbaKart + " kart)"));
                try
                {
                    // inne karty "Powertools" (zalegle kopie) zdejmujemy
                    List<RibbonTab> relikty = new List<RibbonTab>();
                    string widoczne = "";   // pełna lista kart: [Id|Title|v|h]
                    foreach (object o2 in ctrl.Tabs)
                    {
                        RibbonTab t = o2 as RibbonTab;
                        if (t == null) continue;
                        widoczne += " [" + t.Id + "|" + t.Title + "|" + (t.IsVisible ? "v" : "h") + "]";
                        // A reference test is needed because the new tab also passes the title
                        // test.
                        if (!object.ReferenceEquals(t, gTab) && Zawiera(t.Title, "Powertools"))
                            relikty.Add(t);
                    }
                    Log.Wf("wstazka-runtime: karty" + widoczne);
                    foreach (RibbonTab rel in relikty)
                    {
                        string relId = rel.Id;
                        // gdy Remove nie zdejmie karty - schowaj ja
                        try { tabs.Remove(rel); } catch (Exception erem) { Log.Wf("wstazka-runtime: Remove " + relId + ": " + erem.Message); }
                        // The collection is scanned again so that a copy left in place by a failed
                        // Remove is hidden instead.
                        bool stillThere = false;
                        foreach (object oRel in ctrl.Tabs) { if (object.ReferenceEquals(oRel, rel)) { stillThere = true; break; } }
                        if (stillThere) { try { rel.IsVisible = false; } catch { } }
                        Log.Wf("wstazka-runtime: zdjeta druga karta Id=" + relId + (stillThere ? " (schowana)" : " (usunieta)"));
                    }
                }
                catch (Exception rel) { Log.Wf("wstazka-runtime: sprzatanie kart: " + rel.Message); }
                // aktywna karta: nasza, jesli byla aktywna; inaczej poprzednia albo pierwsza widoczna
                try
                {
                    // Our tab becomes active if it was active before or _wrocNaNasza asks for it.
                    // Otherwise the previously active tab is restored, or else the first visible
                    // tab that is not ours.
                    if (naszaAktywna) { ctrl.ActiveTab = gTab; }
                    else if (aktywnaPrzed != null) { ctrl.ActiveTab = aktywnaPrzed; }
                    else { foreach (object o in ctrl.Tabs) { RibbonTab t = o as RibbonTab; if (t != null && t.IsVisible && !GSAI_TAB_ID.Equals(t.Id)) { ctrl.ActiveTab = t; break; } } }
                }
                catch { }
                // Reached only after a complete build; an exception before this point returns
                // false and leaves the flag unchanged.
                _runtimeOK = true;
                Log.Wf("wstazka-runtime: przebudowano (" + items.Count + " przyciskow)");
                return true;
            }
            catch (Exception ex) { Log.W("[wstazka-runtime] " + ex.Message); return false; }
        }
    }
}
