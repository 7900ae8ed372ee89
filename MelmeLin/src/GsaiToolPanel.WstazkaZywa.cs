/*
 * Inspects the live ribbon for the Powertools GSAI tab and panel and writes their item structure
 * to the log, and every path returns false, so callers always take their fallback. The lookup
 * narrows in stages: palette set and ribbon control, then the tab by ID or title, then the panel
 * by SourceId through reflection, then the panel source's items. Each stage that finds nothing
 * logs a reason or simply returns, and the diagnostic dump runs only when all stages succeed.
 * Exceptions are caught locally or by the outer handler, so none reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Ribbon;
using Gssoft.Windows;

namespace MelmeLin
{
    public partial class GsaiToolPanel : UserControl
    {
        // ===================== helpery =============

        /// <summary>
        /// Zywy zapis wstazki Powertools GSAI (fallback).
        /// Szuka zakladki i panelu GSAI i loguje diagnostyke ich struktury.
        /// Zawsze zwraca false (uzyj fallbacku).
        /// </summary>
        private bool WstazkaZywa(string cmd, string nazwa, bool add)
        {
            // The outer handler catches whatever the inner steps let through, such as a failing
            // dynamic member access on the panel source, logs it together with cmd and returns
            // false.
            try
            {
                // Without a palette set or a ribbon control there is no ribbon to inspect.
                var pallet = RibbonServices.RibbonPaletteSet;
                if (pallet == null) return false;
                var rc = pallet.RibbonControl;
                if (rc == null) return false;

                RibbonTab tab = null;
                // A FindTab failure is swallowed so that the manual scan below still runs.
                try { tab = rc.FindTab(GSAI_TAB_ID); } catch { }
                if (tab == null)
                {
                    try
                    {
                        foreach (var t in rc.Tabs)
                        {
                            if (t is RibbonTab rt)
                            {
                                // A tab matches on the exact ID or on a title containing
                                // "Powertools" in any letter case, and the first match in Tabs
                                // order wins.
                                if (GSAI_TAB_ID.Equals(rt.Id) ||
                                    (rt.Title != null && rt.Title.IndexOf("Powertools",
                                        StringComparison.OrdinalIgnoreCase) >= 0))
                                {
                                    tab = rt;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }
                if (tab == null)
                {
                    Log.Wf("wstazka-zywa: brak zakladki ID_GSAITAB (fallback)");
                    return false;
                }

                // Panels przez refleksje; matchuj panel po SourceId == GSAI_PANEL_ID,
                // w razie braku bierz pierwszy panel.
                RibbonPanel pnl = null;
                try
                {
                    // Panels is read through reflection and treated as a plain IEnumerable, so
                    // nothing here depends on its static collection type.
                    var panelsProp = tab.GetType().GetProperty("Panels");
                    if (panelsProp != null)
                    {
                        var panels = panelsProp.GetValue(tab) as System.Collections.IEnumerable;
                        if (panels != null)
                        {
                            foreach (var pv in panels)
                            {
                                if (pv is RibbonPanel p)
                                {
                                    string uid = null;
                                    try { uid = p.SourceId; } catch { }
                                    Log.Wf("wstazka-zywa: panel SourceId=" + uid);
                                    // Example: for panels with SourceIds A, GSAI_PANEL_ID and B, A
                                    // is kept as the fallback first, then replaced by the exact
                                    // match, and the loop stops. If nothing matches, A stays.
                                    if (GSAI_PANEL_ID.Equals(uid))
                                    {
                                        pnl = p;
                                        break;
                                    }
                                    if (pnl == null) pnl = p; // fallback pierwszy
                                }
                            }
                        }
                    }
                }
                catch (Exception eP)
                {
                    // A failure during enumeration leaves pnl as whatever was found before the
                    // failure.
                    Log.W("[wstazka-zywa] enum paneli: " + eP.Message);
                }
                if (pnl == null)
                {
                    // FindPanel is tried only when the scan of the tab produced no panel at all.
                    try { pnl = rc.FindPanel(GSAI_PANEL_ID, false); } catch { }
                }
                // A Source is required because both the item lookup and the dump read from it.
                if (pnl == null || pnl.Source == null)
                {
                    Log.Wf("wstazka-zywa: znaleziono zakladke ale brak panelu (fallback)");
                    return false;
                }
                // dynamic defers member binding to runtime, so a source without Items throws into
                // the outer catch.
                dynamic src = pnl.Source;
                dynamic items = src.Items;

                // Items pierwszego RibbonRowPanel, w razie braku Source.Items.
                dynamic its = null;
                // Takes the items of the first RibbonRowPanel among the source items; if there is
                // none, or enumeration throws, Source.Items is used instead.
                try
                {
                    foreach (var rp in (System.Collections.IEnumerable)items)
                    {
                        if (rp is RibbonRowPanel rrp)
                        {
                            its = rrp.Items;
                            break;
                        }
                    }
                }
                catch { }
                if (its == null) its = items;
                // Ends here when the source has no items.
                if (its == null) return false;

                // Diagnostyka struktury Source.
                // Dump ogranicza sie do kluczowych atrybutow + type.
                try
                {
                    // The dump is wrapped on its own so that a diagnostic failure is logged
                    // without reaching the outer handler.
                    Log.Wf("DIAG add=" + add + " cmd=" + cmd);
                    Log.Wf("DIAG panel: type=" + pnl.GetType().FullName
                        + " UID=" + Ref(pnl, "UID")
                        + " Id=" + Ref(pnl, "Id")
                        + " SourceId=" + Ref(pnl, "SourceId"));
                    var srcRef = pnl.Source;
                    Log.Wf("DIAG source: type=" + srcRef.GetType().FullName
                        + " Id=" + Ref(srcRef, "Id")
                        + " UID=" + Ref(srcRef, "UID"));
                    dynamic srcItems = srcRef.Items;
                    // -1 marks a count that could not be read, as distinct from an empty
                    // collection.
                    int siCount = -1;
                    try { siCount = (int)srcItems.Count; } catch { }
                    Log.Wf("DIAG Source.Items count=" + siCount);
                    // iteruj top-level items (moga byc single buttons lub RowPanele)
                    int siN = 0;
                    try
                    {
                        foreach (var it0 in srcItems)
                        {
                            Log.Wf("  it[" + siN + "] type=" + it0.GetType().Name
                                + " UID=" + Ref(it0, "UID")
                                + " Id=" + Ref(it0, "Id"));
                            // jesli to RibbonRowPanel: iteruj subitems
                            if (it0 is RibbonRowPanel rp)
                            {
                                dynamic rowItems = rp.Items;
                                int rowCount = -1;
                                try { rowCount = (int)rowItems.Count; } catch { }
                                Log.Wf("     ROW.Items count=" + rowCount);
                                int rn = 0;
                                foreach (var rit in rowItems)
                                {
                                    Log.Wf("       row[" + rn + "] type=" + rit.GetType().Name
                                        + " Id=" + Ref(rit, "Id")
                                        + " Text=" + Ref(rit, "Text"));
                                    // At most four items are logged per row: a row with six items
                                    // logs row[0] to row[3] and then "...".
                                    if (++rn >= 4) { Log.Wf("       ..."); break; }
                                }
                            }
                            // At most eight top-level items are logged, including their row
                            // contents, before "... (wiecej)" ends the loop.
                            if (++siN >= 8) { Log.Wf("  ... (wiecej)"); break; }
                        }
                    }
                    catch (Exception eI)
                    {
                        Log.W("dok items iter: " + eI.Message);
                    }
                    // Sprawdz widoki ItemsView przez refleksje.
                    foreach (var viewName in new[] { "ItemsView", "MainPanelItemsView", "SlideOutPanelItemsView" })
                    {
                        try
                        {
                            var pInfo = srcRef.GetType().GetProperty(viewName);
                            if (pInfo != null)
                            {
                                object viewV = pInfo.GetValue(srcRef);
                                string viewTy = viewV == null ? "null" : viewV.GetType().Name;
                                int viewCnt = -1;
                                try
                                {
                                    var cPi = viewV.GetType().GetProperty("Count");
                                    if (cPi != null) viewCnt = (int)cPi.GetValue(viewV);
                                }
                                catch { }
                                Log.Wf("DIAG " + viewName + " type=" + viewTy + " count=" + viewCnt);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception eD)
                {
                    Log.W("dok dump: " + eD.Message);
                }

                // Even after a complete dump the result stays false.
                return false;
            }
            catch (Exception ex)
            {
                Log.W("[wstazka-zywa] " + cmd + ": " + ex.Message);
                return false;
            }
        }
    }
}
