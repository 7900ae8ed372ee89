// Stand-in for the CAD host's API (Gssoft.Gscad.DatabaseServices): entities (line, arc, polyline,
// block insert), their snap points and intersections, and the overrules that take those calls over.
// The stand-in's drawings are flat: intersections are computed in the XY plane.
using System;
using System.Collections.Generic;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    public enum Intersect { OnBothOperands, ExtendThis, ExtendArgument, ExtendBoth }
    public enum SegmentType { Line, Arc, Coincident, Point, Empty }

    [Flags]
    public enum ObjectSnapModes { ModeEnd = 1, ModeMid = 2, ModeCenter = 4, ModeNode = 8, ModeIns = 64 }

    public abstract class Entity : DBObject
    {
        private string _layer = "0";
        private ObjectId _layerKopii;

        /// <summary>
        /// Setting a layer name that the entity's database does not hold is accepted here, whereas
        /// the host rejects a name that its layer table does not contain.
        /// </summary>
        public string Layer { get => _layer; set => _layer = value; }
        public ObjectId LayerId => Database != null ? Database.Warstwa(_layer) : _layerKopii;
        public bool Visible { get; set; } = true;
        public string BlockName => Database?.Obiekt(OwnerId) is BlockTableRecord b ? b.Name : "";

        public abstract void TransformBy(Matrix3d m);

        internal Entity KopiaEncji(Matrix3d m)
        {
            var k = (Entity)Kopia();
            k._layerKopii = LayerId;
            k.TransformBy(m);
            return k;
        }

        /// <summary>Own points: ends, middles, centres, vertices.</summary>
        internal abstract IEnumerable<Point3d> PunktyWlasne();

        /// <summary>Pieces as drawn; with wydluz the free ends may run on (lines to infinity, arcs to the circle).</summary>
        internal abstract List<Kawalek> Kawalki(bool wydluz);

        /// <summary>
        /// Every own point is returned whatever snapMode asks for, and pickPoint, lastPoint,
        /// viewTransform and geometryIds are ignored; the host returns only the points of the
        /// requested snap modes.
        /// </summary>
        public void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
        {
            var o = Overrule.Znajdz<OsnapOverrule>(this);
            if (o != null) o.GetObjectSnapPoints(this, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);
            else SnapWlasne(snapPoints, Matrix3d.Identity);
        }

        /// <summary>
        /// The snap mode is ignored here as well; the only argument that changes the result is
        /// insertionMat, which is applied to each own point.
        /// </summary>
        public void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds, Matrix3d insertionMat)
        {
            var o = Overrule.Znajdz<OsnapOverrule>(this);
            if (o != null) o.GetObjectSnapPoints(this, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds, insertionMat);
            else SnapWlasne(snapPoints, insertionMat);
        }

        internal void SnapWlasne(Point3dCollection wynik, Matrix3d m)
        {
            foreach (Point3d p in PunktyWlasne()) wynik.Add(p.TransformBy(m));
        }

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            var o = Overrule.Znajdz<GeometryOverrule>(this);
            if (o != null) o.IntersectWith(this, entityPointer, intersectType, points, thisGraphicSystemMarker, otherGraphicSystemMarker);
            else PrzecieciaWlasne(entityPointer, intersectType, points);
        }

        /// <summary>
        /// projectionPlane is ignored, so the result is the same as the other overload's; the host
        /// intersects the curves as projected onto that plane.
        /// </summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            var o = Overrule.Znajdz<GeometryOverrule>(this);
            if (o != null) o.IntersectWith(this, entityPointer, intersectType, projectionPlane, points, thisGraphicSystemMarker, otherGraphicSystemMarker);
            else PrzecieciaWlasne(entityPointer, intersectType, points);
        }

        internal void PrzecieciaWlasne(Entity other, Intersect typ, Point3dCollection wynik)
        {
            var a = Kawalki(typ == Intersect.ExtendThis || typ == Intersect.ExtendBoth);
            var b = other.Kawalki(typ == Intersect.ExtendArgument || typ == Intersect.ExtendBoth);
            foreach (Kawalek ka in a)
                foreach (Kawalek kb in b)
                    foreach (Point3d p in Kawalek.Przeciecia(ka, kb))
                    {
                        bool jest = false;
                        foreach (Point3d q in wynik) jest |= q.DistanceTo(p) < 1e-9;
                        if (!jest) wynik.Add(p);
                    }
        }
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
        public virtual bool Closed => false;
    }

    public class Line : Curve
    {
        public Line(Point3d start, Point3d end) { Start = start; End = end; }
        private Point3d Start, End;
        public override Point3d StartPoint => Start;
        public override Point3d EndPoint => End;
        public override void TransformBy(Matrix3d m) { Start = Start.TransformBy(m); End = End.TransformBy(m); }
        internal override IEnumerable<Point3d> PunktyWlasne() => new[] { Start, End, Start + 0.5 * (End - Start) };
        internal override List<Kawalek> Kawalki(bool wydluz) => new List<Kawalek> { Kawalek.Odcinek(Start, End, wydluz, wydluz) };
    }

    public class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }

        public Point3d Center { get; private set; }
        public Vector3d Normal { get; }
        public double Radius { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }
        public override Point3d StartPoint => Na(StartAngle);
        public override Point3d EndPoint => Na(EndAngle);
        private double Rozwarcie { get { double s = (EndAngle - StartAngle) % (2 * Math.PI); return s <= 0 ? s + 2 * Math.PI : s; } }

        // Osie ukladu luku: X z algorytmu dowolnej osi, Y = N x X (normalna +Z albo -Z).
        private Point3d Na(double kat)
        {
            // Only the sign of Normal.Z is used, so an arc with a tilted normal is placed as if
            // its normal were +Z or -Z; the host lays the arc in the plane square to its normal.
            double z = Normal.Z < 0 ? -1 : 1;
            return new Point3d(Center.X + z * Radius * Math.Cos(kat), Center.Y + Radius * Math.Sin(kat), Center.Z);
        }

        /// <summary>
        /// Only a rotation about Z and a uniform scale are read from m, so a mirroring matrix moves
        /// the centre but leaves the arc's turning direction as it was, unlike the host's arc.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            Kawalek.Rozloz(m, out double obrot, out double skala);
            double z = Normal.Z < 0 ? -1 : 1;
            Center = Center.TransformBy(m); Radius *= skala; StartAngle += z * obrot; EndAngle += z * obrot;
        }

        internal override IEnumerable<Point3d> PunktyWlasne() =>
            new[] { StartPoint, EndPoint, Na(StartAngle + Rozwarcie / 2), Center };

        internal override List<Kawalek> Kawalki(bool wydluz)
        {
            // Swiat widzi luk o normalnej -Z jako biegnacy zgodnie z zegarem: od konca do poczatku przeciwnie.
            Point3d p = Normal.Z < 0 ? EndPoint : StartPoint;
            return new List<Kawalek> { Kawalek.Luk(Center, Radius, Math.Atan2(p.Y - Center.Y, p.X - Center.X), Rozwarcie, wydluz) };
        }
    }

    public class Polyline : Curve
    {
        private List<KeyValuePair<Point2d, double>> _w = new List<KeyValuePair<Point2d, double>>();

        public int NumberOfVertices => _w.Count;
        public bool IsClosed { get; set; }
        public override bool Closed => IsClosed;
        /// <summary>
        /// Normal is fixed at +Z and cannot be set, and vertices are read and transformed with Z
        /// dropped to 0, so there is no elevation, unlike the host's polyline.
        /// </summary>
        public Vector3d Normal => Vector3d.ZAxis;

        /// <summary>
        /// startWidth and endWidth are discarded, so widths passed here are not kept as they are by
        /// the host.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            _w.Insert(index, new KeyValuePair<Point2d, double>(pt, bulge));

        public Point3d GetPoint3dAt(int i) => new Point3d(_w[i].Key.X, _w[i].Key.Y, 0);
        public double GetBulgeAt(int i) => _w[i].Value;
        public override Point3d StartPoint => GetPoint3dAt(0);
        public override Point3d EndPoint => IsClosed ? GetPoint3dAt(0) : GetPoint3dAt(_w.Count - 1);

        private int Nastepny(int i) => i + 1 < _w.Count ? i + 1 : IsClosed ? 0 : -1;

        public SegmentType GetSegmentType(int i)
        {
            if (i < 0 || i >= _w.Count || Nastepny(i) < 0) return _w.Count == 1 ? SegmentType.Point : SegmentType.Empty;
            if (GetPoint3dAt(i).DistanceTo(GetPoint3dAt(Nastepny(i))) < 1e-12) return SegmentType.Coincident;
            return GetBulgeAt(i) != 0 ? SegmentType.Arc : SegmentType.Line;
        }

        public CircularArc3d GetArcSegmentAt(int i)
        {
            if (GetSegmentType(i) != SegmentType.Arc) throw new InvalidOperationException("eNotApplicable");
            Kawalek k = Kawalek.ZWybrzuszenia(GetPoint3dAt(i), GetPoint3dAt(Nastepny(i)), GetBulgeAt(i), false, false);
            return new CircularArc3d(k.C, Normal, k.R);
        }

        public override void TransformBy(Matrix3d m)
        {
            var n = new List<KeyValuePair<Point2d, double>>();
            foreach (var w in _w)
            {
                Point3d p = new Point3d(w.Key.X, w.Key.Y, 0).TransformBy(m);
                n.Add(new KeyValuePair<Point2d, double>(new Point2d(p.X, p.Y), w.Value));
            }
            _w = n;
        }

        internal override IEnumerable<Point3d> PunktyWlasne()
        {
            for (int i = 0; i < _w.Count; i++) yield return GetPoint3dAt(i);
        }

        internal override List<Kawalek> Kawalki(bool wydluz)
        {
            var l = new List<Kawalek>();
            int n = IsClosed ? _w.Count : _w.Count - 1;
            for (int i = 0; i < n; i++)
            {
                var t = GetSegmentType(i);
                if (t != SegmentType.Line && t != SegmentType.Arc) continue;
                // Tylko wolne konce otwartej polilinii: poczatek pierwszego i koniec ostatniego odcinka.
                bool ws = wydluz && !IsClosed && i == 0, we = wydluz && !IsClosed && i == n - 1;
                l.Add(Kawalek.ZWybrzuszenia(GetPoint3dAt(i), GetPoint3dAt(Nastepny(i)), GetBulgeAt(i), ws, we));
            }
            return l;
        }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }

        public Point3d Position { get; private set; }
        public ObjectId BlockTableRecord { get; }
        public double Rotation { get; set; }
        /// <summary>Uniform scale of the insert.</summary>
        public double ScaleFactor { get; set; } = 1;

        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
            * Matrix3d.Scaling(ScaleFactor, Point3d.Origin);

        public override void TransformBy(Matrix3d m)
        {
            Kawalek.Rozloz(m, out double obrot, out double skala);
            Position = Position.TransformBy(m); Rotation += obrot; ScaleFactor *= skala;
        }

        /// <summary>Transformed copies of the definition's entities, outside the database.</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            Database db = BlockTableRecord.Database;
            if (db?.Obiekt(BlockTableRecord) is not BlockTableRecord def) throw new InvalidOperationException("eInvalidInput");
            foreach (ObjectId id in def)
                if (db.Obiekt(id) is Entity e) entitySet.Add(e.KopiaEncji(BlockTransform));
        }

        internal override IEnumerable<Point3d> PunktyWlasne() => new[] { Position };
        internal override List<Kawalek> Kawalki(bool wydluz) => new List<Kawalek>();
    }

    public abstract class Overrule : RXObject
    {
        private static readonly List<KeyValuePair<RXClass, Overrule>> _zarejestrowane = new List<KeyValuePair<RXClass, Overrule>>();

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool bAddAtTop)
        {
            var w = new KeyValuePair<RXClass, Overrule>(targetClass, overrule);
            if (bAddAtTop) _zarejestrowane.Insert(0, w); else _zarejestrowane.Add(w);
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule) =>
            _zarejestrowane.RemoveAll(w => w.Key == targetClass && w.Value == overrule);

        internal static T Znajdz<T>(Entity e) where T : Overrule
        {
            if (!Overruling) return null;
            foreach (var w in _zarejestrowane)
                if (w.Value is T o && w.Key.Type.IsInstanceOfType(e)) return o;
            return null;
        }
    }

    public abstract class OsnapOverrule : Overrule
    {
        public virtual void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds) =>
            entity.SnapWlasne(snapPoints, Matrix3d.Identity);

        public virtual void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds, Matrix3d insertionMat) =>
            entity.SnapWlasne(snapPoints, insertionMat);
    }

    public abstract class GeometryOverrule : Overrule
    {
        public virtual void IntersectWith(Entity entity, Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            entity.PrzecieciaWlasne(entityPointer, intersectType, points);

        public virtual void IntersectWith(Entity entity, Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            entity.PrzecieciaWlasne(entityPointer, intersectType, points);
    }
}
