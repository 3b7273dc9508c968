/*
 * Links separate curves whose ends lie within a distance limit into longer polylines, one chain
 * per call of Run. Run takes the first unjoined SimpleCurveInfo in the shared list as the chain
 * start and compares each other unjoined curve's ends with the chain's two ends. On a match it
 * reverses the candidate where needed, has JoinCurves merge it into the chain entity, and calls
 * CalcJoinAfter to refresh the chain's endpoints and id. Absorbed entities are collected for
 * GetRemoveCurves and resulting chain ids for GetContainCurves; nothing is erased here. All
 * database access goes through the one transaction passed in, which must stay open across Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace teltaVik.Utilities.ConnectingCurves
{
    class ConnectingActions
    {  
        protected List<SimpleCurveInfo> _curveInfos;        
        protected Transaction _transaction;
        protected double _limitsLength;
        /// <summary>
        /// Holds the ids of entities whose geometry now lives in another entity: every slave, plus
        /// any Line or Arc start that was copied into a new polyline.
        /// </summary>
        protected List<ObjectId> _removeIds;
        /// <summary>
        /// Keyed by ObjectId.GetHashCode with the ObjectId as value, so an id reached by several
        /// joins appears once.
        /// </summary>
        protected Hashtable _containIds;

        /// <summary>
        /// The list is held by reference, so the _isJoined flags, endpoints and ids written here
        /// land in the caller's own SimpleCurveInfo objects. limitsLength is copied at
        /// construction, and the ref on both parameters changes nothing beyond that.
        /// </summary>
        public ConnectingActions(Transaction tr, ref List<SimpleCurveInfo> curveInfos, ref double limitsLength)
        {
            _transaction = tr;
            _curveInfos = curveInfos;           
            _limitsLength = limitsLength;
            _removeIds = new List<ObjectId>();
            _containIds = new Hashtable();
        }

        public List<ObjectId> GetRemoveCurves()
        {
            return _removeIds;
        }

        public Hashtable GetContainCurves()
        {
            return _containIds;
        }

        /// <summary>
        /// Does the bookkeeping after a successful join. A Null resNewId means JoinCurves extended
        /// the start's own polyline in place, so only the slave is listed for removal and the start
        /// keeps its id. A set id means a Line or Arc start was rebuilt as a new Polyline2d, so
        /// both originals are removed and the start info moves to the new entity.
        /// </summary>
        protected void CalcJoinAfter(ref SimpleCurveInfo startInfo, ref SimpleCurveInfo curveInfo, ref ObjectId resNewId)
        {   
            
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
            // Marking the slave joined keeps later scans in Run from picking it again.
            curveInfo._isJoined = true;
                        
            Curve newCurve = _transaction.GetObject(resNewId, OpenMode.ForRead) as Curve;
            startInfo._startPoint = newCurve.StartPoint;
            startInfo._endPoint = newCurve.EndPoint;
            // The distance at EndParam is the whole length of the merged curve.
            startInfo._length = newCurve.GetDistanceAtParameter(newCurve.EndParam);
            startInfo._objectId = resNewId;
            if(!_containIds.Contains(startInfo._objectId.GetHashCode()))
            {
                _containIds.Add(startInfo._objectId.GetHashCode(), startInfo._objectId);                
            }

            // Closes the chain once its two ends meet. With _limitsLength 0.5, ends at (0,0,0) and
            // (0.3,0.4,0) are exactly 0.5 apart, so the entity is closed and _isJoined is set,
            // which makes Run stop this chain.
            if( startInfo._startPoint.DistanceTo(startInfo._endPoint) <= _limitsLength)
            {
                startInfo._isJoined = true;
                // The curve was opened ForRead above. Setting Closed needs write access, and
                // DowngradeOpen returns it to read afterwards.
                newCurve.UpgradeOpen();
                if (newCurve is Polyline)
                {
                    ((Polyline)newCurve).Closed = true;
                }
                else if (newCurve is Polyline2d)
                {
                    ((Polyline2d)newCurve).Closed = true;
                }
                else if (newCurve is Polyline3d)
                {
                    ((Polyline3d)newCurve).Closed = true;
                }
                newCurve.DowngradeOpen();
            }
        }

        /// <summary>
        /// Only the first unjoined curve becomes the start, and isFirstFound is never reset, so
        /// each call forms at most one chain. The start is marked joined at the end so the next
        /// call begins with another curve.
        /// </summary>
        public bool Run()
        {
            bool isFirstFound = false;
            int outerStart = 0;
            SimpleCurveInfo startCurveInfo = null;
            // i is changed inside the loop on each join. The loop therefore ends only after a pass
            // that finds no further match, or when the chain closes.
            for (int i = 0; i < _curveInfos.Count; i++)
            {
                // This is set only for Arc candidates, which are not reversed in the database;
                // JoinCurves reads such an arc end-first instead.
                bool isReverse = false;
                if ( !_curveInfos[i]._isJoined)
                {                    
                    if ( !isFirstFound )
                    {
                        startCurveInfo = _curveInfos[i];
                        
                        isFirstFound = true;
                        outerStart = i;
                        continue;
                    }                    

                    ObjectId resNewId = ObjectId.Null;                    
                    SimpleCurveInfo curveInfo = _curveInfos[i];
                    if(startCurveInfo != curveInfo)
                    {
                        // The four end pairings are tested in this order, and only the first one
                        // within _limitsLength is used. Here the chain start meets the candidate
                        // start, so the candidate is turned around so its old start becomes its
                        // last point. Its vertices then go in front of the chain (isTailJoin
                        // false).
                        if (startCurveInfo._startPoint.DistanceTo(curveInfo._startPoint) <= _limitsLength)
                        {
                            // Opened ForWrite because ReverseCurve changes the entity itself.
                            Curve curve = _transaction.GetObject(curveInfo._objectId, OpenMode.ForWrite) as Curve;
                            if ( !(curve is Arc) )
                            {
                                curve.ReverseCurve();
                            }
                            else
                            {
                                isReverse = true;
                            }                            
                            JoinCurves JoinCurve = new JoinCurves(_transaction, startCurveInfo._objectId, curveInfo._objectId, isReverse, false);

                            if ( !JoinCurve.DoJoin(ref resNewId) )
                            {
                                // The curve is turned back, stays unjoined and the scan moves on.
                                if (!isReverse) curve.ReverseCurve();
                                continue;
                            }
                            else
                            {
                                // After a join the chain's ends have moved, so the scan restarts at
                                // the first curve after the start to retest curves skipped earlier.
                                i = outerStart;
                            }
                            CalcJoinAfter(ref startCurveInfo, ref curveInfo, ref resNewId);

                            // A closed chain cannot grow further, so the scan stops.
                            if(startCurveInfo._isJoined)
                            {
                                break;
                            }                        
                        }
                        else if (startCurveInfo._startPoint.DistanceTo(curveInfo._endPoint) <= _limitsLength)
                        {
                            JoinCurves JoinCurve = new JoinCurves(_transaction, startCurveInfo._objectId, curveInfo._objectId, false, false);

                            if (!JoinCurve.DoJoin(ref  resNewId))
                            {
                                continue;
                            }
                            else
                            {
                                i = outerStart;
                            }
                            CalcJoinAfter(ref startCurveInfo, ref curveInfo, ref resNewId);

                            if (startCurveInfo._isJoined)
                            {
                                break;
                            }
                        }
                        else if (startCurveInfo._endPoint.DistanceTo(curveInfo._startPoint) <= _limitsLength)
                        {
                            JoinCurves JoinCurve = new JoinCurves(_transaction, startCurveInfo._objectId, curveInfo._objectId, false, true);

                            if (!JoinCurve.DoJoin(ref resNewId))
                            {
                                continue;
                            }
                            else
                            {
                                i = outerStart;
                            }
                            CalcJoinAfter(ref startCurveInfo, ref curveInfo, ref resNewId);

                            if (startCurveInfo._isJoined)
                            {
                                break;
                            }
                        }
                        else if (startCurveInfo._endPoint.DistanceTo(curveInfo._endPoint) <= _limitsLength)
                        {
                            Curve curve = _transaction.GetObject(curveInfo._objectId, OpenMode.ForWrite) as Curve;
                            if (!(curve is Arc))
                            {
                                curve.ReverseCurve();
                            }
                            else
                            {
                                isReverse = true;
                            }
                            JoinCurves JoinCurve = new JoinCurves(_transaction, startCurveInfo._objectId, curveInfo._objectId, isReverse, true);

                            if (!JoinCurve.DoJoin(ref resNewId))
                            {
                                if (!isReverse) curve.ReverseCurve();
                                continue;
                            }
                            else
                            {
                                i = outerStart;
                            }
                            CalcJoinAfter(ref startCurveInfo, ref curveInfo, ref resNewId);

                            if(startCurveInfo._isJoined)
                            {
                                break;
                            }
                        }
                    }                                      
                }
            }

            // startCurveInfo stays null when every curve is already joined. Otherwise the start is
            // marked joined even if nothing attached to it, so a lone curve is not retried.
            if (startCurveInfo != null)
            {
                startCurveInfo._isJoined = true;
            }
            // The result is true whether or not any join happened.
            return true;
        }
    }
}
