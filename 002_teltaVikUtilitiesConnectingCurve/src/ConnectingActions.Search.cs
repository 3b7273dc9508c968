/*
 * Searches the SimpleCurveInfo list for curves whose endpoints meet within a distance and builds a
 * chain of ObjectIds in _list, prepending matches found on the start side and appending those
 * found on the end side. AttachCurve checks every unjoined record against a current curve and,
 * depending on whether a second record is already known, either records one start-to-end or
 * end-to-start match or passes each endpoint match to AnotherPointChecker. AnotherPointChecker
 * marks the match joined, picks the front or back of _list by distance and calls FindCurves, which
 * extends the chain recursively until nothing more attaches. The records are shared objects, so
 * the _isJoined flags and moved endpoints set here are seen by every later pass over _values.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ACDB = Autodesk.AutoCAD.DatabaseServices;
using ACGE = Autodesk.AutoCAD.Geometry;
using System.Collections;
using System.Collections.Generic;

namespace teltaVik.Utilities.ConnectingCurves
{
    /// <summary>
    /// つなぎ処理で扱うユーティリティクラスです。
    /// </summary>
    internal partial class ConnectingActions
    {
        //--- Members
        /// <summary>
        /// トランザクションオブジェクト
        /// </summary>
        private ACDB.Transaction _trans = null;
        /// <summary>
        /// 検索対象のライン情報リスト
        /// </summary>
        private List<SimpleCurveInfo> _values = null;
        /// <summary>
        /// 図面化が確定したラインのオブジェクトIDのリスト
        /// </summary>
        private List<ACDB.ObjectId> _list = null;
        /// <summary>
        /// 結合に関係するラインのコレクションリスト(内容はラインのオブジェクトID)
        /// </summary>
        private Hashtable _ht = null;
        /// <summary>
        /// 処理中の判定に用いる制限値
        /// </summary>
        private double _limits = 0.0;

        /// <summary>
        /// 引数を参照渡しで受け取り、関数を抜ける時点でどのラインとどのラインを消してつなぐのかを登録します。
        /// </summary>
        /// <param name="cvS">1つめのライン。</param>
        /// <param name="si1">1つめのラインに関するライン情報データ。</param>
        /// <param name="si2">1つめのラインのもう一つの端点であるラインに関するライン情報データ。</param>
        /// <returns>つなげられる。</returns>
        private bool AttachCurve(ref ACDB.Curve cvS, SimpleCurveInfo si1, ref SimpleCurveInfo si2, ref double limits)
        {
            // cntFind counts the records matched during this one scan; AttachCurve returns true
            // when it is at least one.
            int cntFind = 0;      //見つかった数
            for (int i = 0; i < _values.Count; i++)
            {
                SimpleCurveInfo dt = _values[i];
                // Records already placed in a chain and the current curve itself are passed over.
                if (dt._isJoined) continue;
                if (si1._objectId == dt._objectId) continue;    //同一オブジェクトなので除外
                bool isFind = false;
                // Each candidate is reopened for read to get its live endpoints; ids that do not
                // open as a Curve are skipped.
                ACDB.Curve cvE = _trans.GetObject(dt._objectId, OpenMode.ForRead) as ACDB.Curve;
                if (cvE == null) continue;

                //=====================================================================================================
                //--- 終点と始点の結合判定
                //=====================================================================================================
                if (null == si2 || ACGE.Tolerance.Global.EqualPoint == si1._length)
                {
                    //(A1)始点 - (A2)終点の組み合わせ
                    if (cvS.StartPoint.IsEqualTo(cvE.EndPoint, new ACGE.Tolerance(limits, limits)))
                    {
                        // Branch A runs when no second record is known yet, or when si1._length
                        // exactly equals the global EqualPoint tolerance. A start meeting the
                        // candidate's end puts the candidate first in _list, and the candidate
                        // becomes both cvS and si2 for the caller.
                        _list.Insert(0, dt._objectId);
                        si2 = dt;
                        cvS = cvE;
                        isFind = true;
                    }

                    //(A3)終点 - (A4)始点の組み合わせ
                    else if (cvS.EndPoint.IsEqualTo(cvE.StartPoint, new ACGE.Tolerance(limits, limits)))
                    {
                        // Only one of the two pairings is taken per candidate, and in this branch
                        // the candidate is not flagged as joined.
                        _list.Add(dt._objectId);
                        si2 = dt;
                        cvS = cvE;
                        isFind = true;
                    }
                }
                else
                {
                    //(B1)始点1 - (A)始点3の組み合わせ
                    if (cvS.StartPoint.IsEqualTo(cvE.StartPoint, new ACGE.Tolerance(limits, limits)))
                    {
                        // Branch B tests all four endpoint pairings independently, so a candidate
                        // touching at more than one pair calls AnotherPointChecker more than once,
                        // and the ref arguments carry the moved si1 and si2 into each later call.
                        AnotherPointChecker(ref si2, ref si1, ref dt, ref cvE, ref isFind);
                    }

                    //(B2)始点1 - (B)終点3の組み合わせ
                    if (cvS.StartPoint.IsEqualTo(cvE.EndPoint, new ACGE.Tolerance(limits, limits)))
                    {
                        AnotherPointChecker(ref si2, ref si1, ref dt, ref cvE, ref isFind);
                    }

                    //(B3)終点1 - (B)終点3の組み合わせ
                    if (cvS.EndPoint.IsEqualTo(cvE.EndPoint, new ACGE.Tolerance(limits, limits)))
                    {
                        AnotherPointChecker(ref si2, ref si1, ref dt, ref cvE, ref isFind);
                    }

                    //(B4)終点1 - (B)始点3の組み合わせ
                    if (cvS.EndPoint.IsEqualTo(cvE.StartPoint, new ACGE.Tolerance(limits, limits)))
                    {
                        AnotherPointChecker(ref si2, ref si1, ref dt, ref cvE, ref isFind);
                    }
                }

                //--- 今回の比較で見つかった場合
                if (isFind) cntFind++;
            }

            //--- 各末端に対して見つからなかった場合
            if (0 == cntFind)
            {
                return false;
            }

            // The ids matched in this scan are already in _list when true is returned.
            return true;
        }

        //******************************************
        //--- 中で呼ぶ関数
        //******************************************
        /// <summary>
        /// 再帰で呼ばれる探索の制御用データ。
        /// </summary>
        int _missCount = 0;
        /// <summary>
        /// _hashTableの添え字。
        /// </summary>
        int _key = 0;
        /// <summary>
        /// 基点になるラインの終点が始点から考察して始点か終点のどちらに近いかの判定を行います。
        /// </summary>
        /// <param name="si2">次に考察すべきのラインデータ。</param>
        /// <param name="si1">再帰で使う起点。常に始点の位置で比較することになる。</param>
        /// <param name="dt">次に考察すべきライン。</param>
        /// <param name="cvE">次に起点になるライン。</param>
        /// <param name="isFind">結合ができるかどうかの判定のフラグ。</param>
        private void AnotherPointChecker(ref SimpleCurveInfo si2, ref SimpleCurveInfo si1, ref SimpleCurveInfo dt, ref ACDB.Curve cvE, ref bool isFind)
        {
            // The candidate is flagged before recursing, so FindCurves and later scans skip it.
            dt._isJoined = true;
            //「終点」と「始点」でこの関数が呼ばれるが連番が逆たどりになるのを防ぐために始点で考察する
            if (cvE.StartPoint.DistanceTo(si2._startPoint) >= cvE.EndPoint.DistanceTo(si2._startPoint))
            {
                // If the candidate's start is at least as far from si2's start as its end is, it
                // goes to the front of _list, otherwise to the back; with si2 starting at (0,0)
                // and a candidate from (5,0) to (1,0), 5 >= 1 puts it first.
                _list.Insert(0, dt._objectId);
                // si2 takes the old si1 and si1 takes the candidate, so FindCurves continues from
                // the previous record, using the _limits field rather than the caller's limits
                // argument.
                si2 = si1;
                si1 = dt;
                isFind = true;

                //(再帰)
                FindCurves(ref si2, ref _limits);
            }
            else
            {
                _list.Add(dt._objectId);
                si2 = si1;
                si1 = dt;
                isFind = true;

                //(再帰)
                FindCurves(ref si2, ref _limits);
            }
        }

        /// <summary>
        /// 現在の連結位置から再帰で探索するメソッドです。
        /// </summary>
        /// <param name="withValue">1つ目以外の検出された新製の値。</param>
        void FindCurves(ref SimpleCurveInfo withValue, ref double limits)
        {
            // Every call scans from the first record; each attachment recurses into a fresh scan,
            // and when that scan returns, this loop goes on from the next index.
            for (int i = 0; i < _values.Count; i++)
            {
                SimpleCurveInfo data = _values[i];
                if (data._objectId == withValue._objectId) continue;
                if (data._isJoined) continue;
                bool isConnected = false;
                ACDB.Curve curve = _trans.GetObject(data._objectId, OpenMode.ForRead) as ACDB.Curve;
                if (null == curve) continue;

                //終点と始点の結合判定
                if (withValue._startPoint.IsEqualTo(curve.EndPoint, new ACGE.Tolerance(limits, limits)))    //始点 に 終点が近い場合
                {
                    // Only start-to-end and end-to-start meetings join here, so a candidate facing
                    // the other way is not attached. withValue is a shared record, and moving its
                    // start or end to the candidate's far end changes that record in _values;
                    // withValue (0,0)-(10,0) and a candidate (10,0)-(20,0) leave withValue ending
                    // at (20,0).
                    _list.Insert(0, data._objectId);
                    withValue._startPoint = curve.StartPoint;
                    isConnected = true;
                }
                else if (withValue._endPoint.IsEqualTo(curve.StartPoint, new ACGE.Tolerance(limits, limits)))  //終点 に 始点が近い場合
                {
                    _list.Add(data._objectId);
                    withValue._endPoint = curve.EndPoint;
                    isConnected = true;
                }

                if (isConnected)
                {
                    data._isJoined = true;
                    _values[i] = data;	//注意
                    // _missCount counts consecutive misses and restarts at zero after every
                    // attachment.
                    _missCount = 0;
                    FindCurves(ref withValue, ref limits); //再起呼出し
                }
                else
                {
                    // _missCount is a single field shared by all recursion levels, so misses
                    // counted in a deeper call carry over, and once the count reaches the number
                    // of records the current call returns.
                    _missCount++;
                    if (_missCount >= _values.Count)
                    {
                        return;
                    }
                }
            }
        }
    }
}
