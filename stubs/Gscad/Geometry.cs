// Stand-in for the CAD host's API (Gssoft.Gscad.Geometry): points, vectors, matrices and the
// collections the plug-ins pass around, with the real arithmetic.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Gssoft.Gscad.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Point3d TransformBy(Matrix3d m) => m.Punkt(this, 1);
        public override string ToString() => FormattableString.Invariant($"({X:0.###},{Y:0.###},{Z:0.###})");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        /// <summary>Angle from this vector to v, counter-clockwise about the reference, in [0, 2π).</summary>
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double a = Math.Atan2(reference.GetNormal().DotProduct(CrossProduct(v)), DotProduct(v));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        public Vector3d TransformBy(Matrix3d m) { var p = m.Punkt(new Point3d(X, Y, Z), 0); return new Vector3d(p.X, p.Y, p.Z); }
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(s * v.X, s * v.Y, s * v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public struct Matrix3d
    {
        private double[] _e;   // 4x4, wierszami; null = jednostkowa

        private Matrix3d(double[] e) { _e = e; }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public double get_ElementAt(int i, int j) => _e == null ? (i == j ? 1 : 0) : _e[i * 4 + j];

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var e = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        e[i * 4 + j] += a.get_ElementAt(i, k) * b.get_ElementAt(k, j);
            return new Matrix3d(e);
        }

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>Rotation about an axis parallel to Z through the centre (the stand-in's drawings are flat).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            // Only the sign of axis.Z counts, and a zero Z counts as +Z, so an axis lying in the
            // XY plane still turns points about Z here, where the host rotates about the given
            // axis.
            double c = Math.Cos(angle), s = Math.Sin(angle) * Math.Sign(axis.Z == 0 ? 1 : axis.Z);
            var r = new Matrix3d(new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
            return Displacement(center - Point3d.Origin) * r * Displacement(Point3d.Origin - center);
        }

        public static Matrix3d Scaling(double s, Point3d center) =>
            Displacement(center - Point3d.Origin) * new Matrix3d(new double[] { s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1 })
            * Displacement(Point3d.Origin - center);

        internal Point3d Punkt(Point3d p, double w)
        {
            double[] v = { p.X, p.Y, p.Z, w };
            var r = new double[3];
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 4; k++)
                    r[i] += get_ElementAt(i, k) * v[k];
            return new Point3d(r[0], r[1], r[2]);
        }
    }

    /// <summary>
    /// This Plane holds no data, while the host's Plane carries an origin and a normal.
    /// </summary>
    public class Plane { }

    /// <summary>
    /// This arc keeps only a centre, a normal and a radius, without the start and end angles that
    /// the host's CircularArc3d also carries.
    /// </summary>
    public class CircularArc3d
    {
        public CircularArc3d(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }
    }

    public class Point3dCollection : IEnumerable
    {
        private readonly List<Point3d> _l = new List<Point3d>();
        public int Count => _l.Count;
        public Point3d this[int i] => _l[i];
        public int Add(Point3d p) { _l.Add(p); return _l.Count - 1; }
        public void Clear() => _l.Clear();
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public class IntegerCollection : IEnumerable
    {
        private readonly List<int> _l = new List<int>();
        public int Count => _l.Count;
        public int Add(int v) { _l.Add(v); return _l.Count - 1; }
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }
}
