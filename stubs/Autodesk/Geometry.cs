// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): only what DeAEC calls.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }

        public double GetDistanceTo(Point2d point)
        {
            return Math.Sqrt((point.X - X) * (point.X - X) + (point.Y - Y) * (point.Y - Y));
        }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public bool IsEqualTo(Point3d point)
        {
            var dx = point.X - X;
            var dy = point.Y - Y;
            var dz = point.Z - Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) <= 1e-10;
        }
    }
}
