/*
 * Counts how often nearly equal 3D points occur. add merges a point into the first stored entry
 * within 0.001 of it, or stores it with a count of one. IsTargetPoint reports whether a point
 * matches an entry seen exactly twice.
 */
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;


namespace teltaVik.Utilities.ConnectingCurves
{
    class CheckPoint
    {
        public Point3d _point;
        public int _count;

        public CheckPoint()
        {
            _count = 1;
        }
    }

    class CheckPointList
    {
        List<CheckPoint> _list;
        Tolerance _tol = new Tolerance(1E-3, 1E-3);
        
        public CheckPointList()
        {
            _list = new List<CheckPoint>();
            _tol = new Tolerance(1E-3, 1E-3);
        }

        public void add(Point3d pt)
        {    
            bool isEqual = false;
            for(int i=0; i<_list.Count; i++)
            {
                // This is a linear scan where the first match wins. Two stored entries can both
                // lie within 0.001 of a new point, and only the earlier one is incremented.
                if(_list[i]._point.IsEqualTo(pt, _tol))
                {
                    _list[i]._count++;
                    isEqual = true;
                    break;
                }
            }

            if(!isEqual)
            {
                CheckPoint ckPt = new CheckPoint();
                ckPt._point = pt;
                ckPt._count = 1;

                _list.Add(ckPt);
            }
        }

        public bool IsTargetPoint(Point3d pt)
        {
            for(int i=0; i<_list.Count; i++)
            {
                CheckPoint ckPt = _list[i];
                // Only a count of exactly 2 qualifies. A point added three times, or never added,
                // gives false.
                if (ckPt._point.IsEqualTo(pt, _tol)
                    && ckPt._count == 2)
                {
                    return true;
                }
            }
            return false;
        }    
 
    }
}
