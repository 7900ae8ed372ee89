// Stand-in for the CAD host's geometry kernel: intersections of line and arc pieces in the XY
// plane, each piece bounded as drawn or running on past its free ends.
using System;
using System.Collections.Generic;
using Gssoft.Gscad.Geometry;

namespace Gssoft.Gscad.DatabaseServices
{
    internal sealed class Kawalek
    {
        const double E = 1e-9;
        public bool JestLuk;
        public Point3d P, Q;          // odcinek P->Q
        public Point3d C;             // luk: srodek, promien, kat poczatku (w swiecie), rozwarcie przeciwnie do zegara
        public double R, A0, Sweep;
        public bool DalejPoczatek, DalejKoniec;

        public static Kawalek Odcinek(Point3d p, Point3d q, bool ws, bool we) =>
            new Kawalek { P = p, Q = q, DalejPoczatek = ws, DalejKoniec = we };

        public static Kawalek Luk(Point3d c, double r, double a0, double sweep, bool dalej) =>
            new Kawalek { JestLuk = true, C = c, R = r, A0 = a0, Sweep = sweep, DalejPoczatek = dalej, DalejKoniec = dalej };

        /// <summary>Segment of a polyline from p to k with a bulge (tan of a quarter of the signed sweep).</summary>
        public static Kawalek ZWybrzuszenia(Point3d p, Point3d k, double b, bool ws, bool we)
        {
            if (b == 0) return Odcinek(p, k, ws, we);
            double dx = k.X - p.X, dy = k.Y - p.Y, c = Math.Sqrt(dx * dx + dy * dy);
            double h = c / 2 * (1 - b * b) / (2 * b);
            var s = new Point3d((p.X + k.X) / 2 - dy / c * h, (p.Y + k.Y) / 2 + dx / c * h, 0);
            double sweep = 4 * Math.Atan(Math.Abs(b));
            Point3d od = b > 0 ? p : k;
            return Luk(s, s.DistanceTo(p), Math.Atan2(od.Y - s.Y, od.X - s.X), sweep, ws || we);
        }

        /// <summary>Rotation about Z and uniform scale of a matrix.</summary>
        public static void Rozloz(Matrix3d m, out double obrot, out double skala)
        {
            var x = Vector3d.XAxis.TransformBy(m);
            obrot = Math.Atan2(x.Y, x.X);
            skala = x.Length;
        }

        private bool Zawiera(Point3d p)
        {
            if (!JestLuk)
            {
                double dx = Q.X - P.X, dy = Q.Y - P.Y;
                double t = ((p.X - P.X) * dx + (p.Y - P.Y) * dy) / (dx * dx + dy * dy);
                return (t >= -E || DalejPoczatek) && (t <= 1 + E || DalejKoniec);
            }
            if (DalejPoczatek || DalejKoniec) return true;
            double k = (Math.Atan2(p.Y - C.Y, p.X - C.X) - A0) % (2 * Math.PI);
            if (k < 0) k += 2 * Math.PI;
            return k <= Sweep + E || k >= 2 * Math.PI - E;
        }

        public static List<Point3d> Przeciecia(Kawalek a, Kawalek b)
        {
            var kand = !a.JestLuk && !b.JestLuk ? ProsteProste(a, b)
                : a.JestLuk && b.JestLuk ? OkregOkreg(a, b)
                : a.JestLuk ? ProstaOkrag(b, a) : ProstaOkrag(a, b);
            return kand.FindAll(p => a.Zawiera(p) && b.Zawiera(p));
        }

        private static List<Point3d> ProsteProste(Kawalek a, Kawalek b)
        {
            var l = new List<Point3d>();
            double d1x = a.Q.X - a.P.X, d1y = a.Q.Y - a.P.Y, d2x = b.Q.X - b.P.X, d2y = b.Q.Y - b.P.Y;
            double det = d1x * d2y - d1y * d2x;
            if (Math.Abs(det) < 1e-12) return l;   // rownolegle
            double t = ((b.P.X - a.P.X) * d2y - (b.P.Y - a.P.Y) * d2x) / det;
            l.Add(new Point3d(a.P.X + t * d1x, a.P.Y + t * d1y, 0));
            return l;
        }

        private static List<Point3d> ProstaOkrag(Kawalek s, Kawalek o)
        {
            var l = new List<Point3d>();
            double dx = s.Q.X - s.P.X, dy = s.Q.Y - s.P.Y, fx = s.P.X - o.C.X, fy = s.P.Y - o.C.Y;
            double A = dx * dx + dy * dy, B = 2 * (fx * dx + fy * dy), Cc = fx * fx + fy * fy - o.R * o.R;
            double delta = B * B - 4 * A * Cc;
            if (delta < -1e-12 * A) return l;
            double pd = Math.Sqrt(Math.Max(0, delta));
            foreach (double t in delta <= 1e-12 * A ? new[] { -B / (2 * A) } : new[] { (-B - pd) / (2 * A), (-B + pd) / (2 * A) })
                l.Add(new Point3d(s.P.X + t * dx, s.P.Y + t * dy, 0));
            return l;
        }

        private static List<Point3d> OkregOkreg(Kawalek a, Kawalek b)
        {
            var l = new List<Point3d>();
            double dx = b.C.X - a.C.X, dy = b.C.Y - a.C.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-12 || d > a.R + b.R + E || d < Math.Abs(a.R - b.R) - E) return l;
            double x = (d * d + a.R * a.R - b.R * b.R) / (2 * d), h = Math.Sqrt(Math.Max(0, a.R * a.R - x * x));
            double mx = a.C.X + x * dx / d, my = a.C.Y + x * dy / d;
            l.Add(new Point3d(mx - h * dy / d, my + h * dx / d, 0));
            if (h > E) l.Add(new Point3d(mx + h * dy / d, my - h * dx / d, 0));
            return l;
        }
    }
}
