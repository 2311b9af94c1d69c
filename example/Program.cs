// Does AutoCAD's part for DeAEC: opens a drawing, loads the commands as NETLOAD does and runs those typed on standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

// Invariant culture makes double.Parse read coordinates with a dot and makes List print them the
// same way on any machine.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

// Drawing: one entity a line, "AecContour|Polyline LAYER ELEVATION open|closed x,y x,y ...".
var db = new Database();
using (var tr = db.TransactionManager.StartTransaction())
{
    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
    foreach (var line in File.ReadAllLines(args[0]))
    {
        var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # are skipped.
        if (f.Length == 0 || f[0].StartsWith("#")) continue;
        // Only the exact word AecContour gives a contour. Any other word gives a plain Polyline,
        // and any fourth field but closed leaves it open.
        var pl = f[0] == "AecContour" ? new AecContour() : new Polyline();
        pl.Layer = f[1];
        pl.Elevation = double.Parse(f[2]);
        pl.Closed = f[3] == "closed";
        for (var i = 4; i < f.Length; i++)
        {
            var xy = f[i].Split(',');
            // "Polyline 0 100 open 0,0 1,2" gives vertices (0,0) and (1,2), at elevation 100 on
            // layer 0.
            pl.AddVertexAt(i - 4, new Point2d(double.Parse(xy[0]), double.Parse(xy[1])), 0, 0, 0);
        }
        ms.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
    }
    tr.Commit();
}
// Commands reach the drawing through MdiActiveDocument. Its editor reads the same standard input
// as the loop below, so a command's prompts take the lines after its name.
Application.DocumentManager.MdiActiveDocument = new Document(db, new Editor(Console.In, Console.Out));

// Public methods with CommandMethod in any DeAEC type are keyed by their upper-cased global name,
// and a repeated name makes ToDictionary throw.
var commands = Assembly.Load("DeAEC").GetTypes().SelectMany(t => t.GetMethods())
    .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
    .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName.ToUpperInvariant());

List(db);
string name;
while ((name = Console.ReadLine()) != null)
{
    // Each call gets a new instance of the declaring type and no arguments.
    if (commands.TryGetValue(name.Trim().ToUpperInvariant(), out var command))
        command.Invoke(Activator.CreateInstance(command.DeclaringType), null);
    else
        Console.Write($"\nUnknown command \"{name}\".");
}
List(db);

// Prints each entity with its hex handle, class name and layer, then polyline state and vertices,
// surface contours and settings, and XData values. It runs before and after the commands to show
// what changed.
static void List(Database db)
{
    Console.WriteLine("\n--- drawing ---");
    using (var tr = db.TransactionManager.StartTransaction())
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
            var text = $"{ent.Handle} {id.ObjectClass.Name} {ent.Layer}";
            if (ent is Polyline pl)
            {
                text += $" {(pl.Closed ? "closed" : "open")} {pl.Elevation}";
                for (var i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint3dAt(i);
                    text += $" {p.X},{p.Y}";
                }
            }
            if (ent is TinSurface tin)
            {
                var d = tin.ContoursDefinition;
                text += $" {tin.Name} contours {string.Join(" ", d.Contours.Select(c => c.Handle))}" +
                    $" mid-ordinate {d.MidOrdinateDistance} maximum {d.MaximumDistance}" +
                    $" weeding {d.WeedingDistance} angle {d.WeedingAngle}";
            }
            if (ent.XData != null)
                text += " xdata " + string.Join(" ", ent.XData.AsArray().Select(v => v.Value));
            Console.WriteLine(text);
        }
        tr.Commit();
    }
}
