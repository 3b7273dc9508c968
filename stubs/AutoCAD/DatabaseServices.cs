// Stand-in for the host's .NET API (Autodesk.AutoCAD.DatabaseServices): a plain replacement that
// lets the plug-ins build and run outside the CAD host. It is not AutoCAD. One drawing database
// holds every object; a transaction keeps or undoes what was changed while it was open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Keeps one in-memory drawing. Database lists every object and gives each new one the next
    /// handle, ObjectId simply wraps the object itself, and BlockTableRecord holds model space's
    /// entities in the order they were appended. A Transaction snapshots every object with Copy
    /// when it starts; Abort, or Dispose without Commit, writes each snapshot back field by field
    /// through reflection and drops the objects added since, which is why each Copy override
    /// duplicates its lists. The three polylines store their vertices differently but work out
    /// points, lengths and reversal through Path.
    /// </summary>
    public enum OpenMode { ForRead, ForWrite }

    public enum SegmentType { Line, Arc, Coincident, Point }

    public struct Handle
    {
        internal Handle(long value) { Value = value; }

        public long Value { get; private set; }

        /// <summary>
        /// Prints the handle in decimal, unlike AutoCAD, whose Handle.ToString gives hexadecimal.
        /// </summary>
        public override string ToString() { return Value.ToString(); }
    }

    public struct ObjectId
    {
        internal readonly DBObject _object;

        internal ObjectId(DBObject obj) { _object = obj; }

        public static readonly ObjectId Null = new ObjectId();

        public Handle Handle { get { return new Handle(_object == null ? 0 : _object._handle); } }

        public static bool operator ==(ObjectId a, ObjectId b) { return a._object == b._object; }
        public static bool operator !=(ObjectId a, ObjectId b) { return a._object != b._object; }
        public override bool Equals(object obj) { return obj is ObjectId && this == (ObjectId)obj; }
        public override int GetHashCode() { return (int)Handle.Value; }
    }

    public sealed class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>The host's per-user registry key below HKEY_CURRENT_USER.</summary>
        public string UserRegistryProductRootKey { get { return @"Software\Autodesk\AutoCAD\R22.0\ACAD-1001:409"; } }
    }

    public sealed class Database
    {
        internal readonly List<DBObject> _objects = new List<DBObject>();
        readonly BlockTableRecord _modelSpace = new BlockTableRecord();
        long _nextHandle = 1;

        internal Database()
        {
            _modelSpace._database = this;
            _objects.Add(_modelSpace);
            TransactionManager = new TransactionManager(this);
        }

        public ObjectId CurrentSpaceId { get { return _modelSpace.ObjectId; } }
        public TransactionManager TransactionManager { get; }

        internal void Add(DBObject obj, ObjectId ownerId)
        {
            obj._database = this;
            obj._handle = _nextHandle++;
            obj._ownerId = ownerId;
            _objects.Add(obj);
        }
    }

    public sealed class TransactionManager
    {
        readonly Database _database;

        internal TransactionManager(Database database) { _database = database; }

        public Transaction StartTransaction() { return new Transaction(_database); }
    }

    /// <summary>
    /// Saves the state of every object when it starts. Commit keeps the changes; Abort, or Dispose
    /// without Commit, puts the saved state back and erases the objects added since.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        readonly Database _database;
        readonly int _count;
        readonly Dictionary<DBObject, DBObject> _saved;
        bool _ended;

        internal Transaction(Database database)
        {
            _database = database;
            _count = database._objects.Count;
            _saved = database._objects.ToDictionary(o => o, o => o.Copy());
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false); }

        /// <summary>
        /// The open mode is ignored. With openErased false, an erased object gives null here, where
        /// AutoCAD throws eWasErased.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id._object == null) throw new ArgumentException("eNullObjectId");
            return id._object.IsErased && !openErased ? null : id._object;
        }

        /// <summary>
        /// Does nothing here, whereas AutoCAD adds the object to the transaction, which then closes
        /// it when the transaction ends.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() { _ended = true; }

        public void Abort()
        {
            if (_ended) return;
            _ended = true;
            foreach (KeyValuePair<DBObject, DBObject> saved in _saved) saved.Key.Restore(saved.Value);
            foreach (DBObject added in _database._objects.Skip(_count)) added.Erase();
            _database._objects.RemoveRange(_count, _database._objects.Count - _count);
        }

        public void Dispose() { Abort(); }
    }

    public abstract class DBObject : IDisposable
    {
        internal Database _database;
        internal long _handle;
        internal ObjectId _ownerId;
        bool _erased;

        public ObjectId ObjectId { get { return _database == null ? ObjectId.Null : new ObjectId(this); } }
        public ObjectId OwnerId { get { return _ownerId; } }
        public bool IsErased { get { return _erased; } }

        public void Erase() { Erase(true); }
        /// <summary>
        /// Erases without checking the open mode, whereas AutoCAD throws eNotOpenForWrite for an
        /// object opened for read.
        /// </summary>
        public void Erase(bool erasing) { _erased = erasing; }
        /// <summary>
        /// Does nothing here, since no open mode is kept, whereas AutoCAD switches the object to
        /// write.
        /// </summary>
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }
        public void Dispose() { }

        internal virtual DBObject Copy() { return (DBObject)MemberwiseClone(); }

        internal void Restore(DBObject saved)
        {
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(saved));
        }
    }

    public class BlockTableRecord : DBObject, IEnumerable
    {
        List<Entity> _entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            _database.Add(entity, ObjectId);
            _entities.Add(entity);
            return entity.ObjectId;
        }

        public IEnumerator GetEnumerator() { return _entities.Select(e => e.ObjectId).ToList().GetEnumerator(); }

        internal override DBObject Copy()
        {
            BlockTableRecord copy = (BlockTableRecord)base.Copy();
            copy._entities = new List<Entity>(_entities);
            return copy;
        }
    }

    public abstract class Entity : DBObject
    {
        string _layer = "0";
        int _colorIndex = 256;

        /// <summary>
        /// Any name is accepted here, whereas AutoCAD throws eKeyNotFound for a layer the drawing
        /// does not have.
        /// </summary>
        public string Layer { get { return _layer; } set { _layer = value; } }
        public int ColorIndex { get { return _colorIndex; } set { _colorIndex = value; } }

        /// <summary>
        /// Always sets layer "0" and colour 256 here, whereas AutoCAD takes the database's current
        /// layer and colour.
        /// </summary>
        public void SetDatabaseDefaults() { _layer = "0"; _colorIndex = 256; }

        public void SetPropertiesFrom(Entity entity) { _layer = entity._layer; _colorIndex = entity._colorIndex; }
    }

    public abstract class Curve : Entity
    {
        public virtual double StartParam { get { return 0.0; } }
        public abstract double EndParam { get; }
        public virtual Point3d StartPoint { get { return GetPointAtParameter(StartParam); } }
        public virtual Point3d EndPoint { get { return GetPointAtParameter(EndParam); } }

        public abstract Point3d GetPointAtParameter(double value);
        public abstract double GetDistanceAtParameter(double value);

        /// <summary>The plug-ins reverse lines and polylines only.</summary>
        public virtual void ReverseCurve() { throw new NotSupportedException(); }
    }

    /// <summary>Parameters run over the line's length, from 0 at the start point.</summary>
    public class Line : Curve
    {
        Point3d _start, _end;

        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }

        public override Point3d StartPoint { get { return _start; } }
        public override Point3d EndPoint { get { return _end; } }
        public override double EndParam { get { return _start.DistanceTo(_end); } }

        public override Point3d GetPointAtParameter(double value)
        {
            return value >= EndParam ? _end : _start + (_end - _start) * (Math.Max(value, 0.0) / EndParam);
        }

        public override double GetDistanceAtParameter(double value) { return value; }

        public override void ReverseCurve() { Point3d start = _start; _start = _end; _end = start; }
    }

    /// <summary>
    /// Parameters are angles about Normal from the plane's X axis; the arc runs counter-clockwise
    /// from StartAngle, so EndParam lies above StartParam.
    /// </summary>
    public class Arc : Curve
    {
        readonly Point3d _center;
        readonly Vector3d _normal;
        readonly double _radius, _startAngle, _endAngle;

        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            _center = center;
            _normal = normal;
            _radius = radius;
            _startAngle = Angle(startAngle);
            _endAngle = Angle(endAngle);
        }

        static double Angle(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

        public Point3d Center { get { return _center; } }
        public double Radius { get { return _radius; } }
        public double StartAngle { get { return _startAngle; } }
        public double EndAngle { get { return _endAngle; } }
        public override double StartParam { get { return _startAngle; } }
        public override double EndParam { get { return _endAngle > _startAngle ? _endAngle : _endAngle + 2 * Math.PI; } }

        public override Point3d GetPointAtParameter(double value) { return _center + new Plane(_center, _normal).Direction(value) * _radius; }

        public override double GetDistanceAtParameter(double value) { return _radius * (value - StartParam); }
    }

    public class Circle : Curve
    {
        readonly Point3d _center;
        readonly Vector3d _normal;
        readonly double _radius;

        public Circle(Point3d center, Vector3d normal, double radius) { _center = center; _normal = normal; _radius = radius; }

        public Point3d Center { get { return _center; } }
        public double Radius { get { return _radius; } }
        public override double EndParam { get { return 2 * Math.PI; } }

        public override Point3d GetPointAtParameter(double value) { return _center + new Plane(_center, _normal).Direction(value) * _radius; }

        public override double GetDistanceAtParameter(double value) { return _radius * value; }
    }

    /// <summary>
    /// A lightweight polyline. Vertex i starts segment i with its bulge and widths; a closed one has
    /// a last segment back to vertex 0. Parameters run over vertex indices, one a segment.
    /// </summary>
    public class Polyline : Curve
    {
        List<Path.Vertex> _vertices = new List<Path.Vertex>();
        bool _closed;

        public bool Closed { get { return _closed; } set { _closed = value; } }
        public int NumberOfVertices { get { return _vertices.Count; } }
        public override double EndParam { get { return Path.EndParam(_vertices, _closed); } }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            _vertices.Insert(index, new Path.Vertex(new Point3d(pt.X, pt.Y, 0.0), bulge, startWidth, endWidth));
        }

        public void RemoveVertexAt(int index) { _vertices.RemoveAt(index); }
        public Point3d GetPoint3dAt(int index) { return _vertices[index].Point; }
        public double GetBulgeAt(int index) { return _vertices[index].Bulge; }
        public double GetStartWidthAt(int index) { return _vertices[index].StartWidth; }
        public double GetEndWidthAt(int index) { return _vertices[index].EndWidth; }
        public SegmentType GetSegmentType(int index) { return Path.SegmentTypeAt(_vertices, _closed, index); }

        public LineSegment3d GetLineSegmentAt(int index)
        {
            return new LineSegment3d(_vertices[index].Point, _vertices[(index + 1) % _vertices.Count].Point);
        }

        public CircularArc3d GetArcSegmentAt(int index)
        {
            Path.Vertex start = _vertices[index];
            Point3d end = _vertices[(index + 1) % _vertices.Count].Point;
            return new CircularArc3d(start.Point, Path.PointOnSegment(start.Point, end, start.Bulge, 0.5), end);
        }

        /// <summary>
        /// extend is ignored here, whereas in AutoCAD true lets the answer lie on the curve
        /// extended past its ends.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            Point3d closest = _vertices[0].Point;
            for (int i = 0; i < EndParam; i++)
            {
                Point3d pt = _vertices[i].Bulge == 0.0 ? GetLineSegmentAt(i).ClosestPointTo(givenPoint) : GetArcSegmentAt(i).ClosestPointTo(givenPoint);
                if (pt.DistanceTo(givenPoint) < closest.DistanceTo(givenPoint)) closest = pt;
            }
            return closest;
        }

        /// <summary>Copies the vertices, Closed, layer and colour of a Polyline2d or Polyline3d.</summary>
        public void ConvertFrom(Entity entity, bool transferId)
        {
            Polyline2d pline2d = entity as Polyline2d;
            Polyline3d pline3d = entity as Polyline3d;
            _vertices = (pline2d != null ? pline2d.Vertices() : pline3d.Vertices()).Select(v => new Path.Vertex(new Point3d(v.Point.X, v.Point.Y, 0.0), v.Bulge, v.StartWidth, v.EndWidth)).ToList();
            _closed = pline2d != null ? pline2d.Closed : pline3d.Closed;
            SetPropertiesFrom(entity);
        }

        public override Point3d GetPointAtParameter(double value) { return Path.PointAt(_vertices, _closed, value); }
        public override double GetDistanceAtParameter(double value) { return Path.DistanceAt(_vertices, _closed, value); }
        public override void ReverseCurve() { _vertices = Path.Reversed(_vertices); }

        internal override DBObject Copy()
        {
            Polyline copy = (Polyline)base.Copy();
            copy._vertices = new List<Path.Vertex>(_vertices);
            return copy;
        }
    }

    public class Vertex2d : Entity
    {
        Point3d _position;
        double _bulge, _startWidth, _endWidth;

        public Point3d Position { get { return _position; } set { _position = value; } }
        public double Bulge { get { return _bulge; } set { _bulge = value; } }
        public double StartWidth { get { return _startWidth; } set { _startWidth = value; } }
        public double EndWidth { get { return _endWidth; } set { _endWidth = value; } }
    }

    public class PolylineVertex3d : Entity
    {
        Point3d _position;

        public Point3d Position { get { return _position; } set { _position = value; } }
    }

    /// <summary>
    /// A 2D polyline whose vertices are database objects of their own; enumerating it gives their
    /// ids in order.
    /// </summary>
    public class Polyline2d : Curve, IEnumerable
    {
        List<Vertex2d> _vertices = new List<Vertex2d>();
        bool _closed;

        public bool Closed { get { return _closed; } set { _closed = value; } }
        public override double EndParam { get { return Path.EndParam(Vertices(), _closed); } }

        public ObjectId AppendVertex(Vertex2d vertexToAppend) { return Path.Insert(this, _vertices, _vertices.Count, vertexToAppend); }

        /// <summary>Puts the vertex after indexVertexId, or first when that is Null.</summary>
        public ObjectId InsertVertexAt(ObjectId indexVertexId, Vertex2d newVertex)
        {
            return Path.Insert(this, _vertices, _vertices.IndexOf(indexVertexId._object as Vertex2d) + 1, newVertex);
        }

        public IEnumerator GetEnumerator() { return _vertices.Select(v => v.ObjectId).ToList().GetEnumerator(); }

        internal List<Path.Vertex> Vertices()
        {
            return _vertices.Select(v => new Path.Vertex(v.Position, v.Bulge, v.StartWidth, v.EndWidth)).ToList();
        }

        public override Point3d GetPointAtParameter(double value) { return Path.PointAt(Vertices(), _closed, value); }
        public override double GetDistanceAtParameter(double value) { return Path.DistanceAt(Vertices(), _closed, value); }

        public override void ReverseCurve()
        {
            List<Path.Vertex> reversed = Path.Reversed(Vertices());
            _vertices.Reverse();
            for (int i = 0; i < _vertices.Count; i++)
            {
                _vertices[i].Bulge = reversed[i].Bulge;
                _vertices[i].StartWidth = reversed[i].StartWidth;
                _vertices[i].EndWidth = reversed[i].EndWidth;
            }
        }

        internal override DBObject Copy()
        {
            Polyline2d copy = (Polyline2d)base.Copy();
            copy._vertices = new List<Vertex2d>(_vertices);
            return copy;
        }
    }

    /// <summary>A 3D polyline of straight segments whose vertices are database objects.</summary>
    public class Polyline3d : Curve, IEnumerable
    {
        List<PolylineVertex3d> _vertices = new List<PolylineVertex3d>();
        bool _closed;

        public bool Closed { get { return _closed; } set { _closed = value; } }
        public override double EndParam { get { return Path.EndParam(Vertices(), _closed); } }

        public ObjectId AppendVertex(PolylineVertex3d vertexToAppend) { return Path.Insert(this, _vertices, _vertices.Count, vertexToAppend); }

        /// <summary>Puts the vertex after indexVertexId, or first when that is Null.</summary>
        public ObjectId InsertVertexAt(ObjectId indexVertexId, PolylineVertex3d newVertex)
        {
            return Path.Insert(this, _vertices, _vertices.IndexOf(indexVertexId._object as PolylineVertex3d) + 1, newVertex);
        }

        public IEnumerator GetEnumerator() { return _vertices.Select(v => v.ObjectId).ToList().GetEnumerator(); }

        internal List<Path.Vertex> Vertices() { return _vertices.Select(v => new Path.Vertex(v.Position, 0.0, 0.0, 0.0)).ToList(); }

        public override Point3d GetPointAtParameter(double value) { return Path.PointAt(Vertices(), _closed, value); }
        public override double GetDistanceAtParameter(double value) { return Path.DistanceAt(Vertices(), _closed, value); }
        public override void ReverseCurve() { _vertices.Reverse(); }

        internal override DBObject Copy()
        {
            Polyline3d copy = (Polyline3d)base.Copy();
            copy._vertices = new List<PolylineVertex3d>(_vertices);
            return copy;
        }
    }

    /// <summary>Geometry shared by the three polylines, worked out from their vertex lists.</summary>
    internal static class Path
    {
        internal struct Vertex
        {
            internal Vertex(Point3d point, double bulge, double startWidth, double endWidth)
            {
                Point = point; Bulge = bulge; StartWidth = startWidth; EndWidth = endWidth;
            }

            internal readonly Point3d Point;
            internal readonly double Bulge, StartWidth, EndWidth;
        }

        internal static ObjectId Insert<T>(Curve pline, List<T> vertices, int index, T vertex) where T : DBObject
        {
            vertices.Insert(index, vertex);
            if (pline._database != null) pline._database.Add(vertex, pline.ObjectId);
            return vertex.ObjectId;
        }

        internal static double EndParam(List<Vertex> v, bool closed) { return closed ? v.Count : Math.Max(v.Count - 1, 0); }

        internal static SegmentType SegmentTypeAt(List<Vertex> v, bool closed, int i)
        {
            if (!closed && i == v.Count - 1) return SegmentType.Point;
            if (v[i].Point == v[(i + 1) % v.Count].Point) return SegmentType.Coincident;
            return v[i].Bulge != 0.0 ? SegmentType.Arc : SegmentType.Line;
        }

        internal static Point3d PointAt(List<Vertex> v, bool closed, double value)
        {
            value = Math.Max(0.0, Math.Min(value, EndParam(v, closed)));
            int i = (int)Math.Floor(value);
            if (value == i) return v[i % v.Count].Point;
            return PointOnSegment(v[i].Point, v[(i + 1) % v.Count].Point, v[i].Bulge, value - i);
        }

        internal static double DistanceAt(List<Vertex> v, bool closed, double value)
        {
            value = Math.Max(0.0, Math.Min(value, EndParam(v, closed)));
            double distance = 0.0;
            for (int i = 0; i < value; i++)
            {
                distance += Math.Min(1.0, value - i) * SegmentLength(v[i].Point, v[(i + 1) % v.Count].Point, v[i].Bulge);
            }
            return distance;
        }

        /// <summary>The point a fraction t along the segment; a bulge is the tangent of a quarter of its angle.</summary>
        internal static Point3d PointOnSegment(Point3d a, Point3d b, double bulge, double t)
        {
            double z = a.Z + (b.Z - a.Z) * t;
            if (bulge == 0.0) return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, z);
            double angle = 4 * Math.Atan(bulge), chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            double offset = chord / 2 / Math.Tan(angle / 2);
            double cx = (a.X + b.X) / 2 - (b.Y - a.Y) / chord * offset, cy = (a.Y + b.Y) / 2 + (b.X - a.X) / chord * offset;
            double cos = Math.Cos(angle * t), sin = Math.Sin(angle * t);
            return new Point3d(cx + (a.X - cx) * cos - (a.Y - cy) * sin, cy + (a.X - cx) * sin + (a.Y - cy) * cos, z);
        }

        static double SegmentLength(Point3d a, Point3d b, double bulge)
        {
            double angle = Math.Abs(4 * Math.Atan(bulge));
            return bulge == 0.0 ? a.DistanceTo(b) : a.DistanceTo(b) * angle / (2 * Math.Sin(angle / 2));
        }

        /// <summary>The vertices in the other order; each segment keeps its shape, so its bulge changes sign.</summary>
        internal static List<Vertex> Reversed(List<Vertex> v)
        {
            int n = v.Count;
            List<Vertex> reversed = new List<Vertex>();
            for (int k = 0; k < n; k++)
            {
                Vertex segment = v[((n - 2 - k) % n + n) % n];
                reversed.Add(new Vertex(v[n - 1 - k].Point, -segment.Bulge, segment.EndWidth, segment.StartWidth));
            }
            return reversed;
        }
    }
}
