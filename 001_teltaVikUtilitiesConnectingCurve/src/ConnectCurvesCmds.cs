/*
 * Defines three AutoCAD commands that each take the pickfirst set or ask for a selection, do all
 * their work inside one transaction, and commit only when a run reaches its end without an
 * exception. CCVS gathers open lines, arcs and polylines into SimpleCurveInfo records and hands
 * them, with a value the user types, to ConnectingActions. It then cleans each polyline that
 * action reports, replacing 2D and 3D polylines with lightweight copies, and asks whether to erase
 * the curves the action lists for removal. LS2A runs only lines through the same ConnectingActions
 * steps with a value of zero, replaces each resulting polyline with an arc or circle through three
 * of its points, and erases the listed curves without asking. BR2O scans lightweight polylines for
 * straight segments whose neighbours run in nearly opposite directions and draws those segments
 * again as red lines.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace teltaVik.Utilities.ConnectingCurves
{
    /// <summary>
    /// Holds only static command methods and no fields, so each run of a command starts from its
    /// own local lists and its own transaction.
    /// </summary>
    public class ConnectCurvesCmds
    {     
        //--------------------------------------------------------------------------------------------------------------------------
        //command name : TELTAVIK_PLUGIN_CCVS
        [CommandMethod("TELTAVIK_PLUGIN", "CCVS", CommandFlags.Modal)]
        public static void Connecting()
        {
            // Receives one record per accepted curve; it is passed to ConnectingActions by
            // reference, and the Run loop below re-reads its Count on every pass.
            List<SimpleCurveInfo> curveList = new List<SimpleCurveInfo>();

            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            // Every read and write below goes through this one transaction; the using block
            // disposes it even on the early returns, which leave nothing committed.
            Transaction acTrans = acDoc.Database.TransactionManager.StartTransaction();
            using (acTrans)
            {
                try
                {
                    Editor acEditor = acDoc.Editor;
                    // SelectImplied returns the pickfirst set, and its status is Error when
                    // nothing was preselected, which is the case that falls back to an interactive
                    // prompt.
                    PromptSelectionResult selSet = acEditor.SelectImplied();

                    if (selSet.Status == PromptStatus.Error)
                    {
                        PromptSelectionOptions selSetOpt = new PromptSelectionOptions();
                        selSetOpt.MessageForAdding = "\nSelect curves : ";
                        selSet = acEditor.GetSelection(selSetOpt);
                    }
                    else
                    {
                        // Clearing the pickfirst set once it has been taken means the preselected
                        // objects are not still selected when the command ends.
                        acEditor.SetImpliedSelection(new ObjectId[0]);
                    }
                                        
                    // Any status other than OK, such as a cancelled prompt, leaves through the
                    // return below without changing the drawing.
                    if (selSet.Status == PromptStatus.OK)
                    {
                        ObjectId[] objIds = selSet.Value.GetObjectIds();

                        foreach (ObjectId objId in objIds)
                        {
                            DBObject dbObj = acTrans.GetObject(objId, OpenMode.ForRead);

                            // Only these five entity types are collected; circles, splines and
                            // anything else in the selection are passed over without a message.
                            if (dbObj is Line || dbObj is Arc || dbObj is Polyline || dbObj is Polyline2d || dbObj is Polyline3d)
                            {
                                // Closed polylines of all three kinds are skipped, so only open
                                // paths with two free ends reach the list.
                                if (dbObj is Polyline && (dbObj as Polyline).Closed) continue;
                                else if (dbObj is Polyline2d && (dbObj as Polyline2d).Closed) continue;
                                else if (dbObj is Polyline3d && (dbObj as Polyline3d).Closed) continue;
                                                                
                                Curve membCurve = (Curve)dbObj;
                                SimpleCurveInfo objInfo = new SimpleCurveInfo();
                                objInfo._startPoint = membCurve.StartPoint;
                                objInfo._endPoint = membCurve.EndPoint;
                                objInfo._objectId = objId;
                                // The distance measured at EndParam from the start is the whole
                                // curve length, e.g. 10 for a line from (0,0) to (10,0).
                                objInfo._length = membCurve.GetDistanceAtParameter(membCurve.EndParam);

                                curveList.Add(objInfo);
                            }
                        }
                    }
                    else return;
                 
                    // An empty list, for example when the selection held only closed polylines,
                    // skips all work but still reaches Commit, which then has nothing to save.
                    if (curveList.Count == 0) { }
                    else
                    {
                        PromptDoubleOptions options = new PromptDoubleOptions("\nInput limits length : ");
                        // The entered number is used only as the limits argument to
                        // ConnectingActions; a cancelled prompt skips the whole connecting stage.
                        PromptDoubleResult dist = acDoc.Editor.GetDouble(options);

                        if (dist.Status == PromptStatus.OK)
                        {
                            double limits = dist.Value;

                            ProgressMeter progressCommand = new ProgressMeter();
                            progressCommand.Start("Connecting Curves...");
                            // The meter limit equals the number of collected curves, which matches
                            // one tick per Run call in the loop.
                            progressCommand.SetLimit(curveList.Count);

                            // The action is given this transaction, so work it does through it
                            // commits or aborts together with the rest of the command.
                            ConnectingActions action = new ConnectingActions(acTrans, ref curveList, ref limits);

                            for (int i = 0; i < curveList.Count; i++)
                            {
                                // Run is called once per collected curve and receives no index, so
                                // anything that carries over from one call to the next has to live
                                // inside the action object.
                                action.Run();
                                progressCommand.MeterProgress();
                            }
                            
                            progressCommand.Stop();

                            // The Hashtable values are cast to ObjectId below; its keys are never
                            // read.
                            Hashtable connectingList = action.GetContainCurves();

                            if (connectingList.Count > 0)
                            {
                                // The block table record is taken from the owner of the first
                                // reported object and reused for every later one, so all converted
                                // polylines are appended to that one space.
                                BlockTableRecord btr = null;
                                IDictionaryEnumerator connectEnum = connectingList.GetEnumerator();

                                while (connectEnum.MoveNext())
                                {
                                    DBObject dbObj = null;

                                    // The object is opened for write because it may be edited in
                                    // place or erased.
                                    if (null != (dbObj = acTrans.GetObject((ObjectId)connectEnum.Value, OpenMode.ForWrite, false)))
                                    {
                                        Polyline connectingPolyline = null;
                                        bool isTransform = false;

                                        try
                                        {
                                            if (btr == null) btr = (BlockTableRecord)acTrans.GetObject(dbObj.OwnerId, OpenMode.ForWrite);

                                            // A lightweight Polyline is edited in place, while 2D
                                            // and 3D polylines are copied into a new lightweight
                                            // Polyline; isTransform marks that the copy must later
                                            // replace the original.
                                            if (dbObj is Polyline) connectingPolyline = dbObj as Polyline;
                                            else if (dbObj is Polyline2d)
                                            {
                                                Polyline2d connector = dbObj as Polyline2d;
                                                connectingPolyline = new Polyline();
                                                // With transferId false the new polyline does not
                                                // take over the source's ObjectId, so the original
                                                // stays in the drawing until it is erased below.
                                                connectingPolyline.ConvertFrom(connector, false);
                                                isTransform = true;
                                            }
                                            else if (dbObj is Polyline3d)
                                            {
                                                Polyline3d connector = dbObj as Polyline3d;
                                                connectingPolyline = new Polyline();
                                                connectingPolyline.ConvertFrom(connector, false);
                                                isTransform = true;
                                            }

                                            // Removing a vertex inside this loop shifts the later
                                            // segments down. The segment that moves into slot i is
                                            // then skipped, so one pass may leave some of them in
                                            // place. Zero-length line segments within 1e-7 are
                                            // dropped, and arc segments are kept.
                                            for (int i = 0; i < connectingPolyline.NumberOfVertices; i++)
                                            {
                                                switch (connectingPolyline.GetSegmentType(i))
                                                {
                                                    case SegmentType.Line:
                                                        {
                                                            if (connectingPolyline.GetLineSegmentAt(i).Length <= 0.0000001) connectingPolyline.RemoveVertexAt(i);
                                                            continue;
                                                        }
                                                    case SegmentType.Arc:
                                                        {
                                                            continue;
                                                        }
                                                    default: continue;
                                                }
                                            }

                                            // Only converted copies are swapped in: the original
                                            // is erased first, then the cleaned copy is appended
                                            // to the shared block table record and registered with
                                            // the transaction.
                                            if (isTransform)
                                            {
                                                dbObj.Erase(true);

                                                btr.AppendEntity(connectingPolyline);
                                                acTrans.AddNewlyCreatedDBObject(connectingPolyline, true);
                                            }
                                        }
                                        // A failure here rolls back the whole command, like any other.
                                        catch { throw; }
                                    }
                               }
                            }
                     
                            // These ObjectIds come from ConnectingActions, and none of them is
                            // erased unless the user agrees.
                            List<ObjectId> _removeCurves = action.GetRemoveCurves();
                            if (_removeCurves.Count > 0)
                            {
                                PromptKeywordOptions pso = new PromptKeywordOptions(string.Format("\nThere are {0} connecting objects. Do you want to delete ? (Y/N)",_removeCurves.Count));
                                // AllowNone lets the user press Enter at this prompt, and Yes is
                                // set as the default keyword.
                                pso.AllowNone = true;
                                pso.Keywords.Add("Yes");
                                pso.Keywords.Add("No");
                                pso.Keywords.Default = "Yes";
                                PromptResult pr = acDoc.Editor.GetKeywords(pso);
                                string _answer = pr.StringResult;

                                // Erasing happens only when the prompt returns OK and the chosen
                                // keyword is exactly Yes; No or a cancel keeps every listed curve.
                                if (pr.Status == PromptStatus.OK && _answer == "Yes")
                                {
                                    for (int i = 0; i < _removeCurves.Count; i++)
                                    {
                                        DBObject dbObj = null;
                                        // Erase with no argument marks the object erased, the same
                                        // as Erase(true).
                                        if (null != (dbObj = acTrans.GetObject(_removeCurves[i], OpenMode.ForWrite, false))) dbObj.Erase();
                                    }
                                }
                            }
                            else
                            {
                                // This message appears whenever the removal list is empty, even if
                                // polylines were cleaned above.
                                acDoc.Editor.WriteMessage("\nConnecting object does not exist.");
                            }
                        }
                    }
                    // Commit is reached on every path that neither returned early nor threw,
                    // including the case with no collected curves.
                    acTrans.Commit();
                }
                catch (System.Exception ex)
                {
                    // Aborting discards every change made in this run, including converted
                    // polylines and erased curves, before the error text is printed.
                    acTrans.Abort();
                    acDoc.Editor.WriteMessage("\nError : {0}", ex.Message);
                }
                finally
                {
                    acTrans.Dispose();
                }
            }
        }

        //--------------------------------------------------------------------------------------------------------------------------
        //command name : TELTAVIK_PLUGIN_LS2A
        [CommandMethod("TELTAVIK_PLUGIN", "LS2A", CommandFlags.Modal)]
        public static void Lines2Arc()
        {
            // Only Line entities are collected here, whereas CCVS also takes arcs and polylines.
            List<SimpleCurveInfo> curveList = new List<SimpleCurveInfo>();

            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            Transaction acTrans = acDoc.Database.TransactionManager.StartTransaction();
            using (acTrans)
            {
                try
                {
                    Editor acEditor = acDoc.Editor;
                    // Selection works the same way as in CCVS: the pickfirst set if there is one,
                    // otherwise a prompt asking for lines.
                    PromptSelectionResult selSet = acEditor.SelectImplied();

                    if (selSet.Status == PromptStatus.Error)
                    {
                        PromptSelectionOptions selSetOpt = new PromptSelectionOptions();
                        selSetOpt.MessageForAdding = "\nSelect lines : ";
                        selSet = acEditor.GetSelection(selSetOpt);
                    }
                    else
                    {
                        acEditor.SetImpliedSelection(new ObjectId[0]);
                    }

                    if (selSet.Status == PromptStatus.OK)
                    {
                        ObjectId[] objIds = selSet.Value.GetObjectIds();

                        foreach (ObjectId objId in objIds)
                        {
                            DBObject dbObj = acTrans.GetObject(objId, OpenMode.ForRead);

                            // Arcs, polylines and all other types are ignored, so every shape
                            // built below starts from straight lines.
                            if (dbObj is Line)
                            {
                                Curve membCurve = (Curve)dbObj;
                                SimpleCurveInfo objInfo = new SimpleCurveInfo();
                                objInfo._startPoint = membCurve.StartPoint;
                                objInfo._endPoint = membCurve.EndPoint;
                                objInfo._objectId = objId;
                                objInfo._length = membCurve.GetDistanceAtParameter(membCurve.EndParam);

                                curveList.Add(objInfo);
                            }
                        }
                    }
                    else return;

                    if (curveList.Count == 0) { }
                    else
                    {
                        {
                            // Unlike CCVS there is no prompt; zero is always passed as the limits
                            // value.
                            double limits = 0.0;

                            ProgressMeter progressCommand = new ProgressMeter();
                            progressCommand.Start("Change arc ...");
                            progressCommand.SetLimit(curveList.Count);

                            // As in CCVS, curveList and limits go in by reference along with this
                            // transaction, and Run is then called once per collected line.
                            ConnectingActions action = new ConnectingActions(acTrans, ref curveList, ref limits);

                            for (int i = 0; i < curveList.Count; i++)
                            {
                                action.Run();
                                progressCommand.MeterProgress();
                            }

                            progressCommand.Stop();

                            // Each value in this table is opened as a polyline source for one
                            // fitted arc or circle.
                            Hashtable connectingList = action.GetContainCurves();

                            if (connectingList.Count > 0)
                            {
                                BlockTableRecord btr = null;
                                IDictionaryEnumerator connectEnum = connectingList.GetEnumerator();

                                while (connectEnum.MoveNext())
                                {
                                    DBObject dbObj = null;
                                    if (null != (dbObj = acTrans.GetObject((ObjectId)connectEnum.Value, OpenMode.ForWrite, false)))
                                    {
                                        Polyline connectingPolyline = null;

                                        try
                                        {
                                            // The owner of the first reported object becomes the
                                            // block table record for every arc or circle created
                                            // below.
                                            if (btr == null) btr = (BlockTableRecord)acTrans.GetObject(dbObj.OwnerId, OpenMode.ForWrite);

                                            // 2D and 3D polylines are copied into a lightweight
                                            // Polyline only to read its geometry; that copy is
                                            // never added to the drawing, and the original is what
                                            // gets erased after the arc is made.
                                            if (dbObj is Polyline) connectingPolyline = dbObj as Polyline;
                                            else if (dbObj is Polyline2d) { Polyline2d connector = dbObj as Polyline2d; connectingPolyline = new Polyline(); connectingPolyline.ConvertFrom(connector, false); }
                                            else if (dbObj is Polyline3d) { Polyline3d connector = dbObj as Polyline3d; connectingPolyline = new Polyline(); connectingPolyline.ConvertFrom(connector, false); }

                                            for (int i = 0; i < connectingPolyline.NumberOfVertices; i++)
                                            {
                                                switch (connectingPolyline.GetSegmentType(i))
                                                {
                                                    case SegmentType.Line:
                                                        {
                                                            if (connectingPolyline.GetLineSegmentAt(i).Length <= 0.0000001) connectingPolyline.RemoveVertexAt(i);
                                                            continue;
                                                        }
                                                    case SegmentType.Arc:
                                                        {
                                                            // Arc segments are removed as well as near-zero line
                                                            // segments, so the shape that is fitted rests on the
                                                            // straight-segment vertices.
                                                            connectingPolyline.RemoveVertexAt(i);
                                                            continue;
                                                        }
                                                    default: continue;
                                                }
                                            }

                                            // Polylines with two or fewer vertices are left
                                            // unchanged and keep their place in the drawing.
                                            if (connectingPolyline.NumberOfVertices > 2)
                                            {
                                                // A lightweight polyline's parameter runs from 0 at
                                                // its first vertex up by one per segment, e.g. 0 to
                                                // 4 for five vertices.
                                                double _start = connectingPolyline.StartParam;
                                                double _end = connectingPolyline.EndParam;
                                                Point3d _startpt = connectingPolyline.GetPointAtParameter(_start);
                                                Point3d _endpt = connectingPolyline.GetPointAtParameter(_end);
                                                Point3d _middlept;
                                                Curve arcOrCircle = null;
                                                CircularArc3d _ac3d = null;

                                                // Matching start and end points mean the path
                                                // returns to where it began, so a full Circle is
                                                // fitted instead of an Arc.
                                                if (_endpt == _startpt)
                                                {
                                                    _middlept = connectingPolyline.GetPointAtParameter((_end - _start) / 2.0);
                                                    // The third point is taken at parameter _end divided
                                                    // by the vertex count, e.g. 4 / 5 = 0.8 for five
                                                    // vertices, which lies on the first segment, so it
                                                    // differs from both the start and the half-way
                                                    // point.
                                                    _endpt = connectingPolyline.GetPointAtParameter(_end / connectingPolyline.NumberOfVertices);

                                                    _ac3d = new CircularArc3d(_startpt, _middlept, _endpt);
                                                    // Only the center, normal and radius of the fitted
                                                    // arc are kept, because a Circle needs no angles.
                                                    arcOrCircle = new Circle(_ac3d.Center, _ac3d.Normal, _ac3d.Radius);
                                                }
                                                else
                                                {
                                                    // The half-way parameter (_end - _start) / 2 is 2
                                                    // for parameters 0 to 4, which is the third of five
                                                    // vertices.
                                                    _middlept = connectingPolyline.GetPointAtParameter((_end - _start) / 2.0);

                                                    // The three cross terms add up to twice the signed
                                                    // area of the triangle start, middle, end in the XY
                                                    // plane; e.g. (0,0), (1,1), (2,0) give 0 - 2 + 0 =
                                                    // -2, a clockwise turn.
                                                    double _winding = 0.0;
                                                    _winding += (_startpt.X * _middlept.Y - _middlept.X * _startpt.Y);
                                                    _winding += (_middlept.X * _endpt.Y - _endpt.X * _middlept.Y);
                                                    _winding += (_endpt.X * _startpt.Y - _startpt.X * _endpt.Y);

                                                    // For a clockwise triple the points are passed end
                                                    // first, so the arc is always fitted through them in
                                                    // counterclockwise order; Z values play no part in
                                                    // this test.
                                                    if (_winding < 0.0) { _ac3d = new CircularArc3d(_endpt, _middlept, _startpt); }//Clockwise
                                                    else { _ac3d = new CircularArc3d(_startpt, _middlept, _endpt); }//CounterClockwise

                                                    Point3d center = _ac3d.Center;
                                                    Vector3d norVec = _ac3d.Normal;
                                                    Vector3d refVec = _ac3d.ReferenceVector;
                                                    Plane basePlane = new Plane(center, norVec);

                                                    // Arc measures its angles from an axis derived from
                                                    // its normal, while CircularArc3d measures them from
                                                    // its own ReferenceVector, so adding the reference
                                                    // vector's angle on the plane moves the start and
                                                    // end angles into Arc's frame.
                                                    double angleOnPlane = refVec.AngleOnPlane(basePlane);

                                                    arcOrCircle = new Arc(center, norVec, _ac3d.Radius,
                                                        _ac3d.StartAngle + angleOnPlane, _ac3d.EndAngle + angleOnPlane);
                                                }

                                                // Defaults are set first, and whatever
                                                // EntityProperty.PropertyCopyTo takes from the
                                                // source polyline then replaces the defaults it
                                                // covers.
                                                arcOrCircle.SetDatabaseDefaults();
                                                EntityProperty.PropertyCopyTo(dbObj, arcOrCircle);

                                                btr.AppendEntity(arcOrCircle);
                                                acTrans.AddNewlyCreatedDBObject(arcOrCircle, true);
                                                // The temporary geometry object is disposed once its
                                                // values have been read, and the source polyline is
                                                // erased so that only the new arc or circle remains;
                                                // an exception anywhere in this block is caught and
                                                // the loop moves on to the next polyline.
                                                _ac3d.Dispose();
                                                dbObj.Erase();
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }

                            // Unlike CCVS, the listed curves are erased straight away, with no
                            // prompt.
                            List<ObjectId> _removeCurves = action.GetRemoveCurves();
                            if (_removeCurves.Count > 0)
                            {
                                {
                                    for (int i = 0; i < _removeCurves.Count; i++)
                                    {
                                        DBObject dbObj = null;
                                        if (null != (dbObj = acTrans.GetObject(_removeCurves[i], OpenMode.ForWrite, false))) dbObj.Erase();
                                    }
                                }
                            }
                            else
                            {
                                // This message appears whenever the removal list is empty, even if
                                // arcs or circles were created above.
                                acDoc.Editor.WriteMessage("\nConnecting object does not exist.");
                            }
                        }
                    }
                    // Commit keeps the new arcs and circles and the erasures; an exception outside
                    // the per-polyline block aborts all of them instead.
                    acTrans.Commit();
                }
                catch (System.Exception ex)
                {
                    acTrans.Abort();
                    acDoc.Editor.WriteMessage("\nError : {0}", ex.Message);
                }
                finally
                {
                    acTrans.Dispose();
                }
            }
        }

        //--------------------------------------------------------------------------------------------------------------------------
        //command name : TELTAVIK_PLUGIN_BR2O
        [CommandMethod("TELTAVIK_PLUGIN", "BR2O", CommandFlags.Modal)]
        public static void BlockedRoadOpen()
        {
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            Transaction acTrans = acDoc.Database.TransactionManager.StartTransaction();
            using (acTrans)
            {
                try
                {
                    Editor acEditor = acDoc.Editor;
                    // Selection follows the same pickfirst-or-prompt pattern as the other
                    // commands, here asking for polylines.
                    PromptSelectionResult selSet = acEditor.SelectImplied();

                    if (selSet.Status == PromptStatus.Error)
                    {
                        PromptSelectionOptions selSetOpt = new PromptSelectionOptions();
                        selSetOpt.MessageForAdding = "\nSelect polylines : ";
                        selSet = acEditor.GetSelection(selSetOpt);
                    }
                    else
                    {
                        acEditor.SetImpliedSelection(new ObjectId[0]);
                    }

                    if (selSet.Status == PromptStatus.OK)
                    {
                        // blockId ends up as the owner of the last Polyline read, and every red
                        // line is appended to that block table record.
                        ObjectId blockId = new ObjectId();

                        List<LineSegment3d> realSegments = new List<LineSegment3d>();

                        ObjectId[] objIds = selSet.Value.GetObjectIds();

                        // Both passes tick once per selected object, whether or not it is a
                        // polyline.
                        ProgressMeter progressCommand = new ProgressMeter();
                        progressCommand.Start("Analyzing vertices...");
                        progressCommand.SetLimit(objIds.Length);

                        // checkPts receives both endpoints of every straight segment from every
                        // selected polyline before any polyline is tested, so it holds points from
                        // the whole selection by the time IsTargetPoint is called.
                        CheckPointList checkPts = new CheckPointList();

                        foreach (ObjectId objId in objIds)
                        {
                            DBObject dbObj = acTrans.GetObject(objId, OpenMode.ForRead);

                            // Only lightweight polylines are read; 2D and 3D polylines and all
                            // other entities add nothing.
                            if (dbObj is Polyline)
                            {
                                blockId = dbObj.OwnerId;

                                Polyline LWPoly = (Polyline)dbObj;

                                for (int i = 0; i < LWPoly.NumberOfVertices; i++)
                                {
                                    SegmentType st = LWPoly.GetSegmentType(i);

                                    // Arc segments contribute no points here and no segments in
                                    // the second pass.
                                    if (st == SegmentType.Line)
                                    {
                                        LineSegment3d _line = LWPoly.GetLineSegmentAt(i);

                                        checkPts.add(_line.StartPoint);
                                        checkPts.add(_line.EndPoint);
                                    }
                                }
                            }
                            progressCommand.MeterProgress();
                        }
                        progressCommand.Stop();

                        ProgressMeter progressCommand1 = new ProgressMeter();
                        progressCommand1.Start("Searching closed lines...");
                        progressCommand1.SetLimit(objIds.Length);

                        foreach (ObjectId objId in objIds)
                        {
                            // In the second pass each object's straight segments are gathered
                            // again, in vertex order, into a fresh list.
                            List<LineSegment3d> tempSegments = new List<LineSegment3d>();
                            DBObject dbObj = acTrans.GetObject(objId, OpenMode.ForRead);

                            if (dbObj is Polyline)
                            {
                                blockId = dbObj.OwnerId;

                                Polyline LWPoly = (Polyline)dbObj;

                                for (int i = 0; i < LWPoly.NumberOfVertices; i++)
                                {
                                    SegmentType st = LWPoly.GetSegmentType(i);

                                    if (st == SegmentType.Line)
                                    {
                                        LineSegment3d _line = LWPoly.GetLineSegmentAt(i);
                                        tempSegments.Add(_line);
                                    }
                                }
                            }
                            // Polylines with three or fewer straight segments are not tested.
                            if (tempSegments.Count > 3)
                            {
                                for (int i = 0; i < tempSegments.Count; i++)
                                {
                                    // Each segment is tested as the middle of a triple, with
                                    // indices wrapping by modulo; e.g. with 4 segments, i = 3
                                    // gives prev 3, targ 0, post 1, so the first segment is also
                                    // checked against the last, even on an open polyline.
                                    LineSegment3d prev = tempSegments[i];
                                    LineSegment3d targ = tempSegments[(i + 1) % tempSegments.Count];
                                    LineSegment3d post = tempSegments[(i + 2) % tempSegments.Count];

                                    Vector3d prevVec = prev.Direction;
                                    Vector3d postVec = post.Direction;

                                    // A cosine below -0.7 means prev and post point in nearly
                                    // opposite directions, at an angle above about 134 degrees;
                                    // e.g. (1,0,0) and (-1,0,0) give -1 and pass, while (1,0,0)
                                    // and (0,1,0) give 0 and fail. Both ends of the middle segment
                                    // must also pass IsTargetPoint.
                                    if (Math.Cos(prevVec.GetAngleTo(postVec)) < -0.7 && checkPts.IsTargetPoint(targ.StartPoint) && checkPts.IsTargetPoint(targ.EndPoint))
                                    {
                                        realSegments.Add(targ);
                                    }
                                }
                            }
                            progressCommand1.MeterProgress();
                        }
                        progressCommand1.Stop();

                        // The record is opened for write only once, after both passes have
                        // finished.
                        BlockTableRecord btr = (BlockTableRecord)acTrans.GetObject(blockId, OpenMode.ForWrite);

                        for (int i = 0; i < realSegments.Count; i++)
                        {
                            LineSegment3d segment = realSegments[i];

                            using (Line _line = new Line(segment.StartPoint, segment.EndPoint))
                            {
                                // ColorIndex 1 is red in the AutoCAD color index, so each found
                                // segment is drawn as a new red Line over it while the polylines
                                // themselves stay unchanged.
                                _line.ColorIndex = 1;

                                btr.AppendEntity(_line);
                                acTrans.AddNewlyCreatedDBObject(_line, true);
                            }
                        }
                    }
                    else return;

                    // Commit keeps the red lines; a cancelled selection returns earlier and leaves
                    // the drawing untouched.
                    acTrans.Commit();
                }
                catch (System.Exception ex)
                {
                    acTrans.Abort();
                    acDoc.Editor.WriteMessage("\nError : {0}", ex.Message);
                }
                finally
                {
                    acTrans.Dispose();
                }
            }
        }
    }
}
