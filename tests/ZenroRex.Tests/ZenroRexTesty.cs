/*
 * Tests the ZenroRex engine inside the drawing application: it hides endpoint snaps of entities
 * tagged with ZENROREX extended data, and it changes how TRIM and EXTEND treat tagged boundaries.
 * The constructor initializes App and opens a fresh drawing, and Dispose terminates App. In
 * between, Dodaj adds entities, optionally tagged or placed inside a block definition, and Snap,
 * Przetnij and Extend make the same calls the host would make. Test parallelization is turned off
 * for the assembly, because the tests share one process, its environment variables and the log
 * file.
 */
using System;
using System.IO;
using System.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Xunit;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenroRex.Tests;

/// <summary>Each test loads ZenroRex as the host does and opens a new drawing, then makes the host's calls.</summary>
public class ZenroRexTesty : IDisposable
{
    const string LOG = @"C:\Users\Public\gs-ai\gsai-bd.txt";
    readonly App _app = new();
    readonly Document _dok;
    Database Db => _dok.Database;
    /// <summary>
    /// Group code 1001 holds the registered application name and 1000 holds a string. This buffer
    /// is attached to entities, inserts and a layer to tag them.
    /// </summary>
    static readonly ResultBuffer Znak = new(new TypedValue(1001, "ZENROREX"), new TypedValue(1000, "x"));

    public ZenroRexTesty()
    {
        _app.Initialize();
        // Six characters of a new GUID give each test a differently named drawing.
        _dok = Application.DocumentManager.Open("Test" + Guid.NewGuid().ToString("N")[..6] + ".dwg");
    }

    public void Dispose() => _app.Terminate();

