/*
 * Declares four AutoCAD commands, each running in its own transaction. CCVS and LS2A read the
 * pick-first set or prompt for a selection, wrap the usable curves as SimpleCurveInfo records and
 * hand the list to ConnectingActions. They then rework each entity reported in the Hashtable from
 * GetContainCurves and erase the ids from GetRemoveCurves. CCVS asks for a joining distance,
 * cleans each reported polyline and confirms before erasing; LS2A fixes the distance at zero,
 * replaces each reported polyline with an Arc and erases without asking. BR2O counts the segment
 * ends of the selected polylines in a CheckPointList and draws red lines over middle segments
 * whose neighbours point nearly opposite ways, while REMCCVS calls RegistryUpdate and prints a
 * notice.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ACDB = Autodesk.AutoCAD.DatabaseServices;
using ACED = Autodesk.AutoCAD.EditorInput;
using ACGE = Autodesk.AutoCAD.Geometry;
using teltaVik.Utilities.DemandLoading;

namespace teltaVik.Utilities.ConnectingCurves
{
    /// <summary>
    /// コマンドクラスです。
    /// </summary>
    public class ConnectCurvesCmds
    {
        //******************************************
        //--- コマンド
        //******************************************
        /// <summary>
        /// 図面内のラインやポリラインをつなぎます。
        /// </summary>
        [CommandMethod("TELTAVIK_PLUGIN", "CCVS", CommandFlags.UsePickSet)]
        public static void Connecting()
        {
            // One record per usable curve goes here; when it stays empty, no distance is asked for
            // and the database is left unchanged.
            List<SimpleCurveInfo> datas = new List<SimpleCurveInfo>();
            // Only the active drawing is used. Leaving the using block below without Commit
            // discards every change, so the early returns alter nothing in the database.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            using (ACDB.Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    //対象ラインコレクション
                    ACED.Editor ed = doc.Editor;
                    // With CommandFlags.UsePickSet, objects selected before the command are read
                    // first. Only an Error status from that read, meaning there was none, falls
                    // back to an interactive prompt.
                    PromptSelectionResult filterRes = ed.SelectImplied();
                    if (filterRes.Status == PromptStatus.Error)
                    {
                        // The prompt accepts any entity type; unwanted types are filtered out
                        // after the ids are read.
                        PromptSelectionOptions pso = new PromptSelectionOptions();
                        pso.MessageForAdding = "\nSelect curves : ";
                        filterRes = ed.GetSelection(pso);
                    }
                    else
                    {
                        // When a pick-first set was used, it is emptied here so the same objects
                        // are not read again as an implied selection later.
                        ed.SetImpliedSelection(new ObjectId[0]);
                    }

                    // Only OK goes on. A cancelled or empty selection returns at once inside the
                    // using block, so the uncommitted transaction is disposed with no change.
                    if (filterRes.Status == PromptStatus.OK)
                    {
                        ObjectId[] ids = filterRes.Value.GetObjectIds();
                        foreach (ObjectId id in ids)
                        {
                            //対象外のエンティティを除外
                            DBObject dbObj = trans.GetObject(id, OpenMode.ForRead);
                            // Lines, Arcs and the three polyline kinds are the only types kept;
                            // anything else in the selection is skipped without a message.
                            if (dbObj is ACDB.Line || dbObj is ACDB.Arc ||
                                dbObj is ACDB.Polyline || dbObj is ACDB.Polyline2d || dbObj is ACDB.Polyline3d)
                            {
                                //閉じているポリラインを除外
                                if (dbObj is ACDB.Polyline)
                                {
                                    // Closed polylines are skipped because their start and end
                                    // coincide and leave no free end to join; Line and Arc have no
                                    // closed state to test.
                                    Polyline plObj = (Polyline)dbObj;
                                    if (plObj.Closed) continue;
                                }
                                else if (dbObj is ACDB.Polyline2d)
                                {
                                    Polyline2d plObj = (Polyline2d)dbObj;
                                    if (plObj.Closed) continue;
                                }
                                else if (dbObj is ACDB.Polyline3d)
                                {
                                    Polyline3d plObj = (Polyline3d)dbObj;
                                    if (plObj.Closed) continue;
                                }

                                // Every kept type derives from Curve, so this cast holds; the
                                // start point, end point and id are copied by value into the
                                // record.
                                ACDB.Curve cuvObj = (ACDB.Curve)dbObj;
                                SimpleCurveInfo sci = new SimpleCurveInfo();
                                sci._startPoint = cuvObj.StartPoint;
                                sci._endPoint = cuvObj.EndPoint;
                                sci._objectId = id;
                                // The distance at the end parameter is the full length of the
                                // curve, e.g. a Line from (0,0,0) to (3,4,0) gets 5.
                                sci._length = cuvObj.GetDistanceAtParameter(cuvObj.EndParam);

                                datas.Add(sci);
                            }
                        }
                    }
                    else
                    {
                        return;
                    }

                    //つなぎ処理
                    if (datas.Count != 0)
                    {
                        //制限値
                        PromptDoubleResult res = doc.Editor.GetDouble("\nInput limits length : ");
                        // A cancelled or invalid distance skips all joining, yet the transaction
                        // is still committed, which leaves the drawing as it was.
                        if (res.Status == PromptStatus.OK)
                        {
                            // The value is passed by ref to ConnectingActions, whose search
                            // methods test endpoint closeness with a Tolerance built from a limits
                            // value; with 0.5, ends at (10,0) and (10.3,0) are 0.3 apart and count
                            // as meeting.
                            double limits = res.Value;

                            //プログレスメータ
                            ProgressMeter pm = new ProgressMeter();
                            // The meter limit equals datas.Count, which is also the number of Run
                            // calls in the loop below, so the meter advances once per call.
                            pm.Start("Connecting Curves...");
                            pm.SetLimit(datas.Count);

                            // つなぎ処理開始(制限値の範囲内でつなぐ)
                            ConnectingActions ca = new ConnectingActions(trans, ref datas, ref limits);
                            for (int i = 0; i < datas.Count; i++)
                            {
                                ca.Run();
                                pm.MeterProgress();
                            }
                            pm.Stop();

                            //--- 連結直線を作成
                            System.Collections.Hashtable ht = ca.GetContainCurves();
                            // The table is keyed by each id's hash code, and its values are
                            // ObjectIds. Hashtable enumeration order is not the key order.
                            if (ht.Count > 0)
                            {
                                // The owner of the first entity opened from the table is kept and
                                // reused, so every converted polyline is appended to that one
                                // block table record.
                                BlockTableRecord btr = null;
                                System.Collections.IDictionaryEnumerator iter;
                                for (iter = ht.GetEnumerator(); iter.MoveNext(); )
                                {
                                    DBObject dbObj = null;
                                    ObjectId objId = (ObjectId)iter.Value;
                                    if (null != (dbObj = trans.GetObject(objId, OpenMode.ForWrite)))
                                    {
                                        Polyline plObj = null;
                                        bool isTransform = false;
                                        try
                                        {
                                            if (null == btr) btr = (BlockTableRecord)trans.GetObject(dbObj.OwnerId, OpenMode.ForWrite);

                                            // A lightweight Polyline is edited in place; a
                                            // Polyline2d or Polyline3d is copied into a new
                                            // Polyline and flagged so the original can be replaced
                                            // afterwards.
                                            if (dbObj is ACDB.Polyline)
                                            {
                                                plObj = dbObj as Polyline;
                                            }
                                            else if (dbObj is ACDB.Polyline2d)
                                            {
                                                Polyline2d pl2dObj = dbObj as Polyline2d;
                                                plObj = new Polyline();
                                                // With false as the second argument, the new
                                                // Polyline does not take over the source entity's
                                                // id, so it has to be appended and registered as a
                                                // new entity further down.
                                                plObj.ConvertFrom(pl2dObj, false);
                                                isTransform = true;
                                            }
                                            else if (dbObj is ACDB.Polyline3d)
                                            {
                                                Polyline3d pl3dObj = dbObj as Polyline3d;
                                                plObj = new Polyline();
                                                plObj.ConvertFrom(pl3dObj, false);
                                                isTransform = true;
                                            }

                                            // Removes the vertex that starts each coincident
                                            // segment and each line segment of 1e-07 or less, then
                                            // tests the vertex that moved into its place. Arc
                                            // segments are kept as they are.
                                            for (int i = 0; i < plObj.NumberOfVertices; i++)
                                            {
                                                // For vertices (0,0), (0,0), (5,0), segment 0 is
                                                // Coincident, vertex 0 is removed and i goes back to
                                                // 0; the new segment 0 from (0,0) to (5,0) is a Line
                                                // of length 5 and is kept.
                                                SegmentType st = plObj.GetSegmentType(i);
                                                switch (st)
                                                {
                                                    case SegmentType.Arc:
                                                        continue;
                                                    case SegmentType.Line:
                                                        ACGE.LineSegment3d line = plObj.GetLineSegmentAt(i);
                                                        // 1e-07 is the largest length still treated as zero,
                                                        // e.g. a segment 5e-08 long is removed and one 2e-07
                                                        // long stays.
                                                        if (line.Length > 1e-07) continue;
                                                        plObj.RemoveVertexAt(i--);
                                                        break;
                                                    case SegmentType.Coincident:
                                                        plObj.RemoveVertexAt(i--);
                                                        break;
                                                }
                                            }

                                            // Only converted polylines are swapped: the source
                                            // entity is erased and the cleaned copy is added to
                                            // btr, so a Polyline2d or Polyline3d ends up as a
                                            // lightweight Polyline.
                                            if (isTransform)
                                            {
                                                //Polyline3dはBulgeが変更できず、円弧に直した結果が変になっているので対応
                                                dbObj.Erase(true);
                                                btr.AppendEntity(plObj);
                                                // Registering the new polyline with the transaction
                                                // ties it to the same Commit or Abort as every other
                                                // change in this command.
                                                trans.AddNewlyCreatedDBObject(plObj, true);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }//end.Create Line

                            //--- 削除対象のリストが存在する場合には結合ラインを削除する
                            List<ObjectId> list = ca.GetRemoveCurves();
                            // The list holds the curves absorbed into every chain found.
                            if (list.Count > 0)
                            {
                                //プロンプトメッセージのフォーマット
                                string msg = string.Format(
                                    "\nThere are {0} connecting objects. Do you want to delete ? (Y/N)", list.Count);
                                // The prompt shows how many curves would be erased; only Yes and
                                // No are offered, and Yes is the default keyword.
                                PromptKeywordOptions pko = new PromptKeywordOptions(msg);
                                pko.AllowNone = true;
                                pko.Keywords.Add("Yes");
                                pko.Keywords.Add("No");
                                pko.Keywords.Default = "Yes";
                                PromptResult retPro = doc.Editor.GetKeywords(pko);
                                // Erasing happens only for an OK status whose result is exactly
                                // Yes; No or a cancel keeps these curves, but the polylines
                                // reworked above are still committed.
                                if (retPro.Status == PromptStatus.OK)
                                {
                                    string result = retPro.StringResult;
                                    if (result == "Yes")
                                    {
                                        //削除
                                        for (int i = 0; i < list.Count; i++)
                                        {
                                            DBObject dbObj = null;
                                            if (null != (dbObj = trans.GetObject(list[i], OpenMode.ForWrite)))
                                            {
                                                // Erase only marks the curve within the transaction;
                                                // it becomes final at Commit, and Abort would
                                                // restore it.
                                                dbObj.Erase();
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With an empty removal list no prompt is shown, and any polyline
                                // cleanup done above is still committed.
                                doc.Editor.WriteMessage("\nConnecting object does not exist.");
                            }
                        }
                    }

                    //正常終了
                    trans.Commit();
                }
                catch (System.Exception ex)
                {
                    //異常終了
                    trans.Abort();
                    // Abort rolls back every change made since StartTransaction, including new
                    // polylines and erasures, before the message is printed.
                    doc.Editor.WriteMessage("\nError : {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// 図面内のラインを円弧に変換します。
        /// </summary>
        [CommandMethod("TELTAVIK_PLUGIN", "LS2A", CommandFlags.UsePickSet)]
        public static void Lines2Arc()
        {
            // Selection handling and record building follow CCVS, except that only Line entities
            // are collected.
            List<SimpleCurveInfo> datas = new List<SimpleCurveInfo>();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            using (ACDB.Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    //対象ラインコレクション
                    ACED.Editor ed = doc.Editor;
                    PromptSelectionResult filterRes = ed.SelectImplied();
                    if (filterRes.Status == PromptStatus.Error)
                    {
                        PromptSelectionOptions pso = new PromptSelectionOptions();
                        pso.MessageForAdding = "\nSelect lines : ";
                        filterRes = ed.GetSelection(pso);
                    }
                    else
                    {
                        ed.SetImpliedSelection(new ObjectId[0]);
                    }

                    if (filterRes.Status == PromptStatus.OK)
                    {
                        ObjectId[] ids = filterRes.Value.GetObjectIds();
                        foreach (ObjectId id in ids)
                        {
                            //対象外のエンティティを除外
                            DBObject dbObj = trans.GetObject(id, OpenMode.ForRead);
                            // Arcs and polylines in the selection are ignored here; only Line
                            // entities produce records.
                            if (dbObj is ACDB.Line)
                            {
                                ACDB.Curve cuvObj = (ACDB.Curve)dbObj;
                                SimpleCurveInfo sci = new SimpleCurveInfo();
                                sci._startPoint = cuvObj.StartPoint;
                                sci._endPoint = cuvObj.EndPoint;
                                sci._objectId = id;
                                sci._length = cuvObj.GetDistanceAtParameter(cuvObj.EndParam);

                                datas.Add(sci);
                            }
                        }
                    }
                    else
                    {
                        return;
                    }

                    //つなぎ処理
                    if (datas.Count != 0)
                    {
                        //プログレスメータ
                        ProgressMeter pm = new ProgressMeter();
                        pm.Start("Change arc ...");
                        pm.SetLimit(datas.Count);

                        // つなぎ処理開始(制限値の範囲内でつなぐ)
                        double limits = 0.0;
                        // No distance is asked for here: limits is fixed at 0.0 before being
                        // passed by ref, whereas CCVS takes it from the user.
                        ConnectingActions ca = new ConnectingActions(trans, ref datas, ref limits);
                        for (int i = 0; i < datas.Count; i++)
                        {
                            ca.Run();
                            pm.MeterProgress();
                        }
                        pm.Stop();

                        //--- 連結直線を作成
                        System.Collections.Hashtable ht = ca.GetContainCurves();
                        if (ht.Count > 0)
                        {
                            // As in CCVS, the owner of the first opened entity is reused as the
                            // target block table record for every new Arc.
                            BlockTableRecord btr = null;
                            System.Collections.IDictionaryEnumerator iter;
                            for (iter = ht.GetEnumerator(); iter.MoveNext(); )
                            {
                                DBObject dbObj = null;
                                ObjectId objId = (ObjectId)iter.Value;
                                if (null != (dbObj = trans.GetObject(objId, OpenMode.ForWrite)))
                                {
                                    // There is no isTransform flag here: a converted Polyline2d or
                                    // Polyline3d copy is never added to the drawing and only
                                    // supplies geometry for the Arc.
                                    Polyline plObj = null;
                                    try
                                    {
                                        if (null == btr) btr = (BlockTableRecord)trans.GetObject(dbObj.OwnerId, OpenMode.ForWrite);

                                        if (dbObj is ACDB.Polyline)
                                        {
                                            plObj = dbObj as Polyline;
                                        }
                                        else if (dbObj is ACDB.Polyline2d)
                                        {
                                            Polyline2d pl2dObj = dbObj as Polyline2d;
                                            plObj = new Polyline();
                                            plObj.ConvertFrom(pl2dObj, false);
                                        }
                                        else if (dbObj is ACDB.Polyline3d)
                                        {
                                            Polyline3d pl3dObj = dbObj as Polyline3d;
                                            plObj = new Polyline();
                                            plObj.ConvertFrom(pl3dObj, false);
                                        }

                                        //連続する重複点を削除
                                        for (int i = 0; i < plObj.NumberOfVertices; i++)
                                        {
                                            // This cleanup matches CCVS. When the source is a
                                            // Polyline, the removals are made on the drawing
                                            // entity itself, and that entity keeps them if it has
                                            // two vertices or fewer and is therefore not replaced.
                                            SegmentType st = plObj.GetSegmentType(i);
                                            switch (st)
                                            {
                                                case SegmentType.Arc:
                                                    continue;
                                                case SegmentType.Line:
                                                    ACGE.LineSegment3d line = plObj.GetLineSegmentAt(i);
                                                    if (line.Length > 1e-07) continue;
                                                    plObj.RemoveVertexAt(i--);
                                                    break;
                                                case SegmentType.Coincident:
                                                    plObj.RemoveVertexAt(i--);
                                                    break;
                                            }
                                        }

                                        //円弧を生成して置き換える
                                        if (plObj.NumberOfVertices > 2)
                                        {
                                            // The arc is fitted through three points: the
                                            // polyline's two ends and ptMd below.
                                            ACGE.Point3d ptSt = plObj.StartPoint;
                                            ACGE.Point3d ptEd = plObj.EndPoint;
                                            // ptMd is the point on the polyline nearest the
                                            // midpoint of the chord, without extending past the
                                            // ends; for ends (0,0) and (10,0) the search starts
                                            // from (5,0).
                                            ACGE.Point3d ptMd = plObj.GetClosestPointTo(new ACGE.Point3d((ptSt.X + ptEd.X) / 2.0, (ptSt.Y + ptEd.Y) / 2.0, (ptSt.Z + ptEd.Z) / 2.0), false);

                                            //三角測量方式により円弧を時計回りか反時計回りのどちらで作成するかを決める
                                            double tri = 0.0;
                                            // tri is twice the signed area of the triangle start,
                                            // middle, end in the XY plane, with Z ignored. For
                                            // (0,0), (5,5), (10,0) the three terms are 0, -50 and
                                            // 0, so tri is -50 and the points run clockwise.
                                            tri += (ptSt.X * ptMd.Y) - (ptMd.X * ptSt.Y);
                                            tri += (ptMd.X * ptEd.Y) - (ptEd.X * ptMd.Y);
                                            tri += (ptEd.X * ptSt.Y) - (ptSt.X * ptEd.Y);

                                            ///円弧を生成(中心点から見た始終点で作られるため"NumberOfVertices>2"を付けること)
                                            ACGE.CircularArc3d cirArc3d = null;
                                            // A clockwise order is reversed so the three-point arc
                                            // is always built counterclockwise; for points in the
                                            // XY plane this gives the arc a normal toward positive
                                            // Z.
                                            if (tri < 0.0)
                                            {
                                                cirArc3d = new ACGE.CircularArc3d(ptEd, ptMd, ptSt);    //外から見た時に右周りで円弧を作る
                                            }
                                            else
                                            {
                                                cirArc3d = new ACGE.CircularArc3d(ptSt, ptMd, ptEd);    //外から見た時に左周りで円弧を作る
                                            }

                                            //ローカル座標の基点を中心点にシフト
                                            ACGE.Point3d cirPtCen = cirArc3d.Center;
                                            ACGE.Vector3d cirVecNor = cirArc3d.Normal;
                                            ACGE.Vector3d cirVecRef = cirArc3d.ReferenceVector;
                                            ACGE.Plane plane = new ACGE.Plane(cirPtCen, cirVecNor);
                                            double angRef = cirVecRef.AngleOnPlane(plane);

                                            //円弧登録用オブジェクトを生成
                                            Autodesk.AutoCAD.DatabaseServices.Arc arc = new Autodesk.AutoCAD.DatabaseServices.Arc(cirPtCen, cirVecNor, cirArc3d.Radius, cirArc3d.StartAngle + angRef, cirArc3d.EndAngle + angRef);
                                            // Defaults are applied first so the properties copied
                                            // next from the source entity are the ones that remain
                                            // on the arc.
                                            arc.SetDatabaseDefaults();
                                            EntityProperty.PropertyCopyTo(dbObj, arc);   //各種プロパティーコピー
                                            btr.AppendEntity(arc);
                                            trans.AddNewlyCreatedDBObject(arc, true);
                                            // The geometry arc was needed only for its center,
                                            // normal, radius and angles, which the Arc entity now
                                            // holds.
                                            cirArc3d.Dispose();

                                            //元のラインを削除
                                            dbObj.Erase();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }//end.Create Line

                        //--- 削除対象のリストが存在する場合には結合ラインを削除する
                        List<ObjectId> list = ca.GetRemoveCurves();
                        // Unlike CCVS, the curves in the removal list are erased without a
                        // confirmation prompt.
                        if (list.Count > 0)
                        {
                            for (int i = 0; i < list.Count; i++)
                            {
                                DBObject dbObj = null;
                                if (null != (dbObj = trans.GetObject(list[i], OpenMode.ForWrite)))
                                {
                                    dbObj.Erase();
                                }
                            }
                        }
                        else
                        {
                            // With nothing to remove, only the message is printed; any arcs
                            // created above are still committed.
                            doc.Editor.WriteMessage("\nConnecting object does not exist.");
                        }
                    }

                    //正常終了
                    trans.Commit();
                }
                catch (System.Exception ex)
                {
                    //異常終了
                    trans.Abort();
                    // Any exception undoes every arc and erasure of this run before the message is
                    // printed.
                    doc.Editor.WriteMessage("\nError : {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// 図面内のポリゴンから建物の中を通っている道路を開くコマンドです。
        /// </summary>
        [CommandMethod("TELTAVIK_PLUGIN", "BR2O", CommandFlags.UsePickSet)]
        public static void BlockedRoadOpen()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            using (ACDB.Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    //対象ラインコレクション
                    ACED.Editor ed = doc.Editor;
                    PromptSelectionResult filterRes = ed.SelectImplied();
                    if (filterRes.Status == PromptStatus.Error)
                    {
                        PromptSelectionOptions pso = new PromptSelectionOptions();
                        pso.MessageForAdding = "\nSelect polylines : ";
                        filterRes = ed.GetSelection(pso);
                    }
                    else
                    {
                        ed.SetImpliedSelection(new ObjectId[0]);
                    }

                    if (filterRes.Status == PromptStatus.OK)
                    {
                        // owId is overwritten by each Polyline read, so the new lines go to the
                        // owner of the last Polyline in the selection.
                        ObjectId owId = new ObjectId();
                        List<ACGE.LineSegment3d> values = new List<ACGE.LineSegment3d>();
                        ObjectId[] ids = filterRes.Value.GetObjectIds();

                        //プログレスメータ
                        ProgressMeter pm = new ProgressMeter();
                        pm.Start("Analyzing vertices...");
                        pm.SetLimit(ids.Length);

                        // In the first pass every end of every straight segment of every selected
                        // Polyline is counted, with points within 0.001 merged. A vertex inside
                        // one polyline is counted twice, as the end of one segment and the start
                        // of the next: for (0,0)-(10,0)-(10,5) the count at (10,0) is 2 and at
                        // each end it is 1.
                        CheckPointList pntList = new CheckPointList();

                        foreach (ObjectId id in ids)
                        {
                            DBObject dbObj = trans.GetObject(id, OpenMode.ForRead);
                            // Only lightweight Polylines are read; other entities add nothing but
                            // still advance the meter.
                            if (dbObj is ACDB.Polyline)
                            {
                                owId = dbObj.OwnerId;
                                Polyline plObj = dbObj as Polyline;
                                for (int i = 0; i < plObj.NumberOfVertices; i++)
                                {
                                    // Arc segments add no points, so a vertex between an arc and a
                                    // line is counted only once, from the line.
                                    SegmentType st = plObj.GetSegmentType(i);
                                    switch (st)
                                    {
                                        case SegmentType.Line:
                                            ACGE.LineSegment3d line = plObj.GetLineSegmentAt(i);
                                            pntList.add(line.StartPoint);
                                            pntList.add(line.EndPoint);
                                            break;
                                    }
                                }
                            }
                            pm.MeterProgress();
                        }
                        pm.Stop();

                        //プログレスメータ
                        ProgressMeter pm2 = new ProgressMeter();
                        pm2.Start("Searching closed lines...");
                        pm2.SetLimit(ids.Length);

                        // The second pass reopens each polyline and gathers its straight segments
                        // in order, again skipping arcs.
                        foreach (ObjectId id in ids)
                        {
                            List<ACGE.LineSegment3d> lines = new List<ACGE.LineSegment3d>();
                            DBObject dbObj = trans.GetObject(id, OpenMode.ForRead);
                            if (dbObj is ACDB.Polyline)
                            {
                                owId = dbObj.OwnerId;
                                Polyline plObj = dbObj as Polyline;
                                for (int i = 0; i < plObj.NumberOfVertices; i++)
                                {
                                    SegmentType st = plObj.GetSegmentType(i);
                                    switch (st)
                                    {
                                        case SegmentType.Line:
                                            ACGE.LineSegment3d line = plObj.GetLineSegmentAt(i);
                                            lines.Add(line);
                                            break;
                                    }
                                }
                            }

                            //4つ以上の場合のみ
                            if (lines.Count > 3)
                            {
                                //ベクトル方向を評価して逆の場合にのみ追加対象にする
                                //※つなぎ方が逆の場合にのみ判断できるので逆向きの道路も残るが建物の中を通る可能性は低いため代替案を提示しない。
                                for (int i = 0; i < lines.Count; i++)
                                {
                                    // Each window takes three consecutive segments and wraps past
                                    // the end with the modulus, so with 4 segments the window at i
                                    // = 3 uses segments 3, 0 and 1, even on an open polyline.
                                    ACGE.LineSegment3d lnSe1 = lines[i];
                                    ACGE.LineSegment3d lnSe2 = lines[(i + 1) % lines.Count];
                                    ACGE.LineSegment3d lnSe3 = lines[(i + 2) % lines.Count];
                                    ACGE.Vector3d lnVc1 = lnSe1.Direction;
                                    ACGE.Vector3d lnVc3 = lnSe3.Direction;
                                    // This is the cosine of the angle between the first and third
                                    // directions. A value below -0.7 means they point nearly
                                    // opposite, at an angle above about 134 degrees; right (1,0,0)
                                    // and left (-1,0,0) give -1 and qualify, making the middle
                                    // segment a U-turn between them.
                                    double dtVl = System.Math.Cos(lnVc1.GetAngleTo(lnVc3));
                                    if (dtVl < -0.7)
                                    {
                                        //3点が囲まれているか
                                        if (pntList.IsTargetPoint(lnSe2.StartPoint) && pntList.IsTargetPoint(lnSe2.EndPoint))
                                        {
                                            // The middle segment is kept only if both of its ends
                                            // were counted exactly twice in the first pass; a
                                            // count of one, three or more rejects it.
                                            values.Add(lnSe2);
                                        }
                                    }
                                }
                            }
                            pm2.MeterProgress();
                        }
                        pm2.Stop();

                        //新規のラインを生成
                        BlockTableRecord btr = (BlockTableRecord)trans.GetObject(owId, OpenMode.ForWrite);
                        // One new Line is drawn for each kept segment; the selected polylines
                        // themselves are not modified.
                        for (int i = 0; i < values.Count; i++)
                        {
                            ACGE.LineSegment3d lnSeg = values[i];
                            using (ACDB.Line ln = new ACDB.Line(lnSeg.StartPoint, lnSeg.EndPoint))
                            {
                                ln.ColorIndex = 1;     //一応赤色にしておこう
                                btr.AppendEntity(ln);
                                trans.AddNewlyCreatedDBObject(ln, true);
                            }
                        }
                    }
                    else
                    {
                        return;
                    }

                    //正常終了
                    trans.Commit();
                }
                catch (System.Exception ex)
                {
                    //異常終了
                    trans.Abort();
                    doc.Editor.WriteMessage("\nError : {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// 図面上の要素のつなぐ処理を常駐から外します。
        /// つなぐ処理は自動では起動しなくなりますが再起動は可能です。
        /// </summary>
        [CommandMethod("TELTAVIK_PLUGINS", "REMCCVS", CommandFlags.Modal)]
        public void RemoveClipboard()
        {
            //--- 読込ファイルの登録元レジストリキーを消す
            RegistryUpdate.UnregisterForDemandLoading();

            //--- メッセージ
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            ACED.Editor ed = doc.Editor;
            ed.WriteMessage("\nThe ConnectCurves will not be loaded automatically in future editing sessions.");
        }
    }
}
