/*
 * Merges one curve, the slave, into another, the master, inside an open transaction. GetSegments
 * turns a Line, Arc or polyline into a list of vertex records, each holding a point, the bulge of
 * the segment leaving it, and widths. DoJoin passes the slave's records to the AppendVertex
 * overload for the master's polyline type, which places them before the master's first vertex or
 * after its last. A polyline master is edited in place. A Line or Arc master is instead copied,
 * together with the slave, into a new Polyline2d in the master's owner, and the new id is
 * returned. The caller settles beforehand which end meets and whether the slave has been reversed.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace teltaVik.Utilities.ConnectingCurves
{
    /// <summary>
    /// JoinCurves 클래스.
    /// </summary>
    class JoinCurves
    {
        /// <summary>
        /// MySegmentType enumeration.
        /// </summary>
        internal enum MySegmentType
        {
            /// <summary>
            /// Each record keeps its kind, but every AppendVertex overload treats the three kinds
            /// alike; the bulge alone shapes the segment.
            /// </summary>
            kLine = 0,
            kArc = 1,
            kEnd = 2
        }

        /// <summary>
        /// Segment structure.
        /// </summary>
        internal struct Segment
        {
            public MySegmentType    _segmentType;
            /// <summary>
            /// This is the position of the vertex where the segment starts. The last record built
            /// from a Line or Arc is a kEnd holding the curve's end point.
            /// </summary>
            public Point3d          _point;
            /// <summary>
            /// The bulge is 0 for a straight segment. For an arc it is 2 × sagitta ÷ chord, and it
            /// is positive when the arc turns counterclockwise from this vertex.
            /// </summary>
            public double           _bulge;
            /// <summary>
            /// Widths are used only by Polyline and Polyline2d targets. Records built from a Line,
            /// Arc or Polyline3d leave them at 0.
            /// </summary>
            public double           _startWidth;
            public double           _endWidth;
        }

        /// <summary>
        /// The master survives the join or, for a Line or Arc, supplies the new polyline's
        /// properties. The slave's vertices are copied into it.
        /// </summary>
        private ObjectId    _masterId;
        private ObjectId    _slaveId;
        /// <summary>
        /// True when the slave goes after the master's last vertex, false when it goes before the
        /// master's first.
        /// </summary>
        private bool        _isTailJoin;
        private Transaction _transaction;
        /// <summary>
        /// Set for an Arc slave that the caller did not reverse in the database; GetSegments then
        /// reads that arc from end to start.
        /// </summary>
        private bool        _isArcReverse;

        /// <summary>
        ///  public JoinCurves() : constructor.
        ///  Accept the arguments.
        /// </summary>
        /// <param name="tr">Transaction.</param>
        /// <param name="masterId">Master Object ID.</param>
        /// <param name="slaveId">Slave ObjectID.</param>
        /// <param name="isArcReverse">If "true" then is Arc Revese.</param>
        /// <param name="isTailJoin">If "true" then is tail Join.</param>
        public JoinCurves(Transaction tr, ObjectId masterId, ObjectId slaveId, bool isArcReverse, bool isTailJoin)
        {
            _transaction    = tr;
            _masterId       = masterId;
            _slaveId        = slaveId;
            _isArcReverse   = isArcReverse;
            _isTailJoin     = isTailJoin;
        }

        /// <summary>
        /// AppendVertex
        ///     아래 3개.
        /// </summary>
        private void AppendVertex(ref Polyline pline, ObjectId OwnerId, ref List<Segment> segments, bool isTailJoin)
        {
            // head counts up from 0, so the slave records are inserted in order in front of the
            // master. With a 3-vertex master and 2 slave records, the result is s0, s1, m0, m1,
            // m2. tail starts at the current vertex count, which gives m0, m1, m2, s0, s1.
            int         head        = 0;

            int tail = pline.NumberOfVertices;

            foreach (Segment seg in segments)
            {
                // A lightweight polyline stores 2D vertices, so the Z of each record is dropped
                // here.
                Point2d pt = new Point2d(seg._point.X, seg._point.Y);

                switch (seg._segmentType)
                {
                    case MySegmentType.kLine:
                    {
                        if (isTailJoin == false)
                        {
                            pline.AddVertexAt(head++, pt, seg._bulge, seg._startWidth, seg._endWidth);
                        }
                        else
                        {
                            pline.AddVertexAt(tail++, pt, seg._bulge, seg._startWidth, seg._endWidth);
                        }
                        break;
                    }

                    case MySegmentType.kArc:
                    {
                        if (isTailJoin == false)
                        {
                            pline.AddVertexAt(head++, pt, seg._bulge, seg._startWidth, seg._endWidth);
                        }
                        else
                        {
                            pline.AddVertexAt(tail++, pt, seg._bulge, seg._startWidth, seg._endWidth);
                        }
                        break;
                    }

                    case MySegmentType.kEnd:
                    {
                        if (isTailJoin == false)
                        {
                            pline.AddVertexAt(head++, pt, seg._bulge, seg._startWidth, seg._endWidth);
                        }
                        else
                        {
                            pline.AddVertexAt(tail++, pt, seg._bulge, seg._startWidth, seg._endWidth);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// AppendVertex
        /// </summary>
        private void AppendVertex(ref Polyline2d pline, ObjectId OwnerId, ref List<Segment> segments, bool isTailJoin)
        {
            // Starting from ObjectId.Null, the first InsertVertexAt puts its vertex at the front.
            // Each later vertex goes after the one just inserted, which is tracked here, so a head
            // join keeps the slave's order.
            ObjectId slaveVertex = ObjectId.Null;

            foreach (Segment seg in segments)
            {
                // Each new vertex copies the position, bulge and both widths from its record.
                Vertex2d pVertex = new Vertex2d();
                pVertex.StartWidth  = seg._startWidth;
                pVertex.EndWidth    = seg._endWidth;
                pVertex.Position    = seg._point;
                pVertex.Bulge       = seg._bulge;

                switch (seg._segmentType)
                {
                    case MySegmentType.kLine:
                    {
                        if (isTailJoin == true)
                        {
                            pline.AppendVertex(pVertex);
                        }
                        else
                        {
                            pline.InsertVertexAt(slaveVertex, pVertex);
                        }
                        break;
                    }

                    case MySegmentType.kArc:
                    {
                        if (isTailJoin == true)
                        {
                            pline.AppendVertex(pVertex);
                        }
                        else
                        {
                            pline.InsertVertexAt(slaveVertex, pVertex);
                        }
                        break;
                    }

                    case MySegmentType.kEnd:
                    {
                        if (isTailJoin == true)
                        {
                            pline.AppendVertex(pVertex);
                        }
                        else
                        {
                            pline.InsertVertexAt(slaveVertex, pVertex);
                        }
                        break;
                    }
                }

                // The vertex is registered after AppendVertex or InsertVertexAt has attached it to
                // the polyline. Its id is then kept as the insertion point for the next record.
                _transaction.AddNewlyCreatedDBObject(pVertex, true);
                slaveVertex = pVertex.ObjectId;
            }
        }

        /// <summary>
        /// AppendVertex
        /// </summary>
        private void AppendVertex(ref Polyline3d pline, ObjectId OwnerId, ref List<Segment> segments, bool isTailJoin)
        {
            // Inserts at the head the same way as the Polyline2d overload: the first vertex goes
            // at the front, and each later one follows the previous.
            ObjectId slaveVertex = ObjectId.Null;

            foreach (Segment seg in segments)
            {
                // A 3D polyline vertex takes only a position, so bulges and widths on the records
                // are dropped and arc records become straight segments.
                PolylineVertex3d pVertex = new PolylineVertex3d();
                pVertex.Position = seg._point;

                switch (seg._segmentType)
                {
                    case MySegmentType.kLine:
                    {
                        if (isTailJoin == true)
                        {
                            pline.AppendVertex(pVertex);
                        }
                        else
                        {
                            pline.InsertVertexAt(slaveVertex, pVertex);
                        }
                        break;
                    }

                    case MySegmentType.kArc:
                    {
                        if (isTailJoin == true)
                        {
                            pline.AppendVertex(pVertex);
                        }
                        else
                        {
                            pline.InsertVertexAt(slaveVertex, pVertex);
                        }
                        break;
                    }

                    case MySegmentType.kEnd:
                    {
                        if (isTailJoin == true)
                        {
                            pline.AppendVertex(pVertex);
                        }
                        else
                        {
                            pline.InsertVertexAt(slaveVertex, pVertex);
                        }
                        break;
                    }
                }

                _transaction.AddNewlyCreatedDBObject(pVertex, true);
                slaveVertex = pVertex.ObjectId;
            }
        }

        /// <summary>
        /// public Function : DoJoin()
        ///     : segment의 curve를 연결.
        /// </summary>
        /// <param name="resNewId"></param>
        /// <returns></returns>
        public bool DoJoin(ref ObjectId resNewId)
        {
            // Cleared first, so that a null id on return tells the caller the master was changed
            // in place rather than replaced.
            resNewId = ObjectId.Null;

            List<Segment> slaveSegments = GetSegments(_slaveId, _isArcReverse);
            // With no slave records there is nothing to add. The method still reports success and
            // leaves resNewId null.
            if (slaveSegments.Count == 0)
            {
                return true;
            }

            Curve pCurve = (Curve)_transaction.GetObject(_masterId, OpenMode.ForRead);

            // Lines and Arcs are rebuilt as a new Polyline2d. Both meeting ends stay as vertices,
            // so the joint holds two points no further apart than the caller's limit.
            if ((pCurve is Line) || (pCurve is Arc))
            {
                List<Segment> masterSegments = GetSegments(_masterId, false);
                if (masterSegments.Count == 0)
                {
                    return true;
                }

                Polyline2d newPline = new Polyline2d();
                // SetPropertiesFrom carries the master's common entity settings, such as layer and
                // color, over to the new polyline.
                newPline.SetPropertiesFrom(pCurve);

                BlockTableRecord btr = null;
                // The new polyline is placed in the master's own block record and registered with
                // the transaction before any vertex is added to it.
                if ((btr = (BlockTableRecord)_transaction.GetObject(pCurve.OwnerId, OpenMode.ForWrite)) != null)
                {
                    btr.AppendEntity(newPline);
                    _transaction.AddNewlyCreatedDBObject(newPline, true);
                }

                // The master's records always go to the tail of the empty polyline. The slave's
                // records then go wherever _isTailJoin says.
                AppendVertex(ref newPline, pCurve.OwnerId, ref masterSegments, true);
                AppendVertex(ref newPline, pCurve.OwnerId, ref slaveSegments, _isTailJoin);

                // The master Line or Arc is left as it is. The caller receives the new id and puts
                // both source ids on its remove list.
                resNewId = newPline.ObjectId;
            }
            else if (pCurve is Polyline)
            {
                Polyline pPoly = (Polyline)pCurve;
                // The master was opened ForRead, so each polyline branch upgrades it for the edit
                // and downgrades it afterwards. resNewId stays null on these branches.
                pPoly.UpgradeOpen();
                AppendVertex(ref pPoly, pCurve.OwnerId, ref slaveSegments, _isTailJoin);
                pPoly.DowngradeOpen();
            }
            else if (pCurve is Polyline2d)
            {
                Polyline2d pPoly = (Polyline2d)pCurve;
                pPoly.UpgradeOpen();
                AppendVertex(ref pPoly, pCurve.OwnerId, ref slaveSegments, _isTailJoin);
                pPoly.DowngradeOpen();
            }
            else if (pCurve is Polyline3d)
            {
                Polyline3d pPoly = (Polyline3d)pCurve;
                pPoly.UpgradeOpen();
                AppendVertex(ref pPoly, pCurve.OwnerId, ref slaveSegments, _isTailJoin);
                pPoly.DowngradeOpen();
            }

            return true;
        }

        /// <summary>
        /// protected Function : GetSegments() 함수
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="isArcReverse"></param>
        /// <returns></returns>
        protected List<Segment> GetSegments(ObjectId objectId, bool isArcReverse)
        {
            List<Segment> segments = new List<Segment>();
            // Each curve type has its own conversion. A curve of any other type yields an empty
            // list.
            Curve pCurve = (Curve)_transaction.GetObject(objectId, OpenMode.ForRead);

            if (pCurve is Line)
            {
                Segment segment = new Segment();
                segment._segmentType    = MySegmentType.kLine;
                segment._point          = pCurve.StartPoint;
                segment._bulge          = 0.0;
                segments.Add(segment);

                Segment segment1 = new Segment();
                segment1._segmentType   = MySegmentType.kEnd;
                segment1._point         = pCurve.EndPoint;
                segment1._bulge         = 0.0;
                segments.Add(segment1);
            }
            else if (pCurve is Arc)
            {
                // A reversed arc is read from its end to its start.
                Point3d firstPt     = isArcReverse ? pCurve.EndPoint : pCurve.StartPoint;
                Point3d secondPt    = isArcReverse ? pCurve.StartPoint : pCurve.EndPoint;
                Point3d midPt       = new Point3d((secondPt.X + firstPt.X) / 2, (secondPt.Y + firstPt.Y) / 2, firstPt.Z);

                // The mid-parameter point lies on the arc halfway along it, and its distance from
                // the chord's midpoint is the sagitta. For example, a half circle of radius 1 has
                // a chord of 2 and a sagitta of 1, so the bulge is 1 × 2 ÷ 2 = 1.
                double param    = (pCurve.EndParam + pCurve.StartParam) / 2.0;
                Point3d thirdPt = pCurve.GetPointAtParameter(param);

                double height       = midPt.DistanceTo(thirdPt);
                double chord        = firstPt.DistanceTo(secondPt);
                // A zero chord, where start and end coincide, gives a bulge of 0 instead of a
                // division by zero.
                double bulge        = (chord == 0.0) ?
                    0.0 : height * 2 / chord;

                // The computed value is never negative, which matches an Arc running
                // counterclockwise about its normal. Read backwards, the arc runs clockwise, so
                // the sign is flipped.
                if (isArcReverse)
                {
                    bulge *= -1;
                }

                Segment segment = new Segment();
                segment._segmentType    = MySegmentType.kArc;
                segment._point          = firstPt;
                segment._bulge          = bulge;
                segments.Add(segment);

                Segment segment1 = new Segment();
                segment1._segmentType   = MySegmentType.kEnd;
                segment1._point         = secondPt;
                segment1._bulge         = 0.0;
                segments.Add(segment1);
            }
            else if (pCurve is Polyline)
            {
                Polyline pPoly = (Polyline)pCurve;
                // Each vertex gives one record holding its point, the bulge of the segment leaving
                // it and its widths. Vertex segment types other than Arc, Line and Point add no
                // record.
                for (int i = 0; i < pPoly.NumberOfVertices; ++i)
                {
                    double startWidth   = pPoly.GetStartWidthAt(i);
                    double endWidth     = pPoly.GetEndWidthAt(i);
                    SegmentType type    = pPoly.GetSegmentType(i);

                    switch (type)
                    {
                        case SegmentType.Arc:
                        {
                            // The arc segment's start point is the vertex itself, and the stored
                            // bulge is kept as it is.
                            CircularArc3d pArc  = pPoly.GetArcSegmentAt(i);
                            double bulge        = pPoly.GetBulgeAt(i);
                            Segment segment;
                            segment._segmentType    = MySegmentType.kArc;
                            segment._point          = pArc.StartPoint;
                            segment._bulge          = bulge;
                            segment._startWidth     = startWidth;
                            segment._endWidth       = endWidth;
                            segments.Add(segment);
                            continue;
                        }
                        
                        case SegmentType.Line:
                        {
                            LineSegment3d pLine = pPoly.GetLineSegmentAt(i);

                            Segment segment;
                            segment._segmentType    = MySegmentType.kLine;
                            segment._point          = pLine.StartPoint;
                            segment._bulge          = 0.0;
                            segment._startWidth     = startWidth;
                            segment._endWidth       = endWidth;
                            segments.Add(segment);

                            continue;
                        }

                        case SegmentType.Point:
                        {
                            Point3d pt  = pPoly.GetPoint3dAt(i);

                            Segment pSegment;
                            pSegment._segmentType   = MySegmentType.kEnd;
                            pSegment._point         = pt;
                            pSegment._bulge         = 0.0;
                            pSegment._startWidth    = startWidth;
                            pSegment._endWidth      = endWidth;
                            segments.Add(pSegment);
                            continue;
                        }

                        default:
                        {
                            continue;
                        }
                    }
                }
            }
            else if (pCurve is Polyline2d)
            {
                Polyline2d pPoly = (Polyline2d)pCurve;

                // Iterating a Polyline2d yields its vertex ids. Each vertex is opened through the
                // transaction, and a nonzero bulge marks its record as an arc.
                foreach (ObjectId vertexId in pPoly)
                {
                    Vertex2d pVertex = null;
                    if ((pVertex = (Vertex2d)_transaction.GetObject(vertexId, OpenMode.ForRead)) != null)
                    {
                        Segment segment;
                        segment._bulge          = pVertex.Bulge;
                        segment._segmentType    = (segment._bulge == 0.0 ? MySegmentType.kLine : MySegmentType.kArc);
                        segment._point          = pVertex.Position;
                        segment._startWidth     = pVertex.StartWidth;
                        segment._endWidth       = pVertex.EndWidth;
                        segments.Add(segment);
                    }
                }
            }
            else if (pCurve is Polyline3d)
            {
                Polyline3d pPoly = (Polyline3d)pCurve;

                // Every record from a Polyline3d is therefore a kLine with zero widths, since the
                // bulge is fixed at 0.
                double startWidth   = 0.0;
                double endWidth     = 0.0;
                //  아직 정보를 못가져오기 때문에 ,0으로만 처리되고 있다!
                foreach (ObjectId vertexId in pPoly)
                {
                    PolylineVertex3d pVertex = null;
                    if ((pVertex = (PolylineVertex3d)_transaction.GetObject(vertexId, OpenMode.ForRead)) != null)
                    {
                        Segment segment;
                        segment._bulge          = 0.0;
                        segment._segmentType    = (segment._bulge == 0.0 ? MySegmentType.kLine : MySegmentType.kArc);
                        segment._point          = pVertex.Position;
                        segment._startWidth     = startWidth;
                        segment._endWidth       = endWidth;
                        segments.Add(segment);
                    }
                }
            }

            // Records come out in vertex order from start to end, except that an Arc read with
            // isArcReverse is listed end first.
            return segments;
        }
    }
}
