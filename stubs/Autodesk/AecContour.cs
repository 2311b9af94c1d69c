// Stand-in for Land Desktop's AEC contour object as its object enabler shows it to AutoCAD.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class AecContour : Polyline
    {
        internal override RXClass Class => new RXClass("AecDbContour", "AEC_CONTOUR");

        // Exploded, it gives a plain Polyline with its vertices.
        public override void Explode(DBObjectCollection entitySet)
        {
            var pl = new Polyline { Closed = Closed, Elevation = Elevation };
            for (var i = 0; i < NumberOfVertices; i++)
            {
                var p = GetPoint3dAt(i);
                pl.AddVertexAt(i, new Point2d(p.X, p.Y), 0, 0, 0);
            }
            entitySet.Add(pl);
        }
    }
}