    /// <summary>
    /// XData is set before the entity is appended. The entity goes into the current space unless a
    /// block definition id is given.
    /// </summary>
    ObjectId Dodaj(Entity e, bool znak = false, ObjectId? blok = null)
    {
        if (znak) e.XData = Znak;
        using var tr = Db.TransactionManager.StartTransaction();
        return ((BlockTableRecord)tr.GetObject(blok ?? Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(e);
    }

    Entity E(ObjectId id) => (Entity)Db.TransactionManager.StartTransaction().GetObject(id, OpenMode.ForRead);
    static Line Odc(double x1, double y1, double x2, double y2) => new(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));

    /// <summary>
    /// Asks for endpoint snaps. When a matrix is given, the overload with an insert transform is
    /// used, which is how the host asks about an entity inside a block reference.
    /// </summary>
    static Point3d[] Snap(Entity e, Matrix3d? m = null)
    {
        var p = new Point3dCollection();
        if (m is null) e.GetObjectSnapPoints(ObjectSnapModes.ModeEnd, IntPtr.Zero, default, default, Matrix3d.Identity, p, new IntegerCollection());
        else e.GetObjectSnapPoints(ObjectSnapModes.ModeEnd, IntPtr.Zero, default, default, Matrix3d.Identity, p, new IntegerCollection(), m.Value);
        return p.Cast<Point3d>().ToArray();
    }

    static Point3d[] Przetnij(Entity cel, Entity granica, Intersect typ)
    {
        var p = new Point3dCollection();
        cel.IntersectWith(granica, typ, p, IntPtr.Zero, IntPtr.Zero);
        return p.Cast<Point3d>().ToArray();
    }

    /// <summary>EXTEND as the host runs it: picks the boundaries, then asks the target for its intersections with the first.</summary>
    Point3d[] Extend(ObjectId cel, params ObjectId[] granice)
    {
        // The intersection is computed inside RunCommand, so the engine sees an active command.
        // Only the first boundary goes to IntersectWith. The rest are only selected, and the
        // engine may pick from them to stand in for a tagged first boundary.
        Point3d[] wynik = Array.Empty<Point3d>();
        _dok.RunCommand("EXTEND", () =>
        {
            _dok.Editor.SelectObjects(granice);
            wynik = Przetnij(E(cel), E(granice[0]), Intersect.ExtendThis);
        });
        return wynik;
    }

    /// <summary>
    /// Each coordinate must match to 6 decimal places.
    /// </summary>
    static void Blisko(double x, double y, Point3d p) { Assert.Equal(x, p.X, 6); Assert.Equal(y, p.Y, 6); }

    [Fact]
    public void Load_registers_snap_overrule_and_Terminate_unhooks_and_logs()
    {
        // Initialize sets GSAI_BD_AKTYWNY to "1" and Terminate clears it. After that, the tagged
        // line snaps normally again. Initialize is called once more at the end so that Dispose has
        // an engine to terminate.
        Assert.Equal("1", Environment.GetEnvironmentVariable("GSAI_BD_AKTYWNY"));
        var g = Dodaj(Odc(0, 0, 1, 0), znak: true);
        Assert.Empty(Snap(E(g)));
        _app.Terminate();
        Assert.Null(Environment.GetEnvironmentVariable("GSAI_BD_AKTYWNY"));
        Assert.Equal(3, Snap(E(g)).Length);
        Assert.Contains("silnik wylaczony; przeciec wywolan=", File.ReadAllText(LOG));
        _app.Initialize();
    }

    [Fact]
    public void Osnap_untagged_arc_gives_points_line_on_tagged_layer_none()
    {
        // Here the layer is tagged, not the line, and that alone is enough to hide the line's
        // snaps.
        Db.AddLayer(new LayerTableRecord { Name = "POM", XData = Znak });
        var zwykla = Dodaj(new Arc(new Point3d(0, 0, 0), 2, 0, Math.PI / 2));
        var naWarstwie = Dodaj(new Line(new Point3d(0, 0, 0), new Point3d(0, 1, 0)) { Layer = "POM" });

        var pkt = Snap(E(zwykla));
        Assert.Equal(4, pkt.Length);
        Blisko(0, 0, pkt[3]);   // srodek luku
        Assert.Empty(Snap(E(naWarstwie)));
    }

    [Fact]
    public void Insert_matrix_match_mutes_only_when_every_insert_there_is_tagged_also_nested()
    {
        // Block B holds the line (0,0)-(1,0), and block R holds B at (1,0) rotated by 0.3. A
        // tagged insert of B sits at x 10. A tagged and an untagged insert of B share x 20. A
        // tagged insert of R sits at x 30 with rotation 1 and scale 2. Snaps are hidden only when
        // every insert with the same matrix is tagged, and for a nested insert the composed matrix
        // is what gets compared.
        var blok = Db.AddBlock(new BlockTableRecord { Name = "B" });
        var wnetrze = Dodaj(Odc(0, 0, 1, 0), blok: blok);
        var rama = Db.AddBlock(new BlockTableRecord { Name = "R" });
        var zagn = new BlockReference(new Point3d(1, 0, 0), blok) { Rotation = 0.3 };
        Dodaj(zagn, blok: rama);
        var oznaczona = new BlockReference(new Point3d(10, 0, 0), blok);
        var zwykla = new BlockReference(new Point3d(20, 0, 0), blok);
        var zwyklaTamSamo = new BlockReference(new Point3d(20, 0, 0), blok);
        var ramaOzn = new BlockReference(new Point3d(30, 0, 0), rama) { Rotation = 1, ScaleFactor = 2 };
        Dodaj(oznaczona, znak: true); Dodaj(zwykla); Dodaj(zwyklaTamSamo, znak: true); Dodaj(ramaOzn, znak: true);

        Assert.Empty(Snap(E(wnetrze), oznaczona.BlockTransform));
        // one untagged insert at the same matrix keeps snapping
        var pkt = Snap(E(wnetrze), zwykla.BlockTransform);
        // The line (0,0)-(1,0) moved by (20,0) gives endpoints (20,0) and (21,0).
        Blisko(20, 0, pkt[0]); Blisko(21, 0, pkt[1]);
        Assert.Empty(Snap(E(wnetrze), ramaOzn.BlockTransform * zagn.BlockTransform));
        // no insert at this matrix: snapping as usual
        Assert.Equal(3, Snap(E(wnetrze), Matrix3d.Displacement(new Vector3d(99, 0, 0))).Length);
    }

    [Fact]
    public void Trim_and_Extend_skip_tagged_boundary_only_while_command_runs()
    {
        // The tagged vertical line at x 10 crosses the target at (10,0) outside any command.
        // During TRIM the crossing is hidden, and once the command ends it is back.
        var g = Dodaj(Odc(10, -5, 10, 5), znak: true);
        var cel = Dodaj(Odc(0, 0, 20, 0));
        Blisko(10, 0, Przetnij(E(cel), E(g), Intersect.OnBothOperands).Single());
        Point3d[] wTrim = null!;
        _dok.RunCommand("_.TRIM", () => { _dok.Editor.SelectObjects(g); wTrim = Przetnij(E(cel), E(g), Intersect.OnBothOperands); });
        Assert.Empty(wTrim);
        Blisko(10, 0, Przetnij(E(cel), E(g), Intersect.OnBothOperands).Single());
    }

    [Fact]
    public void Extend_line_end_into_tagged_boundary_gets_nearest_real_picked_object_beyond()
    {
        var g = Dodaj(Odc(10, -5, 10, 5), znak: true);
        var blizsza = Dodaj(Odc(15, -5, 15, 5));
        var dalsza = Dodaj(Odc(18, -5, 18, 5));
        var zaPoczatkiem = Dodaj(Odc(-4, -5, -4, 5));
        var niewskazana = Dodaj(Odc(12, -5, 12, 5));
        var cel = Dodaj(Odc(0, 0, 5, 0));
        // The real boundaries are passed in the order 18, 15, -4, so choosing the nearest (15)
        // does not come from pick order.
        var wynik = Extend(cel, g, dalsza, blizsza, zaPoczatkiem);
        // from the tagged boundary only (15,0): not the farther line, not the unpicked one (12,0),
        // and the start end, which does not run into it, gets nothing (-4,0)
        Blisko(15, 0, wynik.Single());
    }

    [Fact]
    public void Extend_arc_ends_measure_beyond_in_angle_both_directions()
    {
        var g = Dodaj(Odc(10, -5, 10, 5), znak: true);
        var r = Dodaj(Odc(15, -10, 15, 10));
        // arc centre (0,-20) r 22 from 80 to 120 degrees: the start end runs clockwise into x=10
        var cel = Dodaj(new Arc(new Point3d(0, -20, 0), 22, 80 * Math.PI / 180, 120 * Math.PI / 180));
        // With only the tagged boundary picked, there is no real object to use instead, so the
        // result is empty.
        Assert.Empty(Extend(cel, g));
        // The circle meets x 15 at y = -20 + sqrt(484 - 225) = -20 + sqrt(259), about -3.91, which
        // is within the line's -10 to 10 span.
        Blisko(15, -20 + Math.Sqrt(22 * 22 - 15 * 15), Extend(cel, g, r).Single());
        // mirrored: the end end runs counter-clockwise into x=-10
        var g2 = Dodaj(Odc(-10, -5, -10, 5), znak: true);
        var r2 = Dodaj(Odc(-15, -10, -15, 10));
        // With the arc running from 60 to 100 degrees, the 100-degree end moves to negative x as
        // the angle grows and meets x -15 at the same y, about -3.91.
        var cel2 = Dodaj(new Arc(new Point3d(0, -20, 0), 22, 60 * Math.PI / 180, 100 * Math.PI / 180));
        Blisko(-15, -20 + Math.Sqrt(22 * 22 - 15 * 15), Extend(cel2, g2, r2)[0]);
    }

    [Fact]
    public void Extend_finds_real_object_inside_picked_insert_and_drops_tagged_insert_from_selection()
    {
        // Block SLUP holds a real line at x 0 and a tagged line at x -1. The untagged insert w1 at
        // x 20 therefore offers a real line at x 20, and its tagged copy at x 19 is skipped. The
        // tagged insert w2 at x 12 should be removed from the selection.
        var blok = Db.AddBlock(new BlockTableRecord { Name = "SLUP" });
        Dodaj(Odc(0, -5, 0, 5), blok: blok);
        Dodaj(Odc(-1, -5, -1, 5), znak: true, blok: blok);   // tagged inside the block: skipped
        var g = Dodaj(Odc(10, -5, 10, 5), znak: true);
        var w1 = Dodaj(new BlockReference(new Point3d(20, 0, 0), blok));
        var w2 = Dodaj(new BlockReference(new Point3d(12, 0, 0), blok), znak: true);
        var cel = Dodaj(Odc(0, 0, 5, 0));
        ObjectId[] zostaly = null!;
        Point3d[] wynik = null!;
        _dok.RunCommand("EXTEND", () =>
        {
            zostaly = _dok.Editor.SelectObjects(g, w2, w1);
            wynik = Przetnij(E(cel), E(g), Intersect.ExtendThis);
        });
        // The tagged line g stays selected, since the engine removes only tagged inserts. The
        // remaining ids keep their pick order.
        Assert.Equal(new[] { g, w1 }, zostaly);
        Blisko(20, 0, wynik.Single());
        // TRIM drops it too
        _dok.RunCommand("TRIM", () => zostaly = _dok.Editor.SelectObjects(w2, w1));
        Assert.Equal(new[] { w1 }, zostaly);
    }

    [Fact]
    public void Extend_polyline_ends_and_closed_curves()
    {
        var g = Dodaj(Odc(10, -5, 10, 5), znak: true);
        var r = Dodaj(Odc(15, -10, 15, 10));
        // The first segment bulges from (-3,0) to (0,2). The last segment runs from (5,2) to (7,3)
        // with slope 1/2. It runs into the tagged line x 10 and is given the real line x 15
        // instead: y = 3 + (15 - 7) × 0.5 = 7.
        var pl = new Polyline();
        pl.AddVertexAt(0, new Point2d(-3, 0), 0.4, 0, 0);
        pl.AddVertexAt(1, new Point2d(0, 2), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(5, 2), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(7, 3), 0, 0, 0);
        Blisko(15, 7, Extend(Dodaj(pl), g, r)[0]);
        var zamk = new Polyline { IsClosed = true };
        zamk.AddVertexAt(0, new Point2d(0, -3), 0, 0, 0);
        zamk.AddVertexAt(1, new Point2d(12, -3), 0, 0, 0);
        zamk.AddVertexAt(2, new Point2d(12, -4), 0, 0, 0);
        // closed: no free end, so nothing is substituted for the tagged boundary
        Assert.Empty(Extend(Dodaj(zamk), g, r));
    }
}
