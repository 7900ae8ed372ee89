using System.Collections.Generic;
using System.Diagnostics;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace ZenroRex;

/// <summary>
/// Pomija oznaczone obiekty jako granice EXTEND i TRIM.
///
/// Przy EXTEND w miejsce pominietej granicy podstawiane jest najblizsze
/// przeciecie celu z realnymi, wskazanymi obiektami (takze wewnatrz blokow).
/// </summary>
public class BezPrzeciec : GeometryOverrule
{
    /// <summary>
    /// Ustawione na czas wlasnych wywolan IntersectWith z Podstaw, zeby nie
    /// wchodzic w nie ponownie.
    /// </summary>
    [System.ThreadStatic]
    private static bool _wew;

    // Lista kandydatow wazna w trakcie jednego polecenia.
    private static List<ObjectId>? _kandydaci;

    // Cache widocznosci warstw na czas polecenia.
    private static readonly Dictionary<ObjectId, bool> _warstwaWidoczna = new();

    /// <summary>Bez unieważnienia lista z poprzedniego polecenia zaslonilaby nowe obiekty.</summary>
    public static void NowePolecenie()
    {
        _kandydaci = null;
        _warstwaWidoczna.Clear();
    }

    private static bool Pominac(Entity entity, Entity other, Intersect typ, Plane? plaszczyzna, Point3dCollection wynik)
    {
        // Podstaw calls IntersectWith on the same entities, which passes through this overrule
        // again; while _wew is set those nested calls fall through to the base result.
        if (_wew) return false;

        try
        {
            Silnik.PrzeciecWywolan++;

            // Przy ExtendArgument granica jest entity, w pozostalych przypadkach other.
            Entity? granica = typ == Intersect.ExtendArgument ? entity : other;
            Entity? cel = typ == Intersect.ExtendArgument ? other : entity;
            // With ExtendArgument the roles are swapped, so granica always holds the object
            // checked for the mark and cel the other one.
            if (granica is null || cel is null) return false;

            // Trzeba porownac ObjectId, nie referencje.
            if (granica.ObjectId == cel.ObjectId) return false;

            // Only the mark on granica decides skipping; a marked cel is still intersected
            // normally.
            bool oznaczona = Znacznik.Wylaczony(granica, null);
            if (oznaczona) Silnik.PrzeciecPominieto++;

            // Logowane sa tylko pierwsze wywolania.
            if (Silnik.PrzeciecWywolan <= 30)
            {
                Silnik.Log(
                    $"EXTEND/TRIM: cel={cel.Handle} ({cel.GetType().Name}, {cel.Layer}) " +
                    $"granica={granica.Handle} ({granica.GetType().Name}, {granica.Layer}) " +
                    $"typ={typ}" + (oznaczona ? " -> granica pominieta" : " -> bez zmian"));
            }

            // Przy EXTEND w miejsce pominietej granicy podstawiamy przeciecia
            // z realnymi obiektami.
            if (oznaczona && Silnik.Extend && typ == Intersect.ExtendThis && ReferenceEquals(cel, entity))
            {
                Podstaw(cel, granica, typ, plaszczyzna, wynik);
            }
            // Returning true makes the caller skip the base call, so the marked object adds no
            // intersection points of its own.
            return oznaczona;
        }
        catch (System.Exception ex)
        {
            if (Silnik.PrzeciecWywolan < 20)
                Silnik.Log("BLAD w Pominac: " + ex.Message);
            // Any failure falls back to normal behaviour, so an error here never removes a real
            // boundary.
            return false;
        }
    }

