// Stand-in for the CAD host program, as far as ZenroRex needs it: loads ZenroRex.dll as the host
// does (ExtensionApplication attribute -> Initialize, Terminate at the end), builds a drawing from
// commands (typed or from a file, one a line; LAYER, LINE, ARC, PLINE, BLOCK and INSERT each run as a
// command of the drawing, with its events) and makes the calls the host makes during OSNAP,
// EXTEND and TRIM, printing what it receives. It does not redraw or edit the drawing.
//
//   LAYER nazwa [ZENROREX] [OFF]
//   LINE id x1 y1 x2 y2 [warstwa=W] [ZENROREX]
//   ARC id cx cy r kat0 kat1 [warstwa=W] [ZENROREX]        (katy w stopniach, przeciwnie do zegara)
//   PLINE id [CLOSED] x,y[,wybrzuszenie] ... [warstwa=W] [ZENROREX]
//   BLOCK nazwa ... END                                     (encje miedzy nimi trafiaja do bloku)
//   INSERT id blok x y [obrot] [skala] [ZENROREX]
//   OPEN nazwa.dwg  |  OSNAP id  |  EXTEND granice... : cele...  |  TRIM granice... : cele...
//   INTERSECT cel granica                                   (przeciecie ExtendThis poza poleceniem)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

