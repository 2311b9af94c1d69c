/*
 * Drives DeAEC's Commands against the in-memory stub drawing. Each test appends entities with Add,
 * runs a command through Run with the editor's answers as one string of lines, then checks model
 * space and the editor's text. Converted polylines are traced to their sources by XData, whose
 * second value is src= plus the source's hex handle. xUnit makes a new instance per test, so each
 * gets its own Database and output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using DeAEC;
using Xunit;

public class CommandsTests
{
    private readonly Database db = new Database();
    private readonly StringWriter output = new StringWriter();

    /// <summary>
    /// xy holds x,y pairs appended in order. Closed is set and the entity is put in model space
    /// afterwards, so layer, elevation and look from the caller's initializer are kept.
    /// </summary>
    private Polyline Add(Polyline pl, bool closed, params double[] xy)
    {
        using (var tr = db.TransactionManager.StartTransaction())
        {
            for (var i = 0; i < xy.Length; i += 2)
                pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            pl.Closed = closed;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            tr.Commit();
        }
        return pl;
    }

    // Runs a command as the host does: the drawing is active, the editor answers from the input.
    private void Run(Action<Commands> command, string input)
    {
        // Each call gets an editor reading input from its start, while output accumulates across
        // calls, which is why later checks use EndsWith or Contains.
        Application.DocumentManager.MdiActiveDocument = new Document(db, new Editor(new StringReader(input), output));
        command(new Commands());
    }

    private List<Entity> ModelSpace()
    {
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Erased entities are left out by the enumerator, so counts below exclude replaced
            // originals.
            return ms.Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }
    }

    private Polyline ConvertedFrom(Entity source)
    {
        return ModelSpace().OfType<Polyline>().SingleOrDefault(
            p => p.XData != null && (string)p.XData.AsArray()[1].Value == "src=" + source.Handle);
    }

    private static double[] Vertices(Polyline pl)
    {
        return Enumerable.Range(0, pl.NumberOfVertices)
            .Select(pl.GetPoint3dAt).SelectMany(p => new[] { p.X, p.Y }).ToArray();
    }

    [Fact]
    public void DeaecAllReplaceThinsContoursAndKeepsTheirLook()
    {
        var color = Color.FromColorIndex(ColorMethod.ByAci, 3);
        var open = Add(new AecContour { Elevation = 100, Layer = "C-TOPO", Color = color, Linetype = "DASHED",
            LineWeight = LineWeight.LineWeight035, LinetypeScale = 2.5 },
            false, 0, 0, 1, 0.2, 2, -0.2, 3, 0, 3.5, 4, 4, 0, 5, 0.3, 6, -0.1, 7, 0);
        var closed = Add(new AecContour { Elevation = 101 }, true, 0, 0, 5, 0.1, 10, 0, 10, 10, 0, 10);
        var plain = Add(new Polyline(), false, 0, 0, 1, 0.2, 2, 0);

        // Two empty answers take the default of the command's first two keyword prompts, which
        // this test's name calls converting all contours and replacing them.
        Run(c => c.Aec2Pl(), "\n\n");

        var fromOpen = ConvertedFrom(open);
        // Small wiggles are dropped while the peak at (3.5, 4) and its base points (3, 0) and (4,
        // 0) survive; the closed contour loses (5, 0.1).
        Assert.Equal(new double[] { 0, 0, 3, 0, 3.5, 4, 4, 0, 7, 0 }, Vertices(fromOpen));
        Assert.False(fromOpen.Closed);
        Assert.Equal(100, fromOpen.Elevation);
        Assert.Equal("C-TOPO", fromOpen.Layer);
        Assert.Same(color, fromOpen.Color);
        Assert.Equal("DASHED", fromOpen.Linetype);
        Assert.Equal(LineWeight.LineWeight035, fromOpen.LineWeight);
        Assert.Equal(2.5, fromOpen.LinetypeScale);
        Assert.Equal(new object[] { "DEAEC", "src=" + open.Handle }, fromOpen.XData.AsArray().Select(v => v.Value));

        var fromClosed = ConvertedFrom(closed);
        Assert.Equal(new double[] { 0, 0, 10, 0, 10, 10, 0, 10 }, Vertices(fromClosed));
        Assert.True(fromClosed.Closed);
        Assert.Equal(101, fromClosed.Elevation);

        Assert.True(open.IsErased && closed.IsErased);
        Assert.False(plain.IsErased);
        Assert.Null(plain.XData);
        // Two converted polylines remain plus the untouched plain one; 40.0% in the message is (15
        // - 9) / 15.
        Assert.Equal(3, ModelSpace().Count);
        Assert.EndsWith("\nDone. Converted 2, skipped 0.\nVertices: 15 -> 9 (40.0% removed).", output.ToString());
    }

    [Fact]
    public void DeaecSelectKeepConvertsOnlyPickedContours()
    {
        var picked = Add(new AecContour(), false, 0, 0, 1, 0.1, 2, 0);
        var other = Add(new AecContour(), false, 0, 5, 2, 5);
        var plain = Add(new Polyline(), false, 0, 9, 2, 9);

        // s and k pick other keywords. The plain polyline's typed handle is not converted, and the
        // kept originals make four entities.
        Run(c => c.Aec2Pl(), $"s\nk\n{picked.Handle} {plain.Handle}\n");

        Assert.Equal(new double[] { 0, 0, 2, 0 }, Vertices(ConvertedFrom(picked)));
        Assert.Null(ConvertedFrom(other));
        Assert.Null(ConvertedFrom(plain));
        Assert.False(picked.IsErased || other.IsErased);
        Assert.Equal(4, ModelSpace().Count);
    }

    [Fact]
    public void DeaecErrorPaths()
    {
        Add(new Polyline(), false, 0, 0, 1, 1);
        Run(c => c.Aec2Pl(), "\n\n");
        Assert.EndsWith("No AEC contour objects found.", output.ToString());
        Assert.Single(ModelSpace());

        var contour = Add(new AecContour(), false, 0, 0, 1, 1);
        // Only one answer is given, so the second prompt reads end of input, which the stub editor
        // reports as Cancel, and nothing is converted.
        Run(c => c.Aec2Pl(), "\n");
        Assert.False(contour.IsErased);
        Assert.Equal(2, ModelSpace().Count);

        // The two skipped are a closed contour with no vertices and one on a locked layer, which
        // the stub refuses to open for write.
        var empty = Add(new AecContour(), true);
        var locked = Add(new AecContour { Layer = "L" }, false, 0, 0, 1, 1);
        db.LockedLayers.Add("L");
        Run(c => c.Aec2Pl(), "\n\n");
        Assert.NotNull(ConvertedFrom(contour));
        Assert.Null(ConvertedFrom(locked));
        Assert.False(empty.IsErased);
        Assert.Contains("Converted 1, skipped 2.", output.ToString());
    }

    [Fact]
    public void DeaecSurfaceBuildsFromPolylinesOnly()
    {
        var a = Add(new Polyline(), false, 0, 0, 5, 0);
        var b = Add(new Polyline(), false, 0, 5, 5, 5);
        var contour = Add(new AecContour(), false, 0, 9, 5, 9);

        Run(c => c.BuildSurface(), $"{a.Handle} {b.Handle} {contour.Handle}\n");

        var tin = ModelSpace().OfType<TinSurface>().Single();
        Assert.Equal("FROM_PLINES", tin.Name);
        var definition = tin.ContoursDefinition;
        // The AecContour's handle was typed too, but only the two plain polylines enter the
        // definition.
        Assert.Equal(new[] { a.Handle, b.Handle }, definition.Contours.Select(id => id.Handle));
        Assert.Equal(new[] { 1.0, 1e6, 1.0, Math.PI / 45 },
            new[] { definition.MidOrdinateDistance, definition.MaximumDistance, definition.WeedingDistance, definition.WeedingAngle });
        Assert.EndsWith("built from 2 contours.", output.ToString());
    }

    [Fact]
    public void DeaecSurfaceEmptySelectionBuildsNothing()
    {
        Add(new AecContour(), false, 0, 0, 5, 0);

        // An empty line selects nothing, so the stub returns Error and no surface is made.
        Run(c => c.BuildSurface(), "\n");

        Assert.Empty(ModelSpace().OfType<TinSurface>());
    }
}
