/*
 * Adds two AutoCAD commands. DEAEC gathers AEC contour objects, either from all of model space or
 * from a user selection. It reads each object's vertices by sampling the curve or, failing that,
 * by exploding it, and thins the 2-D points with Douglas-Peucker at a fixed tolerance. It then
 * writes a lightweight polyline at the first vertex's elevation, copying the source's layer and
 * display properties and tagging it with XData holding the source handle. Every conversion shares
 * one transaction that is committed after the loop. DEAECSURFACE creates a Civil 3D TIN surface
 * from selected polylines used as contour data.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace DeAEC
{
    /// <summary>
    /// Both public methods are registered as commands by their attributes; the helpers are static
    /// and share no state beyond the SIMPLIFY_TOL constant.
    /// </summary>
    public class Commands
    {
        // Simplification tolerance in drawing units.
        private const double SIMPLIFY_TOL = 0.5;

        // ------------------------------------------------------------------
        // DEAEC  –  convert AEC contours to plain lightweight Polylines
        // ------------------------------------------------------------------
        [CommandMethod("DEAEC")]
        public void Aec2Pl()
        {
            var doc  = Application.DocumentManager.MdiActiveDocument;
            var db   = doc.Database;
            var ed   = doc.Editor;

            // --- scope ---
            var scope = new PromptKeywordOptions(
                "\nProcess [All contours/Select] <All>: ");
            scope.Keywords.Add("All");
            scope.Keywords.Add("Select");
            scope.Keywords.Default = "All";
            // Allowing a null reply lets the user press Enter to accept the default keyword.
            scope.AllowNone = true;

            var scopeRes = ed.GetKeywords(scope);
            if (scopeRes.Status != PromptStatus.OK) return;

            // Any result other than "Select", including the default, means every contour in model
            // space.
            bool useSelection = scopeRes.StringResult == "Select";

            // --- replace ---
            var replOpts = new PromptKeywordOptions(
                "\nAfter conversion [Replace/Keep] <Replace>: ");
            replOpts.Keywords.Add("Replace");
            replOpts.Keywords.Add("Keep");
            replOpts.Keywords.Default = "Replace";
            replOpts.AllowNone = true;

            var replRes = ed.GetKeywords(replOpts);
            if (replRes.Status != PromptStatus.OK) return;

            // Only an explicit "Keep" preserves the sources; otherwise each converted source is
            // erased.
            bool eraseOriginals = (replRes.StringResult != "Keep");

            // --- collect ---
            List<ObjectId> ids = useSelection
                ? PickContours(ed)
                : AllContours(db);

            // PickContours returns null when the selection is cancelled, so a cancel produces the
            // same message as an empty result.
            if (ids == null || ids.Count == 0)
            {
                ed.WriteMessage("\nNo AEC contour objects found.");
                return;
            }

            int converted = 0, skipped = 0;
            int vertsBefore = 0, vertsAfter = 0;

            // A single transaction covers all entities, and each entity's failure is caught inside
            // the loop. Earlier conversions therefore still commit when a later one fails.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                foreach (ObjectId id in ids)
                {
                    try
                    {
                        // The source is opened for write only when it will be erased, because
                        // Erase needs write access.
                        var ent = tr.GetObject(id, eraseOriginals ? OpenMode.ForWrite : OpenMode.ForRead) as Entity;
                        if (ent == null) { skipped++; continue; }

                        // ---- extract raw vertices ----
                        bool isClosed;
                        List<Point3d> rawPts = ExtractVertices(ent, out isClosed);

                        // A polyline needs at least two vertices, so shorter or null results are
                        // counted as skipped.
                        if (rawPts == null || rawPts.Count < 2)
                        {
                            skipped++;
                            continue;
                        }

                        // The lightweight polyline is planar, so only the first vertex's Z is kept
                        // and the Z values of all other vertices are dropped.
                        double elev = rawPts[0].Z;

                        // 2-D copy for simplification
                        var pts2d = new List<Point2d>(rawPts.Count);
                        foreach (Point3d p in rawPts)
                            pts2d.Add(new Point2d(p.X, p.Y));

                        // ---- simplify ----
                        var simplified = Simplify(pts2d, SIMPLIFY_TOL, isClosed);

                        // ---- build Polyline ----
                        var pl = new Polyline();
                        // Bulge and both widths are zero, so every segment is a straight line of
                        // default width.
                        for (int i = 0; i < simplified.Count; i++)
                            pl.AddVertexAt(i, simplified[i], 0, 0, 0);

                        pl.Closed    = isClosed;
                        pl.Elevation = elev;   // restore Z

                        // copy display properties from source
                        pl.Layer        = ent.Layer;
                        pl.Color        = ent.Color;
                        pl.Linetype     = ent.Linetype;
                        pl.LineWeight   = ent.LineWeight;
                        pl.LinetypeScale = ent.LinetypeScale;

                        // The polyline must be in the database before StampSource runs, because
                        // StampSource reaches the regapp table through pl.Database.
                        modelSpace.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);

                        // stamp XData so we know where it came from
                        StampSource(tr, pl, ent.Handle);

                        // Erasing happens only after the replacement is appended and stamped.
                        if (eraseOriginals)
                            ent.Erase();

                        converted++;
                        // Vertex totals count converted entities only, so skipped objects do not
                        // affect the percentage.
                        vertsBefore += rawPts.Count;
                        vertsAfter  += simplified.Count;
                    }
                    catch
                    {
                        skipped++;
                    }
                }

                tr.Commit();
            }

            // Example: 1000 vertices before and 250 after give 100*750/1000 = 75.0% removed; with
            // no conversions the value stays 0 to avoid dividing by zero.
            double pct = vertsBefore > 0
                ? 100.0 * (vertsBefore - vertsAfter) / vertsBefore
                : 0;

            ed.WriteMessage(
                $"\nDone. Converted {converted}, skipped {skipped}." +
                $"\nVertices: {vertsBefore} -> {vertsAfter} " +
                $"({pct:F1}% removed).");
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private static List<ObjectId> AllContours(Database db)
        {
            // Uses its own read-only transaction; the returned ObjectIds stay usable after it
            // commits.
            var result = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Each entry is tested by its runtime class name, so objects are never opened just
                // to be classified.
                foreach (ObjectId id in ms)
                    if (IsAecContour(id)) result.Add(id);
                tr.Commit();
            }
            return result;
        }

        /// <summary>
        /// Returns null on a cancelled selection; selected objects that are not AEC contours are
        /// dropped without a message.
        /// </summary>
        private static List<ObjectId> PickContours(Editor ed)
        {
            var res = ed.GetSelection();
            if (res.Status != PromptStatus.OK) return null;

            var list = new List<ObjectId>();
            foreach (SelectedObject so in res.Value)
                if (IsAecContour(so.ObjectId)) list.Add(so.ObjectId);
            return list;
        }

        /// <summary>
        /// True for any object whose class name contains both "Aec" and "Contour".
        /// </summary>
        private static bool IsAecContour(ObjectId id)
        {
            // ObjectClass gives the runtime class without opening the object. Both substrings must
            // appear, ignoring case and in any order.
            string cls = id.ObjectClass.Name;
            return cls.IndexOf("Contour", System.StringComparison.OrdinalIgnoreCase) >= 0
                && cls.IndexOf("Aec",     System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Return vertices sampled along the curve at unit parameter steps.
        /// If that fails, the entity is exploded and the vertices of its parts are collected.
        /// </summary>
        private static List<Point3d> ExtractVertices(Entity ent, out bool closed)
        {
            // closed stays false unless the curve path sets it, so entities that are not curves
            // are always treated as open.
            closed = false;
            var pts = new List<Point3d>();

            // Try to get a Curve for closed-ness + parameter range
            var curve = ent as Curve;
            if (curve != null)
            {
                try
                {
                    closed = curve.Closed;

                    double p0 = curve.StartParam;
                    double p1 = curve.EndParam;

                    // Walk from start to end
                    for (double p = p0; p < p1 - 1e-9; p += 1.0)
                        pts.Add(curve.GetPointAtParameter(p));

                    // Capture exact endpoint
                    var end = curve.GetPointAtParameter(p1);
                    // The end point is appended only when it differs from the last sample, so the
                    // final vertex is not duplicated.
                    if (pts.Count == 0 || !pts[pts.Count - 1].IsEqualTo(end))
                        pts.Add(end);

                    // Fewer than two samples falls through to the explode path instead of
                    // returning.
                    if (pts.Count >= 2) return pts;
                }
                catch
                {
                    // Partial samples are discarded so they are not mixed with the exploded
                    // vertices.
                    pts.Clear();
                }
            }

            // Explode into sub-curves and harvest their vertices
            using (var exploded = new DBObjectCollection())
            {
                try
                {
                    // If the entity cannot be exploded, the caller receives null and counts it as
                    // skipped.
                    ent.Explode(exploded);
                }
                catch
                {
                    return null;
                }

                // Parts are appended in collection order. Polylines contribute every vertex
                // without checking for duplicates, and other curves contribute only their start
                // and end points. A start point equal to the previous last point is not repeated,
                // so arcs become single chords.
                foreach (DBObject sub in exploded)
                {
                    var pl = sub as Polyline;
                    if (pl != null)
                    {
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                            pts.Add(pl.GetPoint3dAt(i));
                    }
                    else
                    {
                        var c = sub as Curve;
                        if (c != null)
                        {
                            if (pts.Count == 0)
                                pts.Add(c.StartPoint);
                            else
                            {
                                var last = pts[pts.Count - 1];
                                if (!last.IsEqualTo(c.StartPoint))
                                    pts.Add(c.StartPoint);
                            }
                            pts.Add(c.EndPoint);
                        }
                    }
                    // Exploded parts are never added to the database, so each one is disposed
                    // here, including parts that are not curves.
                    sub.Dispose();
                }
            }

            // May be empty when the explode produced no curves; the caller treats that as skipped.
            return pts;
        }

        private static void StampSource(Transaction tr, Entity pl, Handle src)
        {
            // The table is opened for read and upgraded only when the DEAEC application name is
            // missing, because XData can only use a registered application name.
            var regTable = (RegAppTable)tr.GetObject(
                pl.Database.RegAppTableId, OpenMode.ForRead);

            if (!regTable.Has("DEAEC"))
            {
                regTable.UpgradeOpen();
                var rr = new RegAppTableRecord { Name = "DEAEC" };
                regTable.Add(rr);
                tr.AddNewlyCreatedDBObject(rr, true);
            }

            // The first value names the registered application, and the string records the source
            // handle after "src=".
            pl.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "DEAEC"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "src=" + src.ToString()));
        }

        // ------------------------------------------------------------------
        // Douglas-Peucker simplification (2-D, preserves closed loops)
        // ------------------------------------------------------------------

        private static List<Point2d> Simplify(List<Point2d> pts, double eps, bool closed)
        {
            // With fewer than three points nothing can be removed; a new list is returned so the
            // caller never shares the input.
            if (pts.Count < 3)
                return new List<Point2d>(pts);

            if (closed)
            {
                // For closed loops: split at the vertex farthest from the start,
                // simplify both halves as open curves, then join them.
                int sp = FarthestFrom(pts, 0);
                var open = pts.GetRange(0, sp + 1);
                var tail = pts.GetRange(sp, pts.Count - sp);
                tail.Add(pts[0]); // close the loop

                var simpleOpen = Dp(open, eps);
                var simpleTail = Dp(tail, eps);

                // simpleTail begins with the split vertex and ends with the start, which
                // simpleOpen already holds, so only its interior points are appended.
                var result = new List<Point2d>(simpleOpen);
                // skip first and last of simpleTail (already in simpleOpen)
                for (int i = 1; i < simpleTail.Count - 1; i++)
                    result.Add(simpleTail[i]);

                return result;
            }
            else
            {
                return Dp(pts, eps);
            }
        }

        /// <summary>
        /// Uses Euclidean distance. The strict comparison means the first of several equally
        /// distant points wins, and best starts at -1 so even an all-zero distance set selects an
        /// index.
        /// </summary>
        private static int FarthestFrom(List<Point2d> pts, int from)
        {
            double best = -1;
            int idx = from;
            for (int i = 0; i < pts.Count; i++)
            {
                double d = pts[from].GetDistanceTo(pts[i]);
                if (d > best) { best = d; idx = i; }
            }
            return idx;
        }

        /// <summary>
        /// Iterative Douglas-Peucker using an explicit stack of index ranges. Both ends are always
        /// kept, and the output keeps the original point order.
        /// </summary>
        private static List<Point2d> Dp(List<Point2d> pts, double eps)
        {
            int n = pts.Count;
            if (n < 3) return new List<Point2d>(pts);

            var keep = new bool[n];
            keep[0] = keep[n - 1] = true;

            var stack = new Stack<int[]>();
            stack.Push(new[] { 0, n - 1 });

            while (stack.Count > 0)
            {
                var seg  = stack.Pop();
                int lo   = seg[0], hi = seg[1];
                // max starts at 0, so points lying exactly on the chord are never chosen, and idx
                // stays -1 for a range with no interior points.
                double max = 0; int idx = -1;

                for (int i = lo + 1; i < hi; i++)
                {
                    double d = PerpDist(pts[i], pts[lo], pts[hi]);
                    if (d > max) { max = d; idx = i; }
                }

                // A range is split only when its worst point deviates strictly more than eps. With
                // eps 0.5, a point 0.6 off the chord is kept and one 0.4 off is dropped.
                if (idx != -1 && max > eps)
                {
                    keep[idx] = true;
                    stack.Push(new[] { lo, idx });
                    stack.Push(new[] { idx, hi });
                }
            }

            var result = new List<Point2d>();
            for (int i = 0; i < n; i++)
                if (keep[i]) result.Add(pts[i]);
            return result;
        }

        /// <summary>
        /// Returns the distance from p to the infinite line through a and b, computed as the cross
        /// product divided by the chord length. Example: a=(0,0), b=(10,0), p=(5,3) gives |10*(0-3)
        /// - (0-5)*0| / 10 = 3.
        /// </summary>
        private static double PerpDist(Point2d p, Point2d a, Point2d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // When a and b coincide there is no line, so the plain distance from p to a is used
            // instead.
            if (len < 1e-12)
            {
                double ex = p.X - a.X, ey = p.Y - a.Y;
                return Math.Sqrt(ex * ex + ey * ey);
            }
            return Math.Abs(dx * (a.Y - p.Y) - (a.X - p.X) * dy) / len;
        }
        
        [CommandMethod("DEAECSURFACE")]
        public void BuildSurface()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // prompt user to pick entities
            var filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Operator, "<OR"),
                new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                new TypedValue((int)DxfCode.Start, "POLYLINE"),
                new TypedValue((int)DxfCode.Operator, "OR>")
            });
            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect contour polylines: "
            };
            var selRes = ed.GetSelection(opts, filter);
            if (selRes.Status != PromptStatus.OK)
                return;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // create surface
                var surfaceId = Autodesk.Civil.DatabaseServices.TinSurface.Create(db, "FROM_PLINES");
                var tin = (Autodesk.Civil.DatabaseServices.TinSurface)tr.GetObject(surfaceId, OpenMode.ForWrite);

                // convert selection into ObjectIdCollection
                var ids = new ObjectIdCollection();
                // Every selected polyline is passed on, not just the ones stamped by DEAEC.
                foreach (SelectedObject so in selRes.Value)
                    ids.Add(so.ObjectId);

                // parameters: mid-ordinate distance, maximum distance, weeding distance, weeding angle
                double weedingDistance = 1.0;
                // 4 degrees expressed in radians, since the call takes the weeding angle in
                // radians.
                double weedingAngle = Math.PI / 45.0;  // 4 degrees
                // The distance values are fixed in drawing units; 1e6 is large enough to leave the
                // maximum distance effectively unlimited for typical drawings.
                double maximumDistance = 1e6;
                double midOrdinateDistance = 1.0;
                tin.ContoursDefinition.AddContours(ids, midOrdinateDistance, maximumDistance, weedingDistance, weedingAngle);

                tr.Commit();
                // The count reports how many polylines were selected, not how many the surface
                // accepted.
                ed.WriteMessage($"\nSurface 'FROM_PLINES' built from {ids.Count} contours.");
            }
        }
    }
}
