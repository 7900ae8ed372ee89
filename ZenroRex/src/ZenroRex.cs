/*
 * Hooks into a CAD host so that entities flagged with ZENROREX extended data, directly or through
 * their layer or an enclosing block reference, can be treated as switched off. Silnik registers
 * one entity overrule for the whole session and a second one only while EXTEND or TRIM runs,
 * opening and closing that window from each document's command events. During that window the
 * selection handler removes flagged block references from what the user picks. Znacznik reads the
 * flags, and Wstawki works out whether a nested entity's block instance is flagged by matching its
 * transform against every placement of its block, caching the expensive lookups for short periods.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System.Collections.Generic;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

[assembly: ExtensionApplication(typeof(ZenroRex.App))]

namespace ZenroRex
{
    /// <summary>
    /// Host entry point: loading the assembly starts the engine and unloading stops it.
    /// </summary>
    public class App : IExtensionApplication
    {
        public void Initialize() { Silnik.Wlacz(); }
        public void Terminate() { Silnik.Wylacz(); }
    }

    /// <summary>
    /// Shared state for both overrules; all of it is static, so every open document uses the same
    /// scope and counters.
    /// </summary>
    internal static class Silnik
    {
        public const string APP = "ZENROREX";
        private const string LOG = @"C:\Users\Public\gs-ai\gsai-bd.txt";
        /// <summary>
        /// Session-long overrule; non-null means the engine is on.
        /// </summary>
        private static BezDociagania _ov;
        /// <summary>
        /// Overrule that exists only between the start and end of an EXTEND or TRIM command; null
        /// outside that window.
        /// </summary>
        private static BezPrzeciec _prz;
        /// <summary>
        /// Documents whose events are already hooked, so a document seen again is never hooked
        /// twice.
        /// </summary>
        private static readonly HashSet<Document> _podpiete = new HashSet<Document>();
        private static bool _hookiDokumentow;
        /// <summary>
        /// Caps command logging at the first 12 commands of the session.
        /// </summary>
        private static int _wpisow;
        // --- czy BezPrzeciec rzeczywiscie trafia na sciezke przeciecia ---
        public static int PrzeciecWywolan;
        public static int PrzeciecPominieto;
        // --- EXTEND/TRIM — rozstrzygniecie na wyborze ---
        public static bool Extend;
        public static int ZdarzenWyboru;
        public static int Podstawien;
        /// <summary>
        /// Ids the user picked during the current EXTEND; cleared on entering and leaving the
        /// scope.
        /// </summary>
        public static readonly HashSet<ObjectId> Wskazane = new HashSet<ObjectId>();

        /// <summary>
        /// Any I/O failure is swallowed, so logging can never throw into host callbacks; once the
        /// file passes 128 KiB it is deleted whole and started again.
        /// </summary>
        public static void Log(string s)
        {
            // prosta rotacja: plik wiekszy niz 128 kB jest usuwany
            try { if (System.IO.File.Exists(LOG) && new System.IO.FileInfo(LOG).Length > 128 * 1024) System.IO.File.Delete(LOG);
                System.IO.File.AppendAllText(LOG, System.DateTime.Now.ToString("HH:mm:ss.fff ") + s + System.Environment.NewLine); } catch { }
        }

        public static void Wlacz()
        {
            try
            {
                // Repeated initialisation returns here, so the overrule is never registered twice.
                if (_ov != null) return;
                _ov = new BezDociagania();
                Overrule.AddOverrule(RXObject.GetClass(typeof(Entity)), _ov, false);
                // Registered overrules are only called while this global switch is on.
                Overrule.Overruling = true;
                PodepnijZakres();
                // Sets a process-level variable that other code in the same process can read to
                // detect the engine.
                System.Environment.SetEnvironmentVariable("GSAI_BD_AKTYWNY", "1");
                Log("silnik wlaczony (Overruling=" + Overrule.Overruling + ", dll=" + typeof(Silnik).Assembly.Location + ", zakres EXTEND/TRIM: tak)");
            }
            catch (System.Exception e) { Log("BLAD wlaczania: " + e); }
        }

        /// <summary>
        /// Matches only EXTEND and TRIM, ignoring case and leading prefix characters; null never
        /// matches.
        /// </summary>
        private static bool Nasze(string polecenie)
        {
            if (polecenie == null) return false;
            // For example "_.trim" loses "_" and "." and becomes "TRIM".
            string n = polecenie.TrimStart('_', '.', '-').ToUpperInvariant();
            return n == "EXTEND" || n == "TRIM";
        }

        private static void WejdzWZakres(string polecenie)
        {
            try
            {
                // A second start while the scope is open is ignored, so only one temporary
                // overrule exists at a time.
                if (!Nasze(polecenie) || _prz != null) return;
                Extend = polecenie.TrimStart('_', '.', '-').ToUpperInvariant() == "EXTEND";
                // Per-command counters start from zero so the exit log describes only this
                // command.
                ZdarzenWyboru = 0; Podstawien = 0; _wpisowWybor = 0;
                Wskazane.Clear();
                BezPrzeciec.NowePolecenie();
                _prz = new BezPrzeciec();
                Overrule.AddOverrule(RXObject.GetClass(typeof(Entity)), _prz, false);
            }
            catch (System.Exception e) { _prz = null; Log("BLAD wejscia w zakres " + polecenie + ": " + e.Message); }
        }

        /// <summary>
        /// Runs on end, cancel or failure of EXTEND/TRIM and when a document is about to close; a
        /// no-op when no scope is open.
        /// </summary>
        private static void WyjdzZZakresu()
        {
            try
            {
                if (_prz == null) return;
                // The field is cleared before removal so the selection handler stops acting even
                // if removal throws.
                BezPrzeciec p = _prz; _prz = null;
                if (Extend && Podstawien > 0) Log("EXTEND: podstawien=" + Podstawien + ", zdarzen wyboru=" + ZdarzenWyboru + ", wskazanych=" + Wskazane.Count);
                Extend = false; Wskazane.Clear(); BezPrzeciec.NowePolecenie();
                Overrule.RemoveOverrule(RXObject.GetClass(typeof(Entity)), p);
            }
            catch (System.Exception e) { _prz = null; Log("BLAD wyjscia z zakresu: " + e.Message); }
        }

        private static void Podepnij(Document d)
        {
            // HashSet.Add returns false for a document already hooked, which stops duplicate
            // handlers when the same document is reported by enumeration, creation and activation.
            if (d == null || !_podpiete.Add(d)) return;
            Log("zakres EXTEND/TRIM: podpieto dokument " + d.Name);
            // The block-instance cache is dropped after every command, whatever its name, so the
            // next command recomputes placements.
            d.CommandEnded += (object s, CommandEventArgs e) => { Wstawki.Wyczysc(); };
            d.CommandCancelled += (object s, CommandEventArgs e) => { Wstawki.Wyczysc(); };
            d.CommandFailed += (object s, CommandEventArgs e) => Wstawki.Wyczysc();
            // Logging is capped, but the scope check runs for every command; WejdzWZakres itself
            // filters to EXTEND and TRIM.
            d.CommandWillStart += (object s, CommandEventArgs e) =>
            { if (_wpisow++ < 12) Log("polecenie: " + e.GlobalCommandName + " w " + d.Name); WejdzWZakres(e.GlobalCommandName); };
            // These handlers run after the cache-clearing ones registered above on the same
            // events.
            d.CommandEnded += (object s, CommandEventArgs e) => { if (Nasze(e.GlobalCommandName)) WyjdzZZakresu(); };
            d.CommandCancelled += (object s, CommandEventArgs e) => { if (Nasze(e.GlobalCommandName)) WyjdzZZakresu(); };
            d.CommandFailed += (object s, CommandEventArgs e) => { if (Nasze(e.GlobalCommandName)) WyjdzZZakresu(); };
            PodepnijWybor(d);
        }

        /// <summary>
        /// Caps selection logging at 16 entries per command; reset in WejdzWZakres.
        /// </summary>
        private static int _wpisowWybor;

        private static void PodepnijWybor(Document d)
        {
            try
            {
                Editor e = d.Editor;
                if (e == null) return;
                e.SelectionAdded += (object s, SelectionAddedEventArgs a) =>
                {
                    // Outside an EXTEND/TRIM scope selections are left untouched.
                    if (_prz == null) return;
                    // Flagged block references are removed for both EXTEND and TRIM; only the
                    // recording below is EXTEND-only.
                    Wstawki.UsunWylaczoneZWyboru(a);
                    if (!Extend) return;
                    ZdarzenWyboru++;
                    int n = 0; string ids = "";
                    try
                    {
                        foreach (ObjectId id in a.AddedObjects.GetObjectIds())
                        {
                            Wskazane.Add(id);
                            // Every id is counted and stored, but only the first six handles go
                            // into the log text; with 8 ids n ends at 8 and the text ends with
                            // ",...".
                            if (n++ < 6) ids += (n > 1 ? "," : "") + id.Handle.ToString();
                        }
                    }
                    catch (System.Exception ex) { Log("BLAD odczytu wyboru: " + ex.Message); }
                    // n stays below the real count if reading the ids failed partway.
                    LogWybor("wybor n=" + n + " [" + ids + (n > 6 ? ",..." : "") + "]");
                };
            }
            catch (System.Exception e) { Log("BLAD podpinania zdarzen wyboru: " + e.Message); }
        }

        private static void LogWybor(string co)
        { if (_wpisowWybor++ < 16) Log("EXTEND wybor: " + co + " (razem " + ZdarzenWyboru + ", wskazanych " + Wskazane.Count + ")"); }

        /// <summary>
        /// The flag makes this run once per session even if Wlacz is reached again.
        /// </summary>
        private static void PodepnijZakres()
        {
            try
            {
                if (_hookiDokumentow) return;
                _hookiDokumentow = true;
                int n = 0;
                foreach (object o in Application.DocumentManager) { Podepnij((Document)o); n++; }
                // The active document may already be in the enumeration; Podepnij ignores it then.
                Podepnij(Application.DocumentManager.MdiActiveDocument);
                Application.DocumentManager.DocumentCreated += (object s, DocumentCollectionEventArgs e) => Podepnij(e.Document);
                Application.DocumentManager.DocumentActivated += (object s, DocumentCollectionEventArgs e) => Podepnij(e.Document);
                Log("zakres EXTEND/TRIM: dokumentow w wyliczeniu=" + n + ", aktywny=" + (Application.DocumentManager.MdiActiveDocument == null ? "brak" : Application.DocumentManager.MdiActiveDocument.Name));
                // Closing any document ends the shared scope, since scope state is not kept per
                // document.
                Application.DocumentManager.DocumentToBeDestroyed += (object s, DocumentCollectionEventArgs e) => WyjdzZZakresu();
            }
            catch (System.Exception e) { Log("BLAD podpinania zakresu EXTEND/TRIM: " + e.Message); }
        }

        public static void Wylacz()
        {
            try
            {
                // Closing the temporary scope first leaves no overrule registered once this
                // returns.
                WyjdzZZakresu();
                if (_ov != null) Overrule.RemoveOverrule(RXObject.GetClass(typeof(Entity)), _ov);
                Log("silnik wylaczony; przeciec wywolan=" + PrzeciecWywolan + " pominieto=" + PrzeciecPominieto
                    + "; wywolan=" + (_ov == null ? 0 : _ov.Wywolan) + " pominieto=" + (_ov == null ? 0 : _ov.Pominieto));
                // Clearing the field lets a later Wlacz register again.
                _ov = null;
                System.Environment.SetEnvironmentVariable("GSAI_BD_AKTYWNY", null);
            }
            catch (System.Exception e) { Log("BLAD wylaczania: " + e); }
        }
    }

    /// <summary>
    /// Answers whether an entity is flagged, from its own extended data or its layer's.
    /// </summary>
    internal static class Znacznik
    {
        /// <summary>
        /// Cached layer answer and the tick count it was read at.
        /// </summary>
        private struct Wpis { public bool Wylaczona; public long Tick; }
        private static readonly Dictionary<ObjectId, Wpis> _warstwy = new Dictionary<ObjectId, Wpis>();
        /// <summary>
        /// A layer answer is reused for 400 ms, so layer flag changes show up within that time.
        /// </summary>
        private const long TTL_MS = 400;

        /// <summary>
        /// Counts as flagged when the application's extended data holds any entry other than the
        /// 1001 application-name record; the buffer is disposed after reading.
        /// </summary>
        private static bool MaZnacznik(ResultBuffer rb)
        {
            if (rb == null) return false;
            using (rb)
            {
                ResultBufferEnumerator en = rb.GetEnumerator();
                while (en.MoveNext()) if (en.Current.TypeCode != 1001) return true;
            }
            return false;
        }

        private static bool WarstwaWylaczona(Entity e, Database zapas)
        {
            ObjectId id = e.LayerId;
            long now = System.Environment.TickCount64;
            Wpis w;
            // Cache hit only while fresh: read at tick 1000, reused until tick 1399.
            if (_warstwy.TryGetValue(id, out w) && now - w.Tick < TTL_MS) return w.Wylaczona;
            bool hit = false;
            // zapas is the fallback for an entity not yet in a database; with neither, the layer
            // counts as not flagged.
            Database db = e.Database ?? zapas;
            if (db != null)
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    LayerTableRecord lay = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    if (lay != null)
                        hit = MaZnacznik(lay.GetXDataForApplication(Silnik.APP));
                    tr.Commit();
                }
            // Crude bound: past 2000 layers the whole cache is dropped rather than evicting
            // entries.
            if (_warstwy.Count > 2000) _warstwy.Clear();
            _warstwy[id] = new Wpis { Wylaczona = hit, Tick = now };
            return hit;
        }

        public static bool Wylaczony(Entity e, Database zapas = null)
        {
            // The entity's own data is checked first; the layer lookup runs only when that finds
            // nothing.
            return MaZnacznik(e.GetXDataForApplication(Silnik.APP)) || WarstwaWylaczona(e, zapas);
        }
    }

    /// <summary>
    /// Decides whether an entity inside a block definition belongs to a flagged block instance, and
    /// removes flagged block references from selections.
    /// </summary>
    internal static class Wstawki
    {
        // Wyliczanie wszystkich wstawien (schodzenie przez zagniezdzone bloki)
        // kosztuje; rozstrzygniecie kazdego obiektu nie.
        private sealed class Wpis { public List<Wyst> L; public long Tick; public long Ttl; }
        /// <summary>
        /// One placement of a block in a layout: its full transform and whether it or any enclosing
        /// reference is flagged.
        /// </summary>
        private sealed class Wyst { public Matrix3d M; public bool Wyl; }
        /// <summary>
        /// Whether a block table record is a layout; never expires, cleared only past 5000 entries.
        /// </summary>
        private static readonly Dictionary<ObjectId, bool> _przestrzen = new Dictionary<ObjectId, bool>();
        private static readonly Dictionary<ObjectId, Wpis> _wyst = new Dictionary<ObjectId, Wpis>();
        /// <summary>
        /// Upper bound on placements gathered per block, limiting time for very heavily inserted
        /// blocks.
        /// </summary>
        private const int MAX_WYST = 20000;
        /// <summary>
        /// Nesting is followed only this far; deeper chains are left out of the result.
        /// </summary>
        private const int MAX_GLEBOKOSC = 4;
        private static int _skipLog; private static int _brakDopasowania;
        public static int Zdjeto;

        public static void Wyczysc() { _wyst.Clear(); }

        private static bool JestPrzestrzenia(Transaction tr, ObjectId btrId)
        {
            bool p;
            if (_przestrzen.TryGetValue(btrId, out p)) return p;
            BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
            p = btr != null && btr.IsLayout;
            if (_przestrzen.Count > 5000) _przestrzen.Clear();
            _przestrzen[btrId] = p;
            return p;
        }

        // Macierze tego bloku w ukladzie docelowym + czy wstawienie ma znacznik
        // wylaczenia. Egzemplarze zagniezdzone licza sie przez wszystkie
        // wstawki-rodzice (zlozenie macierzy).
        private static List<Wyst> Wystapienia(Transaction tr, ObjectId btrId, int glebokosc)
        {
            // Builds the placements of a block: references owned directly by a layout give their
            // own transform, while references inside another block are combined with every
            // placement of that parent.
            Wpis w;
            long now = System.Environment.TickCount64;
            // Each cached entry carries its own lifetime, set from how long it took to build.
            if (_wyst.TryGetValue(btrId, out w) && now - w.Tick < w.Ttl) return w.L;
            System.Diagnostics.Stopwatch stoper = System.Diagnostics.Stopwatch.StartNew();
            List<Wyst> lista = new List<Wyst>();
            BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
            if (btr != null)
                foreach (ObjectId id in btr.GetBlockReferenceIds(true, false))
                {
                    // The cap is checked again in the inner loop, so one parent with many
                    // placements cannot exceed it.
                    if (lista.Count >= MAX_WYST) break;
                    if (id.IsErased) continue;
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    bool wyl = Znacznik.Wylaczony(br);
                    Matrix3d m = br.BlockTransform;
                    ObjectId owner = br.OwnerId;
                    if (JestPrzestrzenia(tr, owner))
                        lista.Add(new Wyst { M = m, Wyl = wyl });
                    else if (glebokosc < MAX_GLEBOKOSC)
                        foreach (Wyst w2 in Wystapienia(tr, owner, glebokosc + 1))
                        {
                            if (lista.Count >= MAX_WYST) break;
                            // The parent placement's transform is applied after the reference's
                            // own one, and a flag on any level marks the combined placement.
                            lista.Add(new Wyst { M = w2.M * m, Wyl = w2.Wyl || wyl });
                        }
                }
            long czasMs = stoper.ElapsedMilliseconds;

            // czas waznosci pamieci: 40x czas wyliczania, od 0,4 s do 8 s
            long ttl = System.Math.Min(8000, System.Math.Max(400, czasMs * 40));
            // Past 500 blocks the cache is emptied wholesale before storing.
            if (_wyst.Count > 500) _wyst.Clear();
            _wyst[btrId] = new Wpis { L = lista, Tick = System.Environment.TickCount64, Ttl = ttl };
            return lista;
        }

        /// <summary>
        /// Element-wise comparison with a tolerance that grows with magnitude: 1000 and 1000.00005
        /// differ by 5e-5, under 1e-7 times 1001, so they count as equal.
        /// </summary>
        private static bool Rowne(Matrix3d a, Matrix3d b)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (System.Math.Abs(a.get_ElementAt(i, j) - b.get_ElementAt(i, j)) >
                        1e-7 * (1 + System.Math.Max(System.Math.Abs(a.get_ElementAt(i, j)), System.Math.Abs(b.get_ElementAt(i, j)))))
                        return false;
            return true;
        }

        public static void UsunWylaczoneZWyboru(SelectionAddedEventArgs e)
        {
            try
            {
                ObjectId[] ids = e.AddedObjects.GetObjectIds();
                if (ids.Length == 0) return;
                List<int> doUsuniecia = null;
                Database db = null;
                for (int i = 0; i < ids.Length; i++)
                {
                    // Only block references are examined; other picked objects stay in the
                    // selection.
                    if (ids[i].ObjectClass == null || ids[i].ObjectClass.DxfName != "INSERT") continue;
                    // The database is taken from the first block reference and reused for the
                    // rest.
                    if (db == null) db = ids[i].Database;
                    using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        BlockReference br = tr.GetObject(ids[i], OpenMode.ForRead) as BlockReference;
                        if (br != null && Znacznik.Wylaczony(br))
                            (doUsuniecia ?? (doUsuniecia = new List<int>())).Add(i);
                        tr.Commit();
                    }
                }
                if (doUsuniecia == null) return;
                // Removing from the highest index down keeps the lower indices still valid.
                for (int i = doUsuniecia.Count - 1; i >= 0; i--) e.Remove(doUsuniecia[i]);
                Zdjeto += doUsuniecia.Count;
                if (Zdjeto <= 12) Silnik.Log("EXTEND/TRIM: zdjeto z wyboru wylaczonych wstawek bloku: " + doUsuniecia.Count + " (z " + ids.Length + ")");
            }
            catch (System.Exception e2) { if (Zdjeto++ < 6) Silnik.Log("BLAD zdejmowania wstawek z wyboru: " + e2.Message); }
        }

        // mat = macierz "egzemplarz osnap -> uklad docelowy" (wartosc podana
        // przez drugi argument GetOsnapPointsEx).
        public static bool Wylaczona(Entity e, Matrix3d mat)
        {
            // Answers false whenever it cannot decide, so by default the entity behaves normally.
            try
            {
                Database db = e.Database;
                ObjectId owner = e.OwnerId;
                if (db == null || owner.IsNull) return false;
                bool ps;
                // A cached layout owner means the entity is not inside a block definition, so no
                // transaction is needed.
                if (_przestrzen.TryGetValue(owner, out ps) && ps) return false;
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    if (JestPrzestrzenia(tr, owner)) return false;
                    int pasuje = 0, wylaczone = 0;
                    // The block's cached placements are scanned for those whose transform matches
                    // the one supplied.
                    foreach (Wyst w in Wystapienia(tr, owner, 0))
                        if (Rowne(w.M, mat)) { pasuje++; if (w.Wyl) wylaczone++; }
                    tr.Commit();
                    // No match means the placement could not be identified, so the entity is not
                    // suppressed.
                    if (pasuje == 0)
                    {
                        if (_brakDopasowania++ < 6) Silnik.Log("OSNAP wnetrze bloku " + e.BlockName + ": nie znaleziono wstawienia o tej macierzy (dociaganie jak zwykle)");
                        return false;
                    }
                    // Suppresses only when every matching placement is flagged: with two identical
                    // placements and one flagged, the entity is kept.
                    bool zmuteuj = wylaczone == pasuje;
                    if (zmuteuj && _skipLog++ < 12) Silnik.Log("OSNAP pominieto obiekt " + e.Handle + " z bloku " + e.BlockName + " (wstawka wylaczona, wstawien o tej macierzy: " + pasuje + ")");
                    return zmuteuj;
                }
            }
            catch (System.Exception ex) { if (_brakDopasowania++ < 6) Silnik.Log("BLAD w Wstawki.Wylaczona: " + ex.Message); return false; }
        }
    }
}
