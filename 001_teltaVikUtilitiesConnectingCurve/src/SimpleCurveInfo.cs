/*
 * Holds per-curve state that ConnectingActions reads and rewrites while chaining: entity id,
 * current endpoints, length, and whether the curve is finished.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace teltaVik.Utilities.ConnectingCurves
{
    class SimpleCurveInfo
    {
        public ObjectId _objectId = ObjectId.Null;
        public Point3d _startPoint;
        public Point3d _endPoint;
        public double _length;
        public bool _isJoined;
    }
}
