using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace ZenroRex;

/// <summary>
/// Punkt przyciagania na obiekcie oraz na wstawce.
/// </summary>
public class BezDociagania : OsnapOverrule
{
    public int Wywolan;
    public int Pominieto;

    /// <summary>
    /// Counts every query so the log can report how often snapping was suppressed.
    /// </summary>
    private bool Wylaczony(Entity e)
    {
        try
        {
            Wywolan++;
            bool w = Znacznik.Wylaczony(e, null);
            if (w) Pominieto++;
            return w;
        }
        catch (System.Exception ex)
        {
            // Logowane sa tylko pierwsze bledy.
            if (Wywolan < 20) Silnik.Log("BLAD w Wylaczony: " + ex.Message);
            // On error the object stays snappable rather than silently disappearing from osnap.
            return false;
        }
    }

    private bool WstawkaWylaczona(Entity e, Matrix3d mat)
    {
        // The insert matrix lets Wstawki decide whether the owning block insert is marked, hiding
        // all snap points of its contents.
        bool w = Wstawki.Wylaczona(e, mat);
        if (w) Pominieto++;
        return w;
    }

    /// <summary>Obiekt zwykly i jego wlasne punkty.</summary>
    public override void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, nint gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
    {
        if (Wylaczony(entity)) return;
        base.GetObjectSnapPoints(entity, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);
    }

    /// <summary>
    /// Obiekt w bloku. Pomijany takze wtedy, gdy wylaczona jest jego wstawka.
    /// </summary>
    public override void GetObjectSnapPoints(
        Entity entity,
        ObjectSnapModes snapMode,
        nint gsSelectionMark,
        Point3d pickPoint,
        Point3d lastPoint,
        Matrix3d viewTransform,
        Point3dCollection snapPoints,
        IntegerCollection geometryIds,
        Matrix3d insertionMat)
    {
        // Either the nested object itself or its insert being marked suppresses its points.
        if (Wylaczony(entity) || WstawkaWylaczona(entity, insertionMat)) return;
        base.GetObjectSnapPoints(entity, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds, insertionMat);
    }
}

/// <summary>
/// Koniec jednego odcinka: start i kierunek dla odcinka, srodek i kierunek
/// obiegu dla luku. Zamkniety odcinek i element z podwojonym punktem
/// odpadaja — nie ma przez co przedluzac.
/// </summary>
internal sealed class Koniec
{
    private bool _luk, _start;
    private Point3d _p, _o;
    private Vector3d _t, _n, _vs;
    private double _sweep;

    public static Koniec[]? Zbuduj(Curve c)
    {
        // Closed curves have no free end to extend, so they yield no ends.
        if (c.Closed) return null;

        if (c is Line l)
        {
            var kier = l.EndPoint - l.StartPoint;
            // Direction points outward at each end: backwards from the start, forwards from the
            // end.
            return new[] { Odc(l.StartPoint, kier.Negate()), Odc(l.EndPoint, kier) };
        }
        if (c is Arc a)
            return new[]
            {
                Luk(a.Center, a.Normal, a.StartPoint, a.EndPoint, true),
                Luk(a.Center, a.Normal, a.StartPoint, a.EndPoint, false)
            };
        if (c is Polyline pl && pl.NumberOfVertices >= 2)
            return new[] { Segment(pl, 0, true), Segment(pl, pl.NumberOfVertices - 2, false) };
        return null;
    }

    private static Koniec? Segment(Polyline pl, int i, bool start)
    {
        var t = pl.GetSegmentType(i);
        var p = pl.GetPoint3dAt(i);
        var k = pl.GetPoint3dAt(i + 1);

        if (t == SegmentType.Arc)
        {
            var luk = pl.GetArcSegmentAt(i);
            // A negative bulge runs clockwise, so the normal is flipped to keep angles measured in
            // the arc's direction of travel.
            var n = pl.GetBulgeAt(i) > 0 ? pl.Normal : pl.Normal.Negate();
            return Luk(luk.Center, n, p, k, start);
        }
        // A segment of any other type gives null, which makes Podstaw skip the whole curve.
        return t == SegmentType.Line ? Odc(start ? p : k, start ? p - k : k - p) : null;
    }

    private static Koniec? Odc(Point3d p, Vector3d kier) =>
        kier.Length < 1e-12 ? null : new Koniec { _luk = false, _p = p, _t = kier.GetNormal() };

    private static Koniec Luk(Point3d o, Vector3d n, Point3d sp, Point3d ep, bool start)
    {
        var vs = sp - o;
        var ve = ep - o;
        return new Koniec
        {
            _luk = true,
            _start = start,
            _o = o,
            _n = n,
            _vs = vs,
            // Luk zawsze liczony w tym samym kierunku; drugi koniec bierze reszte do pelnego kola.
            _sweep = vs.GetAngleTo(ve, n)
        };
    }

    /// <summary>
    /// Jak daleko za tym koncem lezy punkt, liczac w kierunku przedluzania:
    /// dla odcinka w jednostkach rysunku, dla luku jako kat w radianach.
    /// Punkt przed koncem odcinka albo na luku daje wartosc ujemna.
    /// </summary>
    public double Droga(Point3d q)
    {
        if (!_luk)
            return (q - _p).DotProduct(_t);

        var v = q - _o;
        if (v.Length < 1e-12) return -1;                 // srodek luku, kat nieokreslony
        double k = _vs.GetAngleTo(v, _n);
        const double e = 1e-9;
        if (k <= _sweep + e) return -1;                  // lezy na luku, nie za nim
        // Past the end the angle beyond is k minus sweep; past the start it is what remains to a
        // full turn, e.g. sweep π/2 and k 3π/2 give π/2 beyond the start.
        return _start ? System.Math.Tau - k : k - _sweep;
    }
}
