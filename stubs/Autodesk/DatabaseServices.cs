// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): only what DeAEC calls, on an in-memory drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum DxfCode { Operator = -4, Start = 0, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001 }

    public enum LineWeight { ByLayer = -1, LineWeight035 = 35 }

    public class Database
    {
        private readonly List<DBObject> objects = new List<DBObject>();

        public Database()
        {
            ModelSpaceId = Add(new BlockTableRecord());
            RegAppTableId = Add(new RegAppTable());
        }

        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public ObjectId RegAppTableId { get; }
        public HashSet<string> LockedLayers { get; } = new HashSet<string>();
        internal ObjectId ModelSpaceId { get; }

        internal ObjectId Add(DBObject obj)
        {
            objects.Add(obj);
            obj.Database = this;
            obj.Handle = new Handle(objects.Count);
            obj.ObjectId = new ObjectId(obj);
            return obj.ObjectId;
        }

        internal DBObject Find(long handle)
        {
            return handle >= 1 && handle <= objects.Count ? objects[(int)handle - 1] : null;
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) { return db.ModelSpaceId; }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() { return new Transaction(); }
    }

    // Objects live in memory: a transaction opens them as they are and has nothing to undo.
    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            // AutoCAD reports both failures as Autodesk.AutoCAD.Runtime.Exception (eNullObjectId,
            // eOnLockedLayer). This stub throws ArgumentException and InvalidOperationException
            // instead.
            var obj = id.Object ?? throw new ArgumentException("Null object id.");
            if (mode == OpenMode.ForWrite && obj is Entity ent && obj.Database.LockedLayers.Contains(ent.Layer))
                throw new InvalidOperationException("eOnLockedLayer");
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }

    public struct Handle
    {
        public Handle(long value) { Value = value; }

        public long Value { get; }

        public override string ToString() { return Value.ToString("X"); }
    }

    public class RXClass
    {
        public RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }

        public string Name { get; }
        public string DxfName { get; }
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }

        internal DBObject Object { get; }
        public Handle Handle => Object.Handle;
        public RXClass ObjectClass => Object.Class;
    }

    public class ObjectIdCollection : Collection<ObjectId> { }

    public class DBObjectCollection : Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer
    {
        private readonly TypedValue[] values;

        public ResultBuffer(params TypedValue[] values) { this.values = values; }

        public TypedValue[] AsArray() { return (TypedValue[])values.Clone(); }
    }

    public abstract class DBObject : IDisposable
    {
        private ResultBuffer xData;

        public ObjectId ObjectId { get; internal set; }
        public Handle Handle { get; internal set; }
        public Database Database { get; internal set; }
        public bool IsErased { get; private set; }
        internal virtual RXClass Class => new RXClass("AcDb" + GetType().Name, GetType().Name.ToUpperInvariant());

        // XData must name an application registered in the drawing's RegAppTable.
        public ResultBuffer XData
        {
            get { return xData; }
            set
            {
                // The first value is taken as the application name whatever its type code, and an
                // unknown name throws InvalidOperationException. AutoCAD wants group code 1001
                // there and reports eRegappIdNotFound.
                var app = (string)value.AsArray()[0].Value;
                if (!((RegAppTable)Database.RegAppTableId.Object).Has(app))
                    throw new InvalidOperationException("Application " + app + " is not registered.");
                xData = value;
            }
        }

        public void Erase() { IsErased = true; }
        /// <summary>
        /// Does nothing, and no locked-layer check is made. In AutoCAD, UpgradeOpen on an entity on
        /// a locked layer throws eOnLockedLayer.
        /// </summary>
        public void UpgradeOpen() { }
        public void Dispose() { }
    }

    public class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Linetype { get; set; } = "ByLayer";
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public double LinetypeScale { get; set; } = 1.0;

        public virtual void Explode(DBObjectCollection entitySet)
        {
            // Every entity but AecContour throws here, whereas AutoCAD explodes a Polyline into
            // lines and arcs.
            throw new InvalidOperationException(Class.Name + " cannot be exploded here.");
        }
    }

    public abstract class Curve : Entity
    {
        public abstract bool Closed { get; set; }
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public Point3d StartPoint => GetPointAtParameter(StartParam);
        public Point3d EndPoint => GetPointAtParameter(EndParam);

        public abstract Point3d GetPointAtParameter(double value);
    }

    // Vertex i is at parameter i; a closed polyline's last segment runs back to vertex 0.
    public class Polyline : Curve
    {
        private readonly List<Point2d> vertices = new List<Point2d>();

        public override bool Closed { get; set; }
        public double Elevation { get; set; }
        public int NumberOfVertices => vertices.Count;
        public override double StartParam => 0;
        public override double EndParam => Closed ? vertices.Count : vertices.Count - 1;
        internal override RXClass Class => new RXClass("AcDbPolyline", "LWPOLYLINE");

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            // Bulge and widths are dropped, so every segment is straight; AutoCAD keeps them per
            // vertex.
            vertices.Insert(index, pt);
        }

        public Point3d GetPoint3dAt(int index)
        {
            return new Point3d(vertices[index].X, vertices[index].Y, Elevation);
        }

        public override Point3d GetPointAtParameter(double value)
        {
            if (vertices.Count == 0 || value < StartParam || value > EndParam)
                throw new ArgumentOutOfRangeException(nameof(value));
            var i = (int)Math.Floor(value);
            var a = GetPoint3dAt(i % vertices.Count);
            var b = GetPoint3dAt((i + 1) % vertices.Count);
            var t = value - i;
            return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, Elevation);
        }
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<Entity> entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(entity);
            return Database.Add(entity);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (var entity in entities.ToArray())
                if (!entity.IsErased) yield return entity.ObjectId;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class RegAppTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class RegAppTable : DBObject
    {
        private readonly List<RegAppTableRecord> records = new List<RegAppTableRecord>();

        public bool Has(string name)
        {
            return records.Exists(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public ObjectId Add(RegAppTableRecord record)
        {
            // A repeated name is accepted here; AutoCAD rejects it with eDuplicateRecordName.
            records.Add(record);
            return Database.Add(record);
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByAci = 195 }

    public class Color
    {
        public short ColorIndex { get; private set; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            // The colour method is ignored and only the index is kept, unlike AutoCAD's Color,
            // which records both.
            return new Color { ColorIndex = colorIndex };
        }
    }
}