    /// <summary>
    /// Dla kazdego konca celu, za ktorym lezy przeciecie z oznaczona granica,
    /// dodaje najblizsze przeciecie z realnymi kandydatami.
    /// </summary>
    private static void Podstaw(Entity cel, Entity granica, Intersect typ, Plane? plaszczyzna, Point3dCollection wynik)
    {
        var zegar = Stopwatch.StartNew();
        _wew = true;
        try
        {
            if (cel is not Curve krzywa)
            {
                Silnik.Log($"EXTEND podmiana: cel nie jest krzywa ({cel.GetType().Name})");
                return;
            }

            var konce = Koniec.Zbuduj(krzywa);
            // Zbuduj returns null entries for zero-length or unsupported polyline segments; one
            // null end is enough to abandon substitution.
            if (konce is null || System.Array.IndexOf(konce, null) >= 0)
            {
                Silnik.Log(
                    $"EXTEND podmiana: pominieta ({cel.GetType().Name}" +
                    " - nieobslugiwany, zamkniety albo zdegenerowany)");
                return;
            }

            // Przeciecia z oznaczona granica wskazuja, ktore konce sa przedluzane.
            var surowe = new Point3dCollection();
            Przeciecie(cel, granica, typ, plaszczyzna, surowe);

            bool[] przeciete = new bool[konce.Length];
            foreach (Point3d p in surowe)
            {
                // Each raw point is assigned to the end it lies beyond most closely; points on the
                // curve or behind both ends (distance at most 1e-9) mark no end.
                int blizszy = -1;
                double najblizsza = double.MaxValue;
                for (int i = 0; i < konce.Length; i++)
                {
                    double d = konce[i].Droga(p);
                    if (d <= 1e-9 || d >= najblizsza)
                        continue;
                    najblizsza = d;
                    blizszy = i;
                }
                if (blizszy >= 0)
                    przeciete[blizszy] = true;
            }

            for (int i = 0; i < konce.Length; i++)
            {
                if (!przeciete[i])
                    continue;
                // Only ends that actually run into the marked boundary get a substitute, so an end
                // with no such crossing is never extended to a real object.
                Point3d? p = Najblizszy(cel, konce[i], typ, plaszczyzna);
                if (p is not null)
                    wynik.Add(p.Value);
            }

            Silnik.Podstawien++;
            if (Silnik.Podstawien <= 8)
            {
                Silnik.Log(
                    $"EXTEND podmiana: cel={cel.Handle} granica(oznaczona)={granica.Handle} " +
                    $"przeciec z oznaczona={surowe.Count} -> zwrocono {wynik.Count} pkt" + Punkty(wynik) +
                    $", kandydatow={_kandydaci?.Count ?? 0}, {zegar.Elapsed.TotalMilliseconds:0.0} ms");
            }
        }
        catch (System.Exception ex)
        {
            Silnik.Log("BLAD podmiany: " + ex.Message);
        }
        finally
        {
            // Cleared in finally so an exception cannot leave later IntersectWith calls
            // permanently bypassing the overrule.
            _wew = false;
        }
    }

    private static string Punkty(Point3dCollection pts)
    {
        string s = "";
        // At most four points are formatted to keep log lines short; InvariantCulture keeps a dot
        // as decimal separator whatever the locale.
        for (int i = 0; i < pts.Count && i < 4; i++)
            s += (i == 0 ? " (" : " ; (") + pts[i].X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                 "," + pts[i].Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")";
        return s;
    }

    /// <summary>
    /// Przeciecie dwoch obiektow, z rzutowaniem na plaszczyzne, jesli ja podano.
    /// </summary>
    private static void Przeciecie(Entity a, Entity b, Intersect typ, Plane? pl, Point3dCollection wynik)
    {
        // The projected overload is used only when a plane was given, matching whichever overload
        // the caller invoked.
        if (pl is not null)
            a.IntersectWith(b, typ, pl, wynik, System.IntPtr.Zero, System.IntPtr.Zero);
        else
            a.IntersectWith(b, typ, wynik, System.IntPtr.Zero, System.IntPtr.Zero);
    }

