/*
 * Small data holders for the curve joining and point counting code. SimpleCurveInfo is a reference
 * type, so the joining search changes the very records stored in its list. CheckPointList keeps
 * each distinct point with the number of times it was added, treating points within 0.001 of each
 * other as one.
 */
using Autodesk.AutoCAD.DatabaseServices;
using ACGE = Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace teltaVik.Utilities.ConnectingCurves
{
    #region [クラス]処理で使うD-Dの情報
    /// <summary>
    /// ラインの始終点と識別のためのオブジェクIDを含みます。
    /// </summary>
    internal class SimpleCurveInfo
    {
        /// <summary>
        /// 始点
        /// </summary>
        public ACGE.Point3d _startPoint = new ACGE.Point3d();
        /// <summary>
        /// 終点
        /// </summary>
        public ACGE.Point3d _endPoint = new ACGE.Point3d();
        /// <summary>
        /// オブジェクトID
        /// </summary>
        public ObjectId _objectId = ObjectId.Null;
        /// <summary>
        /// ライン長さ
        /// </summary>
        public double _length = 0.0;
        /// <summary>
        /// つなが理済みのラインはこのフラグを立てます。
        /// </summary>
        public bool _isJoined = false;

        public SimpleCurveInfo() { }
    }
    #endregion

    /// <summary>
    /// 座標とその出現回数を記録します。
    /// </summary>
    internal class CheckPoint
    {
        /// <summary>
        /// 座標
        /// </summary>
        public ACGE.Point3d _point;
        /// <summary>
        /// 座標が出現した数
        /// </summary>
        public int _count;

        public CheckPoint()
        {
            // A new CheckPoint counts as seen once; add sets the same value again explicitly.
            _count = 1;
        }
    }

    /// <summary>
    /// 座標系の値を出現回数付きでリストに管理する。
    /// </summary>
    internal class CheckPointList
    {
        List<CheckPoint> _list;
        /// <summary>
        /// Points within 0.001 of each other count as the same point in both add and IsTargetPoint.
        /// </summary>
        ACGE.Tolerance _tol = new ACGE.Tolerance(.001, .001);

        public CheckPointList()
        {
            _list = new List<CheckPoint>();
            _tol = new ACGE.Tolerance(.001, .001);
        }

        /// <summary>
        /// 座標をリストへ登録します。登録済みの座標の場合にはカウント値を＋１します。
        /// トレランスを考慮します。
        /// </summary>
        /// <param name="pt">座標</param>
        public void add(ACGE.Point3d pt)
        {
            bool isEqual = false;
            // This is a linear search, so adding n points costs on the order of n squared
            // comparisons. The first stored point within tolerance takes the count: after (0,0,0),
            // adding (0.0005,0,0) raises that entry to 2 instead of creating a new one.
            for (int i = 0; i < _list.Count; i++)
            {
                if (_list[i]._point.IsEqualTo(pt, _tol))
                {
                    _list[i]._count++;
                    isEqual = true;
                    break;
                }
            }

            if (!isEqual)
            {
                CheckPoint cp = new CheckPoint();
                cp._point = pt;
                cp._count = 1;
                _list.Add(cp);
            }
        }

        /// <summary>
        /// 対象の座標の出現回数が2回である場合には、trueを返します。
        /// トレランスを考慮します。
        /// </summary>
        /// <param name="pt">座標</param>
        /// <returns>出現回数が2回である場合にはtrue</returns>
        public bool IsTargetPoint(ACGE.Point3d pt)
        {
            for (int i = 0; i < _list.Count; i++)
            {
                CheckPoint cp = _list[i];
                // Only a count of exactly 2 matches; a point seen once, three or more times, or
                // never gives false.
                if (cp._point.IsEqualTo(pt, _tol) && cp._count == 2)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
