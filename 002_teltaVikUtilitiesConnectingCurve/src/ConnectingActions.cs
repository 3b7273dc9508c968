/*
 * Chains together curves whose ends lie within a distance limit, taking them from a shared list of
 * SimpleCurveInfo records and handing each pairwise merge to JoinCurves. Each Run call takes the
 * first record not yet marked joined as the anchor. It scans the later records for one with an end
 * near an anchor end, merges it, and then refreshes the anchor's end points, length and id from
 * the merged curve. Records are changed in place, so the caller's list sees the new flags and
 * anchor data. GetRemoveCurves and GetContainCurves report ids gathered across all Run calls on
 * the same instance.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace teltaVik.Utilities.ConnectingCurves
{
    /// <summary>
    /// ConnectingActions 클래스.
    /// </summary>
    partial class ConnectingActions
    {
        /// <summary>
        /// Shared with the caller: Run sets _isJoined on these records, and CalcJoinAfter rewrites
        /// the anchor record's points, length and id.
        /// </summary>
        protected List<SimpleCurveInfo> _curveInfos;
        protected Transaction _transaction;
        /// <summary>
        /// This is the gap tolerance. Every end test uses &lt;=, so ends exactly this far apart
        /// still count as meeting.
        /// </summary>
        protected double _limitsLength;

        /// <summary>
        /// Ids of source curves that were absorbed into another curve. The class only collects them
        /// here.
        /// </summary>
        protected List<ObjectId> _removeIds;
        /// <summary>
        /// Keyed by the ObjectId's hash code with the ObjectId as the value, so a result curve that
        /// is extended several times is stored once.
        /// </summary>
        protected System.Collections.Hashtable _containIds;

        /// <summary>
        /// ConnectingActions() : constructor.
        ///     Accept the 3 arguments in the EXECUTION.
        /// </summary>
        /// <param name="tr"></param>
        /// <param name="curveInfos"></param>
        /// <param name="limitsLength"></param>
        public ConnectingActions(Transaction tr, ref List<SimpleCurveInfo> curveInfos, ref double limitsLength)
        {
            _transaction    = tr;
            _curveInfos     = curveInfos;
            _limitsLength   = limitsLength;

            _removeIds      = new List<ObjectId>();
            _containIds     = new System.Collections.Hashtable();
        }

        /// <summary>
        /// GetRemoveCurves() : Function.
        /// </summary>
        /// <returns>List<ObjectId></returns>
        public List<ObjectId> GetRemoveCurves()
        {
            return _removeIds;
        }

        /// <summary>
        /// GetContainCurves() : Function.
        /// 
        /// Return the Object ID.
        /// </summary>
        /// <returns>Hashtable</returns>
        public System.Collections.Hashtable GetContainCurves()
        {
            return _containIds;
        }

        /// <summary>
        /// CalcJoinAfter() : Function.
        ///     Joined processing.
        /// </summary>
        protected void CalcJoinAfter(ref SimpleCurveInfo startInfo, ref SimpleCurveInfo curveInfo, ref ObjectId resNewId)
        {
            // A null id means DoJoin extended the anchor polyline in place, so the anchor's own id
            // is the result and only the absorbed curve is listed. Otherwise a new Polyline2d
            // replaced both curves, so both source ids are listed.
            if (resNewId == ObjectId.Null)
            {
                resNewId = startInfo._objectId;
                _removeIds.Add(curveInfo._objectId);
            }
            else
            {
                _removeIds.Add(startInfo._objectId);
                _removeIds.Add(curveInfo._objectId);
            }

            // Marking the absorbed record keeps Run from testing it as a partner again.
            curveInfo._isJoined         = true;

            Curve pCurve    = (Curve)_transaction.GetObject(resNewId, OpenMode.ForRead);

            // From here on the anchor record stands for the merged curve, so later end tests in
            // Run use the merged ends. The length is the distance along the curve up to its end
            // parameter.
            startInfo._startPoint       = pCurve.StartPoint;
            startInfo._endPoint         = pCurve.EndPoint;
            startInfo._length           = pCurve.GetDistanceAtParameter(pCurve.EndParam);
            startInfo._objectId         = resNewId;   //아이디는 추가해 주어야 한다.

            if (!_containIds.Contains(startInfo._objectId.GetHashCode()))
            {
                _containIds.Add(startInfo._objectId.GetHashCode(), startInfo._objectId);
            }

            // When the merged curve's own two ends fall within the limit, the chain has come round
            // on itself. The anchor is then marked joined, which makes Run stop, and the polyline
            // is closed. For example, with a limit of 0.01, a square of four lines drawn end to
            // end closes on the fourth join.
            if (startInfo._startPoint.DistanceTo(startInfo._endPoint) <= _limitsLength)
            {
                startInfo._isJoined = true;
                // The curve was fetched ForRead above, so it must be upgraded before Closed can be
                // set.
                pCurve.UpgradeOpen();

                if (pCurve is Polyline)
                {
                    ((Polyline)pCurve).Closed = true;
                }
                else if (pCurve is Polyline2d)
                {
                    ((Polyline2d)pCurve).Closed = true;
                }
                else if (pCurve is Polyline3d)
                {
                    ((Polyline3d)pCurve).Closed = true;
                }

                pCurve.DowngradeOpen();
            }
        }

        /// <summary>
        /// Run() : 준비된 컬렉션의 커브들을 연결한다(이 클래스의 핵심).
        /// </summary>
        public bool Run()
        {
            bool    isFirstFound = false;
            // Holds the anchor's index. Setting j back to i after a join makes the loop's ++j
            // restart the scan just after the anchor.
            int     i           = 0;    //위치저장소.

            SimpleCurveInfo firstInfo   = null;

            for (int j = 0; j < _curveInfos.Count; ++j)
            {
                bool isArcReverse = false;

                if (!_curveInfos[j]._isJoined)
                {
                    // The first unjoined record becomes the anchor for the whole call. Joined
                    // records, including those merged in earlier calls, are skipped both as
                    // anchors and as partners.
                    if (!isFirstFound)
                    {
                        firstInfo   = _curveInfos[j];
                        isFirstFound = true;
                        i = j;
                    }
                    else
                    {
                        ObjectId resNewId = ObjectId.Null;

                        SimpleCurveInfo curveInfo = _curveInfos[j];

                        if (firstInfo != curveInfo)
                        {
                            // Four end pairings are tried in a fixed order, and the first that
                            // fits is used: start-start, start-end, end-start, end-end. The last
                            // flag passed to JoinCurves is true when the anchor's end is the one
                            // that meets, which puts the partner after the anchor.
                            if (firstInfo._startPoint.DistanceTo(curveInfo._startPoint) <= _limitsLength)
                            {
                                // Start meets start, so the partner is turned round so that its
                                // end meets the anchor's start, and it goes in front. An Arc is
                                // not reversed in the database; instead isArcReverse makes
                                // GetSegments read it from end to start.
                                Curve pCurve = (Curve)_transaction.GetObject(curveInfo._objectId, OpenMode.ForWrite);

                                if (!(pCurve is Arc))
                                {
                                    pCurve.ReverseCurve();
                                }
                                else
                                {
                                    isArcReverse = true;
                                }
                                
                                JoinCurves pJoin = new JoinCurves
                                    (_transaction, firstInfo._objectId, curveInfo._objectId, isArcReverse, false);
                                if (pJoin.DoJoin(ref resNewId) == false)
                                {
                                    // Unjoined, the curve is turned back as it was.
                                    if (!isArcReverse) pCurve.ReverseCurve();
                                    continue;
                                }
                                // After a join the anchor has new ends that earlier curves may now
                                // meet, so the scan restarts at the first curve after the anchor.
                                // Curves already joined are skipped by the _isJoined test.
                                j = i;

                                CalcJoinAfter(ref firstInfo, ref curveInfo, ref resNewId);

                                if (firstInfo._isJoined == true)
                                {
                                    break;
                                }

                                continue;
                            }

                            // The partner's end meets the anchor's start, so it already runs
                            // toward the anchor and goes in front without being turned.
                            if (firstInfo._startPoint.DistanceTo(curveInfo._endPoint) <= _limitsLength)
                            {
                                JoinCurves pJoin = new JoinCurves(
                                    _transaction, firstInfo._objectId, curveInfo._objectId, false, false);
                                
                                if (pJoin.DoJoin(ref resNewId) == false)
                                {
                                    continue;
                                }
                                j = i;

                                CalcJoinAfter(ref firstInfo, ref curveInfo, ref resNewId);

                                if (firstInfo._isJoined == true)
                                {
                                    break;
                                }

                                continue;
                            }
                            
                            // The anchor's end meets the partner's start, so the partner is
                            // appended after the anchor as it is.
                            if (firstInfo._endPoint.DistanceTo(curveInfo._startPoint) <= _limitsLength)
                            {
                                JoinCurves pJoin = new JoinCurves(
                                    _transaction, firstInfo._objectId, curveInfo._objectId, false, true);

                                if (pJoin.DoJoin(ref resNewId) == false)
                                {
                                    continue;
                                }
                                j = i;

                                CalcJoinAfter(ref firstInfo, ref curveInfo, ref resNewId);

                                if (firstInfo._isJoined == true)
                                {
                                    break;
                                }

                                continue;
                            }

                            // End meets end, so the partner is turned so that its start meets the
                            // anchor's end, and it is appended at the tail.
                            if (firstInfo._endPoint.DistanceTo(curveInfo._endPoint) <= _limitsLength)
                            {
                                Curve pCurve = (Curve)_transaction.GetObject(curveInfo._objectId, OpenMode.ForWrite);

                                if (!(pCurve is Arc))
                                {
                                    pCurve.ReverseCurve();
                                }
                                else
                                {
                                    isArcReverse = true;
                                }
                                
                                JoinCurves pJoin = new JoinCurves
                                    (_transaction, firstInfo._objectId, curveInfo._objectId, isArcReverse, true);
                                
                                if (pJoin.DoJoin(ref resNewId) == true)
                                {
                                    j = i;

                                    CalcJoinAfter(ref firstInfo, ref curveInfo, ref resNewId);

                                    if (firstInfo._isJoined == true)
                                    {
                                        break;
                                    }
                                }
                                else if (!isArcReverse) pCurve.ReverseCurve();
                            }
                        }
                    }
                }
            }
            // The anchor is marked joined even when nothing was merged into it, so a later Run
            // call takes the next unjoined record as its anchor. firstInfo is still null only when
            // every record was already joined.
            if (firstInfo != null)
            {
                firstInfo._isJoined = true;
            }

            return true;
        }
    }
}