    /// <summary>
    /// Najblizsze za danym koncem przeciecie celu z kandydatami wskazanymi w poleceniu.
    /// </summary>
    private static Point3d? Najblizszy(Entity cel, Koniec koniec, Intersect typ, Plane? pl)
    {
        List<ObjectId> ids = Kandydaci(cel.Database);
        var stan = new Stan();

        using var tr = cel.Database.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in ids)
        {
            // Candidates must also be in Silnik.Wskazane, so only objects picked in the command
            // count; the target itself is skipped to avoid self-intersection.
            if (id == cel.ObjectId || !Silnik.Wskazane.Contains(id)) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity k) continue;
            if (k is BlockReference br) ProbujBlok(cel, br, koniec, typ, pl, stan, 0);
            else Probuj(cel, k, koniec, typ, pl, stan);
        }
        tr.Commit();
        return stan.Punkt;
    }

    /// <summary>
    /// Najblizszy dotad znaleziony punkt i bufor na przeciecia.
    /// </summary>
    private sealed class Stan
    {
        public Point3d? Punkt;
        /// <summary>
        /// Starts at MaxValue so the first point beyond the end always wins; Punkt stays null when
        /// nothing qualifies.
        /// </summary>
        public double Najblizsza = double.MaxValue;
        public readonly Point3dCollection Bufor = new();
    }

    private static void Probuj(Entity cel, Entity k, Koniec koniec, Intersect typ, Plane? pl, Stan st)
    {
        st.Bufor.Clear();
        // An object that cannot intersect the target is simply ignored rather than aborting the
        // search.
        try { Przeciecie(cel, k, typ, pl, st.Bufor); }
        catch { return; }
        foreach (Point3d p in st.Bufor)
        {
            double d = koniec.Droga(p);
            // Distances are compared in the end's own units, radians for arcs, which is consistent
            // because all candidates use the same end.
            if (d > 1e-9 && d < st.Najblizsza)
            {
                st.Najblizsza = d;
                st.Punkt = p;
            }
        }
    }

    /// <summary>
    /// Rozbija wstawke i sprawdza jej krzywe, do trzech poziomow zagniezdzenia,
    /// z pominieciem oznaczonych.
    /// </summary>
    private static void ProbujBlok(Entity cel, BlockReference br, Koniec koniec, Intersect typ, Plane? pl, Stan st, int glebokosc)
    {
        var def = new DBObjectCollection();
        try
        {
            try
            {
                // Explode yields new, non-database copies transformed by the insert, so
                // intersections come out in world coordinates.
                br.Explode(def);
            }
            catch
            {
                return;
            }
            foreach (DBObject o in def)
            {
                if (o is not Entity k) continue;
                if (k is BlockReference wnetrze)
                {
                    // Nesting stops after depth 3; deeper inserts are skipped rather than
                    // followed.
                    if (glebokosc < 3)
                        ProbujBlok(cel, wnetrze, koniec, typ, pl, st, glebokosc + 1);
                    continue;
                }
                if (k is not Curve) continue;
                // The exploded copy is checked with the drawing's database passed explicitly,
                // since it is not itself database-resident.
                if (Znacznik.Wylaczony(k, cel.Database)) continue;
                Probuj(cel, k, koniec, typ, pl, st);
            }
        }
        finally
        {
            // The exploded objects are owned here and always disposed, even when a candidate
            // throws.
            foreach (DBObject o in def)
                o.Dispose();
        }
    }

    /// <summary>
    /// Widoczne krzywe i wstawki z biezacej przestrzeni na widocznych warstwach,
    /// bez oznaczonych. Liczone raz na polecenie.
    /// </summary>
    private static List<ObjectId> Kandydaci(Database db)
    {
        // Cached until NowePolecenie, so objects created mid-command are not seen until the next
        // command.
        if (_kandydaci is not null) return _kandydaci;

        var lista = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var przestrzen = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in przestrzen)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || !e.Visible) continue;
                if (e is not Curve && e is not BlockReference) continue;
                if (!WarstwaWidoczna(tr, e.LayerId)) continue;
                if (Znacznik.Wylaczony(e, null)) continue;
                lista.Add(id);
            }
            tr.Commit();
        }
        _kandydaci = lista;
        return lista;
    }

    private static bool WarstwaWidoczna(Transaction tr, ObjectId lid)
    {
        if (_warstwaWidoczna.TryGetValue(lid, out bool v)) return v;
        var l = tr.GetObject(lid, OpenMode.ForRead) as LayerTableRecord;
        // A missing layer record is treated as hidden, excluding its objects.
        v = l is not null && !l.IsOff && !l.IsFrozen;
        _warstwaWidoczna[lid] = v;
        return v;
    }

    // ==================================================================
    // Przeciecia.
    // ==================================================================

    public override void IntersectWith(Entity entity, Entity other, Intersect intersectType, Point3dCollection points, nint thisGraphicsSystemMarker, nint otherGraphicsSystemMarker)
    {
        if (Pominac(entity, other, intersectType, null, points)) return;
        base.IntersectWith(entity, other, intersectType, points, thisGraphicsSystemMarker, otherGraphicsSystemMarker);
    }

    public override void IntersectWith(Entity entity, Entity other, Intersect intersectType, Plane projectionPlane, Point3dCollection points, nint thisGraphicsSystemMarker, nint otherGraphicsSystemMarker)
    {
        if (Pominac(entity, other, intersectType, projectionPlane, points)) return;
        base.IntersectWith(entity, other, intersectType, projectionPlane, points, thisGraphicsSystemMarker, otherGraphicsSystemMarker);
    }
}
