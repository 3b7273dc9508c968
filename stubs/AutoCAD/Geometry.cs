// Stand-in for the host's .NET API (Autodesk.AutoCAD.Geometry): a plain replacement that lets the
// plug-ins build and run outside the CAD host. It is not AutoCAD. Only the members that the
// plug-ins, the example and the tests call are here, and they compute real geometry.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }

        public double EqualVector { get; private set; }
        public double EqualPoint { get; private set; }

        public static Tolerance Global { get { return new Tolerance(1E-12, 1E-10); } }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; private set; }
        public double Y { get; private set; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public double DistanceTo(Point3d pt) { return (pt - this).Length; }

        public bool IsEqualTo(Point3d pt, Tolerance tol) { return DistanceTo(pt) <= tol.EqualPoint; }

        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3d operator +(Point3d a, Vector3d v) { return new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z); }
        public static bool operator ==(Point3d a, Point3d b) { return a.IsEqualTo(b, Tolerance.Global); }
        public static bool operator !=(Point3d a, Point3d b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Point3d && this == (Point3d)obj; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode(); }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double Length { get { return Math.Sqrt(DotProduct(this)); } }

        public Vector3d GetNormal() { return this * (1.0 / Length); }
        public double DotProduct(Vector3d v) { return X * v.X + Y * v.Y + Z * v.Z; }
        public Vector3d CrossProduct(Vector3d v) { return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }

        /// <summary>Unsigned angle between the two vectors, 0 to π.</summary>
        public double GetAngleTo(Vector3d v) { return Math.Atan2(CrossProduct(v).Length, DotProduct(v)); }

        /// <summary>Angle of the vector about the plane's normal from the plane's X axis, 0 to 2π.</summary>
        public double AngleOnPlane(Plane plane) { return plane.AngleOf(this); }

        public static Vector3d operator *(Vector3d v, double s) { return new Vector3d(v.X * s, v.Y * s, v.Z * s); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    }

    public class Plane
    {
        readonly Vector3d _xAxis, _yAxis;

        public Plane(Point3d origin, Vector3d normal)
        {
            Vector3d n = normal.GetNormal();
            // The host's arbitrary axis rule: the X axis is world Y (or Z) crossed with the normal.
            _xAxis = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1)).CrossProduct(n).GetNormal();
            _yAxis = n.CrossProduct(_xAxis);
        }

        internal double AngleOf(Vector3d v)
        {
            double a = Math.Atan2(v.DotProduct(_yAxis), v.DotProduct(_xAxis));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        internal Vector3d Direction(double angle) { return _xAxis * Math.Cos(angle) + _yAxis * Math.Sin(angle); }
    }

    public class LineSegment3d
    {
        public LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }

        public Point3d StartPoint { get; private set; }
        public Point3d EndPoint { get; private set; }
        public double Length { get { return StartPoint.DistanceTo(EndPoint); } }
        public Vector3d Direction { get { return (EndPoint - StartPoint).GetNormal(); } }

        internal Point3d ClosestPointTo(Point3d pt)
        {
            Vector3d d = EndPoint - StartPoint;
            double t = Length == 0 ? 0 : Math.Max(0, Math.Min(1, (pt - StartPoint).DotProduct(d) / d.DotProduct(d)));
            return StartPoint + d * t;
        }
    }

    /// <summary>
    /// The arc through three points: it starts at the first, and the three run counter-clockwise
    /// about Normal. Angles are measured from ReferenceVector, which points to the first point.
    /// </summary>
    public class CircularArc3d : IDisposable
    {
        public CircularArc3d(Point3d first, Point3d second, Point3d third)
        {
            Vector3d a = second - first, b = third - first, w = a.CrossProduct(b);
            if (w.Length == 0) throw new ArgumentException("eInvalidInput");
            Center = first + (b * a.DotProduct(a) + a * -b.DotProduct(b)).CrossProduct(w) * (0.5 / w.DotProduct(w));
            Normal = w.GetNormal();
            Radius = first.DistanceTo(Center);
            ReferenceVector = (first - Center).GetNormal();
            StartPoint = first;
            double end = Angle(third);
            EndAngle = end == 0 ? 2 * Math.PI : end;
        }

        public Point3d Center { get; private set; }
        public double Radius { get; private set; }
        public Vector3d Normal { get; private set; }
        public Vector3d ReferenceVector { get; private set; }
        public Point3d StartPoint { get; private set; }
        public double StartAngle { get { return 0.0; } }
        public double EndAngle { get; private set; }

        double Angle(Point3d pt)
        {
            Vector3d v = pt - Center;
            double a = Math.Atan2(v.DotProduct(Normal.CrossProduct(ReferenceVector)), v.DotProduct(ReferenceVector));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        internal Point3d ClosestPointTo(Point3d pt)
        {
            Vector3d v = pt - Center;
            Vector3d inPlane = v + Normal * -v.DotProduct(Normal);
            if (inPlane.Length > 0 && Angle(pt) <= EndAngle) return Center + inPlane.GetNormal() * Radius;
            Point3d end = Center + (ReferenceVector * Math.Cos(EndAngle) + Normal.CrossProduct(ReferenceVector) * Math.Sin(EndAngle)) * Radius;
            return pt.DistanceTo(StartPoint) <= pt.DistanceTo(end) ? StartPoint : end;
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike the host's CircularArc3d, which frees the
        /// native object it wraps.
        /// </summary>
        public void Dispose() { }
    }
}
