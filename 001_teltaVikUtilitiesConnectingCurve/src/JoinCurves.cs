/*
 * Merges one curve, the slave, into another, the master, inside an open transaction. GetSegments
 * turns a Line, Arc, Polyline, Polyline2d or Polyline3d into a list of Segment records holding
 * each vertex's position, bulge and widths. DoJoin reads the slave that way and passes the list to
 * the AppendVertex overload for the master's polyline type, which puts the vertices in front of
 * the master's or after them. A Line or Arc master cannot take vertices, so its segments and the
 * slave's go into a new Polyline2d whose id is returned through resNewId; other masters are
 * changed in place. isArcReverse makes an Arc slave read end-first with a negated bulge.
 */
using System.Collections;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace teltaVik.Utilities.ConnectingCurves
{
    class JoinCurves
    {
        private ObjectId _masterId;
        private ObjectId _slaveId;
        private bool _isTailJoin;
        private Transaction _transaction;
        private bool _isArcReverse;

        /// <summary>
        /// kLine and kArc mark a vertex that starts a straight or bulged segment, and kEnd marks a
        /// final point. The AppendVertex methods insert all three kinds the same way.
        /// </summary>
        internal enum MySegmentType
        {
            kLine,
            kArc,
            kEnd,
        }

        /// <summary>
        /// One vertex of the path: its position, the bulge of the segment leaving it, and that
        /// segment's widths.
        /// </summary>
        internal struct Segment
        {
            public MySegmentType _segmentType;
            public Point3d _point;
            public double _bulge;
            public double _startWidth;
            public double _endWidth;
        }

        /// <summary>
        /// isArcReverse only affects an Arc slave. isTailJoin selects whether the slave's vertices
        /// go after the master's last vertex or before its first.
        /// </summary>
        public JoinCurves(Transaction tr, ObjectId masterId, ObjectId slaveId, bool isArcReverse, bool isTailJoin)
        {
            _transaction = tr;
            _masterId = masterId;
            _slaveId = slaveId;
            _isArcReverse = isArcReverse;
            _isTailJoin = isTailJoin;
        }

        /// <summary>
        /// Front joins insert at indices 0, 1, 2 and so on, so the slave's vertices keep their
        /// order ahead of the existing ones. Tail joins insert from the vertex count taken before
        /// the loop. For a 3-vertex polyline and segments A, B, a front join gives A, B, old0,
        /// old1, old2, and a tail join gives old0, old1, old2, A, B. Only X and Y are kept.
        /// </summary>
        private void AppendVertex(ref Polyline pline, ObjectId OwnerId, ref List<Segment> segments, bool isTailJoin)
        {
            int pos = 0;

            int numberOfVertices = pline.NumberOfVertices;

            foreach (var seg in segments)
            {
                Point2d point2D = new Point2d(seg._point.X, seg._point.Y);
                switch (seg._segmentType)
                {
                    case MySegmentType.kLine:
                        {
                            if (!isTailJoin)
                            {
                                pline.AddVertexAt(pos++, point2D, seg._bulge, seg._startWidth, seg._endWidth);
                            }
                            else
                            {
                                pline.AddVertexAt(numberOfVertices++, point2D, seg._bulge, seg._startWidth, seg._endWidth);
                            }
                        }
                        break;
                    case MySegmentType.kArc:
                        {
                            if (!isTailJoin)
                            {
                                pline.AddVertexAt(pos++, point2D, seg._bulge, seg._startWidth, seg._endWidth);
                            }
                            else
                            {
                                pline.AddVertexAt(numberOfVertices++, point2D, seg._bulge, seg._startWidth, seg._endWidth);
                            }
                        }
                        break;
                    case MySegmentType.kEnd:
                        {
                            if (!isTailJoin)
                            {
                                pline.AddVertexAt(pos++, point2D, seg._bulge, seg._startWidth, seg._endWidth);
                            }
                            else
                            {
                                pline.AddVertexAt(numberOfVertices++, point2D, seg._bulge, seg._startWidth, seg._endWidth);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Each new vertex is inserted after the one placed before it, starting from ObjectId.Null,
        /// which InsertVertexAt treats as the front. A front join therefore keeps the slave's order
        /// ahead of the existing vertices, while a tail join simply appends. Width and bulge are
        /// carried over.
        /// </summary>
        private void AppendVertex(ref Polyline2d pline, ObjectId OwnerId, ref List<Segment> segments, bool isTailJoin)
        {
            ObjectId Owner = ObjectId.Null;

            foreach (var seg in segments)
            {
                Vertex2d vert = new Vertex2d();
                vert.StartWidth = seg._startWidth;
                vert.EndWidth = seg._endWidth;
                vert.Position = seg._point;
                vert.Bulge = seg._bulge;

                switch (seg._segmentType)
                {
                    case MySegmentType.kLine:
                        {
                            if (isTailJoin) 
                            {
                                pline.AppendVertex(vert);
                            }
                            else
                            {                               
                                pline.InsertVertexAt(Owner, vert);
                            }
                        }
                        break;
                    case MySegmentType.kArc:
                        {
                            if (isTailJoin) 
                            {
                                pline.AppendVertex(vert);
                            }
                            else
                            {                              
                                pline.InsertVertexAt(Owner, vert);
                            }
                        }
                        break;
                    case MySegmentType.kEnd:
                        {
                            if (isTailJoin) 
                            {
                                pline.AppendVertex(vert);
                            }
                            else
                            {                                
                                pline.InsertVertexAt(Owner, vert);
                            }
                        }
                        break;
                }
                // Registers the new vertex with the transaction so it is committed or discarded
                // with the polyline. Its ObjectId, assigned when it joined the polyline, becomes
                // the anchor for the next insert.
                _transaction.AddNewlyCreatedDBObject(vert, true);
                Owner = vert.ObjectId;
            }
        }

        /// <summary>
        /// Uses the same ordering as the Polyline2d overload, but a 3D vertex takes only a
        /// position. Bulges and widths in the segments are dropped, so arcs become straight runs.
        /// </summary>
        private void AppendVertex(ref Polyline3d pline, ObjectId OwnerId, ref List<Segment> segments, bool isTailJoin)
        {
            ObjectId Owner = ObjectId.Null;

            foreach (var seg in segments)
            {
                PolylineVertex3d vert = new PolylineVertex3d();             
                vert.Position = seg._point;

                switch (seg._segmentType)
                {
                    case MySegmentType.kLine:
                        {
                            if (isTailJoin) 
                            {
                                pline.AppendVertex(vert);
                            }
                            else
                            {
                                pline.InsertVertexAt(Owner, vert);
                            }
                        }
                        break;
                    case MySegmentType.kArc:
                        {
                            if (isTailJoin) 
                            {
                                pline.AppendVertex(vert);
                            }
                            else
                            {                                
                                pline.InsertVertexAt(Owner, vert);
                            }
                        }
                        break;
                    case MySegmentType.kEnd:
                        {
                            if (isTailJoin) 
                            {
                                pline.AppendVertex(vert);
                            }
                            else
                            {                               
                                pline.InsertVertexAt(Owner, vert);
                            }
                        }
                        break;
                }
                _transaction.AddNewlyCreatedDBObject(vert, true);              
                Owner = vert.ObjectId;
            }
        }

        //append slaveId to masterId
        public bool DoJoin(ref ObjectId resNewId)
        {
            // Null on return means the master was extended in place, which CalcJoinAfter relies
            // on.
            resNewId = ObjectId.Null;

            //獲得對象的頂點信息
            List<Segment> joinSegments = GetSegments(_slaveId, _isArcReverse);

            // An empty list, for example from a slave that is none of the five handled curve
            // types, leaves everything unchanged but still reports success.
            if (joinSegments.Count == 0)
            {
                return true;
            }

            Curve masterCurve = _transaction.GetObject(_masterId, OpenMode.ForRead) as Curve;

            // A Line or Arc has no vertices to extend. Both curves are therefore copied into a new
            // Polyline2d placed in the master's owner block and given the master's entity
            // properties.
            if (( masterCurve is Line) || ( masterCurve is Arc))
            {
                List<Segment> addSegments = GetSegments(_masterId, false);

                if (addSegments.Count == 0)
                {
                    return true;
                }

                Polyline2d pline = new Polyline2d();
                pline.SetPropertiesFrom(masterCurve);
               
                BlockTableRecord btr = null;
                // The polyline is added to the block and the transaction before any vertex. This
                // makes the vertices appended below database-resident, so they get ids.
                if ((btr = _transaction.GetObject(masterCurve.OwnerId, OpenMode.ForWrite) as BlockTableRecord) != null)
                {
                    btr.AppendEntity(pline);
                    _transaction.AddNewlyCreatedDBObject(pline, true);
                }

                // add Line/Arc
                AppendVertex(ref pline, masterCurve.OwnerId, ref addSegments, true);
               
                // add polyline/polyline2d/polyline3d
                AppendVertex(ref pline, masterCurve.OwnerId, ref joinSegments, _isTailJoin);

                resNewId = pline.ObjectId;
            }
            else if (masterCurve is Polyline)
            {
                Polyline pline = masterCurve as Polyline;

                // The curve was opened ForRead above, and adding vertices needs write access.
                pline.UpgradeOpen();

                AppendVertex(ref pline, masterCurve.OwnerId, ref joinSegments, _isTailJoin);

                pline.DowngradeOpen();
            }
            else if (masterCurve is Polyline2d)
            {
                Polyline2d pline = masterCurve as Polyline2d;

                pline.UpgradeOpen();

                AppendVertex(ref pline, masterCurve.OwnerId, ref joinSegments, _isTailJoin);

                pline.DowngradeOpen();
            }
            else if (masterCurve is Polyline3d)
            {
                Polyline3d pline = masterCurve as Polyline3d;

                pline.UpgradeOpen();

                AppendVertex(ref pline, masterCurve.OwnerId, ref joinSegments, _isTailJoin);

                pline.DowngradeOpen();
            }
            return true;
        }

        /// <summary>
        /// Returns Segments in drawing order, one per vertex at most. A curve of any other type
        /// returns an empty list.
        /// </summary>
        protected List<Segment> GetSegments(ObjectId objectId, bool isArcReverse)
        {
            List<Segment> segments = new List<Segment>();

            Curve curve = _transaction.GetObject(objectId, OpenMode.ForRead) as Curve;
            if ( curve is Line )
            {
                Segment StartSegment = new Segment();
                StartSegment._segmentType = MySegmentType.kLine;
                StartSegment._point = curve.StartPoint;
                StartSegment._bulge = 0.0;
                segments.Add(StartSegment);

                Segment EndSegment = new Segment();
                EndSegment._segmentType = MySegmentType.kEnd;
                EndSegment._point = curve.EndPoint;
                EndSegment._bulge = 0.0;
                segments.Add(EndSegment);
            }
            else if (curve is Arc)
            {
                Arc arc = (Arc)curve;

                // With isArcReverse the endpoints are swapped, so the arc is emitted from its end
                // back to its start without changing the entity.
                Point3d startPoint = (isArcReverse) ? arc.EndPoint : arc.StartPoint;
                Point3d endPoint = (isArcReverse) ? arc.StartPoint : arc.EndPoint;

                //求弦的中點
                var MidPoint = new Point3d((endPoint.X + startPoint.X) / 2, (endPoint.Y + startPoint.Y) / 2, startPoint.Z);
                //求弧線中點的角度
                double midParam = (arc.EndParam + arc.StartParam) / 2;
                //求弧線中點
                Point3d TruePoint = arc.GetPointAtParameter(midParam);

                // Bulge is 2h/c, the sagitta over half the chord, which equals the tangent of a
                // quarter of the included angle. A half circle of radius 1 has chord 2 and sagitta
                // 1, giving bulge 1. A zero chord gives 0 instead of dividing by zero.
                var height = MidPoint.DistanceTo(TruePoint);
                var chord = startPoint.DistanceTo(endPoint);
                double bulge = chord == 0.0 ? 0.0 : height * 2 / chord;
                // Height and chord are distances, so the bulge is never negative here. A positive
                // bulge runs counterclockwise, and reading the arc backwards makes it clockwise,
                // hence the negation.
                if (isArcReverse)
                {
                    bulge = -1 * bulge;
                }

                Segment StartSegment = new Segment();
                StartSegment._segmentType = MySegmentType.kArc;
                StartSegment._point = startPoint;
                StartSegment._bulge = bulge;
                segments.Add(StartSegment);

                Segment EndSegment = new Segment();
                EndSegment._segmentType = MySegmentType.kEnd;
                EndSegment._point = endPoint;
                EndSegment._bulge = 0.0;
                segments.Add(EndSegment);
            }
            else if (curve is Polyline)
            {
                Polyline pline = (Polyline)curve;

                // Each vertex index yields at most one Segment, whose point is that vertex.
                // Segment types other than Line, Arc and Point add nothing for that index.
                for (int i = 0; i < pline.NumberOfVertices; ++i)
                {
                    double startWidth = pline.GetStartWidthAt(i);
                    double endWidth = pline.GetEndWidthAt(i);

                    SegmentType sgType = pline.GetSegmentType(i);
                    switch (sgType)
                    {
                        case SegmentType.Line:
                            {
                                LineSegment3d lGeometry = pline.GetLineSegmentAt(i);

                                Segment StartSegment = new Segment();
                                StartSegment._segmentType = MySegmentType.kLine;
                                StartSegment._point = lGeometry.StartPoint;
                                StartSegment._bulge = 0.0;
                                StartSegment._startWidth = startWidth;
                                StartSegment._endWidth = endWidth;

                                segments.Add(StartSegment);
                            }
                            break;
                        case SegmentType.Arc:
                            {
                                CircularArc3d geometry = pline.GetArcSegmentAt(i);

                                double bulge = pline.GetBulgeAt(i);

                                Segment StartSegment = new Segment();
                                StartSegment._segmentType = MySegmentType.kArc;
                                StartSegment._point = geometry.StartPoint;
                                StartSegment._bulge = bulge;
                                StartSegment._startWidth = startWidth;
                                StartSegment._endWidth = endWidth;

                                segments.Add(StartSegment);
                            }
                            break;
                        case SegmentType.Point:
                            {
                                Point3d point = pline.GetPoint3dAt(i);

                                Segment EndSegment = new Segment();
                                EndSegment._segmentType = MySegmentType.kEnd;
                                EndSegment._point = point;
                                EndSegment._bulge = 0.0;
                                EndSegment._startWidth = startWidth;
                                EndSegment._endWidth = endWidth;

                                segments.Add(EndSegment);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            else if (curve is Polyline2d)
            {
                // The enumerator yields vertex ObjectIds. Each is opened ForRead, and anything
                // that is not a Vertex2d is skipped.
                IEnumerator vertEnumerator = (curve as Polyline2d).GetEnumerator();
    
                while (vertEnumerator.MoveNext())
                {
                    Vertex2d curVert = null;

                    ObjectId vertexId = (ObjectId)vertEnumerator.Current;

                    if ((curVert = _transaction.GetObject(vertexId, OpenMode.ForRead) as Vertex2d) != null)
                    {
                        Segment segment;
                        segment._bulge = curVert.Bulge;
                        // A vertex counts as an arc start exactly when its bulge is nonzero.
                        segment._segmentType = segment._bulge == 0.0 ? MySegmentType.kLine : MySegmentType.kArc;
                        segment._point = curVert.Position;
                        segment._startWidth = curVert.StartWidth;
                        segment._endWidth = curVert.EndWidth;

                        segments.Add(segment    );
                    }
                }
            }
            else if (curve is Polyline3d)
            {
                Polyline3d pline = (Polyline3d)curve;

                // 3D polyline vertices carry no bulge or width, so every segment here is a
                // straight kLine with zero widths.
                double startWidth = 0.0;
                double endWidth = 0.0;
                IEnumerator vertEnumerator = pline.GetEnumerator();

                while (vertEnumerator.MoveNext())
                {
                    PolylineVertex3d curVert = null;

                    ObjectId vertexId = (ObjectId)vertEnumerator.Current;

                    if ((curVert = _transaction.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d) != null)
                    {
                        Segment segment;
                        segment._bulge = 0.0;
                        segment._segmentType = segment._bulge == 0.0 ? MySegmentType.kLine : MySegmentType.kArc;
                        segment._point = curVert.Position;
                        segment._startWidth = startWidth;
                        segment._endWidth = endWidth;

                        segments.Add(segment);
                    }
                }
            }
            return segments;
        }
    }
}