static class Program
{
    static readonly Dictionary<string, ObjectId> Nazwy = new(StringComparer.OrdinalIgnoreCase);
    static ObjectId _blok = ObjectId.Null;
    static readonly HashSet<string> Rysunkowe = new(StringComparer.OrdinalIgnoreCase) { "LAYER", "LINE", "ARC", "PLINE", "BLOCK", "INSERT" };
    static Document Dok => Application.DocumentManager.MdiActiveDocument;

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("uzycie: ZenroRexHost ZenroRex.dll [polecenia.txt]"); return 2; }
        Application.DocumentManager.Open("Rysunek1.dwg");
        var asm = Assembly.LoadFrom(Path.GetFullPath(args[0]));
        var typ = asm.GetCustomAttribute<ExtensionApplicationAttribute>().Type;
        var app = (IExtensionApplication)Activator.CreateInstance(typ);
        app.Initialize();
        Console.WriteLine($"NETLOAD {Path.GetFileName(args[0])}: {typ.FullName}.Initialize, GSAI_BD_AKTYWNY={Environment.GetEnvironmentVariable("GSAI_BD_AKTYWNY")}");
        TextReader wej = args.Length > 1 && args[1] != "-" ? File.OpenText(args[1]) : Console.In;
        string linia;
        while ((linia = wej.ReadLine()) != null)
        {
            linia = linia.Trim();
            if (linia.Length == 0 || linia.StartsWith('#')) continue;
            var a = linia.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try { if (Rysunkowe.Contains(a[0])) Dok.RunCommand(a[0].ToUpperInvariant(), () => Wykonaj(a)); else Wykonaj(a); }
            catch (Exception e) { Console.WriteLine($"{linia}: BLAD {e.Message}"); }
        }
        app.Terminate();
        Console.WriteLine($"Terminate, GSAI_BD_AKTYWNY={Environment.GetEnvironmentVariable("GSAI_BD_AKTYWNY") ?? "(brak)"}");
        return 0;
    }

    static double L(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    static string Pkt(Point3dCollection pts) =>
        pts.Count == 0 ? "brak" : string.Join(" ", pts.Cast<Point3d>().Select(p => p.ToString()));

    static readonly ResultBuffer Znacznik = new(new TypedValue(1001, "ZENROREX"), new TypedValue(1000, "bez dociagania"));

    static void Wykonaj(string[] a)
    {
        var db = Dok.Database;
        string polecenie = a[0].ToUpperInvariant();
        bool znak = a.Any(s => s.Equals("ZENROREX", StringComparison.OrdinalIgnoreCase));
        string warstwa = a.FirstOrDefault(s => s.StartsWith("warstwa=", StringComparison.OrdinalIgnoreCase))?.Substring(8) ?? "0";
        var liczby = a.Skip(2).Where(s => !s.Contains('=') && !char.IsLetter(s[0])).ToArray();
        Entity e = null;
        switch (polecenie)
        {
            case "OPEN": Application.DocumentManager.Open(a[1]); Nazwy.Clear(); Console.WriteLine($"OPEN {a[1]}"); return;
            case "LAYER":
                db.AddLayer(new LayerTableRecord { Name = a[1], XData = znak ? Znacznik : null, IsOff = a.Contains("OFF") });
                return;
            case "BLOCK":
                _blok = db.AddBlock(new BlockTableRecord { Name = a[1] });
                Nazwy[a[1]] = _blok;
                return;
            case "END": _blok = ObjectId.Null; return;
            case "LINE": e = new Line(new Point3d(L(liczby[0]), L(liczby[1]), 0), new Point3d(L(liczby[2]), L(liczby[3]), 0)); break;
            case "ARC": e = new Arc(new Point3d(L(liczby[0]), L(liczby[1]), 0), L(liczby[2]), L(liczby[3]) * Math.PI / 180, L(liczby[4]) * Math.PI / 180); break;
            case "PLINE":
                var pl = new Polyline { IsClosed = a.Contains("CLOSED", StringComparer.OrdinalIgnoreCase) };
                foreach (var w in liczby)
                {
                    var c = w.Split(',').Select(L).ToArray();
                    pl.AddVertexAt(pl.NumberOfVertices, new Point2d(c[0], c[1]), c.Length > 2 ? c[2] : 0, 0, 0);
                }
                e = pl;
                break;
            case "INSERT":
                e = new BlockReference(new Point3d(L(a[3]), L(a[4]), 0), Nazwy[a[2]])
                { Rotation = a.Length > 5 && !char.IsLetter(a[5][0]) ? L(a[5]) * Math.PI / 180 : 0, ScaleFactor = a.Length > 6 && !char.IsLetter(a[6][0]) ? L(a[6]) : 1 };
                break;
            case "OSNAP": Osnap(a[1]); return;
            case "INTERSECT":
                var p = new Point3dCollection();
                Encja(a[1]).IntersectWith(Encja(a[2]), Intersect.ExtendThis, p, IntPtr.Zero, IntPtr.Zero);
                Console.WriteLine($"{a[1]}.IntersectWith({a[2]}, ExtendThis) poza poleceniem: {Pkt(p)}");
                return;
            case "EXTEND":
            case "TRIM": Polecenie(polecenie, a); return;
            default: Console.WriteLine("Nieznane polecenie: " + a[0]); return;
        }
        e.Layer = warstwa;
        if (znak) e.XData = Znacznik;
        using var tr = db.TransactionManager.StartTransaction();
        var wlasciciel = (BlockTableRecord)tr.GetObject(_blok.IsNull ? db.CurrentSpaceId : _blok, OpenMode.ForWrite);
        Nazwy[a[1]] = wlasciciel.AppendEntity(e);
        tr.Commit();
    }

    static Entity Encja(string nazwa)
    {
        using var tr = Dok.Database.TransactionManager.StartTransaction();
        return (Entity)tr.GetObject(Nazwy[nazwa], OpenMode.ForRead);
    }

    // OSNAP: punkty, ktore host dostaje od obiektu; dla wstawki od kazdego obiektu w bloku (z macierza wstawki).
    static void Osnap(string nazwa)
    {
        var pts = new Point3dCollection();
        var e = Encja(nazwa);
        if (e is BlockReference br) OsnapBloku(br, br.BlockTransform, pts);
        else e.GetObjectSnapPoints(ObjectSnapModes.ModeEnd, IntPtr.Zero, Point3d.Origin, Point3d.Origin, Matrix3d.Identity, pts, new IntegerCollection());
        Console.WriteLine($"OSNAP {nazwa}: {Pkt(pts)}");
    }

    static void OsnapBloku(BlockReference br, Matrix3d m, Point3dCollection pts)
    {
        using var tr = Dok.Database.TransactionManager.StartTransaction();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
        {
            var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (e is BlockReference wn) OsnapBloku(wn, m * wn.BlockTransform, pts);
            else e.GetObjectSnapPoints(ObjectSnapModes.ModeEnd, IntPtr.Zero, Point3d.Origin, Point3d.Origin, Matrix3d.Identity, pts, new IntegerCollection(), m);
        }
    }

    // EXTEND/TRIM: wybor granic (SelectionAdded), potem dla kazdego celu przeciecia z kazda granica.
    static void Polecenie(string nazwa, string[] a)
    {
        int dw = Array.IndexOf(a, ":");
        var granice = a.Skip(1).Take(dw - 1).ToList();
        var cele = a.Skip(dw + 1).ToList();
        var typ = nazwa == "EXTEND" ? Intersect.ExtendThis : Intersect.OnBothOperands;
        Dok.RunCommand(nazwa, () =>
        {
            var zostaly = Dok.Editor.SelectObjects(granice.Select(g => Nazwy[g]).ToArray());
            var wybrane = granice.Where(g => zostaly.Contains(Nazwy[g])).ToList();
            Console.WriteLine($"{nazwa}: wybrane granice: {string.Join(" ", wybrane)}" + (wybrane.Count < granice.Count ? $" (zdjete z wyboru: {string.Join(" ", granice.Except(wybrane))})" : ""));
            foreach (var c in cele)
                foreach (var g in wybrane)
                {
                    var pts = new Point3dCollection();
                    Encja(c).IntersectWith(Encja(g), typ, pts, IntPtr.Zero, IntPtr.Zero);
                    Console.WriteLine($"  {c}.IntersectWith({g}, {typ}): {Pkt(pts)}");
                }
        });
    }
}
