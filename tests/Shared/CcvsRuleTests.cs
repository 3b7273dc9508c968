/*
 * Checks how CCVS chains curves into one lightweight polyline: drawing order, arcs kept as bulges,
 * reversal, closing, mixed polyline kinds, the delete answer, the pick-first set and cases that
 * change nothing. Each run types CCVS, a selection, the limit and the answer to the delete
 * question.
 */
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace ConnectingCurves.Tests
{
    /// <summary>
    /// The rules CCVS joins by, the same in both versions, run as the host runs the command. The
    /// pieces lie 0.2 apart, inside the limit of 0.5, so no two vertices of a result coincide.
    /// </summary>
    public class CcvsRuleTests
    {
        const string ThreePieces = "LINE 0,0 10,0\nLINE 10.2,0 20,0\nLINE 20.2,0 30,0";
        const string Joined = "PLINE 0,0 10,0 10.2,0 20,0 20.2,0 30,0";

        [Fact]
        public void RetestsACurveSkippedBeforeAJoin()
        {
            // The far piece comes second in the drawing, so it cannot join before the middle piece
            // has, and must be tested again afterwards.
            string[] left = Host.Run("LINE 0,0 10,0\nLINE 20.2,0 30,0\nLINE 10.2,0 20,0", "CCVS\nALL\n0.5\nYes\n");

            Assert.Equal(new[] { Joined }, left);
        }

        [Fact]
        public void KeepsArcSegments()
        {
            string[] left = Host.Run("LINE 0,0 9.8,0\nARC 15,0 5 180 0\nLINE 50,50 60,50", "CCVS\nALL\n0.5\nYes\n");

            // The arc from 180° to 0° about 15,0 runs counter-clockwise from 10,0 to 20,0, a half
            // circle, so its vertex carries bulge 1.
            Assert.Equal(new[] { "LINE 50,50 60,50", "PLINE 0,0 9.8,0 10,0,1 20,0" }, left);
        }

        [Fact]
        public void JoinsAnArcMetStartToStartReversedWithANegativeBulge()
        {
            string[] left = Host.Run("LINE 9.8,0 0,0\nARC 15,0 5 180 0", "CCVS\nALL\n0.5\nYes\n");

            // The line starts at 9.8,0, next to the arc's start 10,0, so the arc is walked
            // backwards from 20,0, clockwise, giving bulge -1.
            Assert.Equal(new[] { "PLINE 20,0,-1 10,0 9.8,0 0,0" }, left);
        }

        [Fact]
        public void ClosesAChainWhoseEndsMeetWithinTheLimit()
        {
            string[] left = Host.Run("LINE 0,0 10,0\nLINE 10,0.2 10,10\nLINE 9.8,10 0,10\nLINE 0,9.8 0,0.2", "CCVS\nALL\n0.5\nYes\n");

            // The chain starts at 0,9.8, and its last end 0,10 is 0.2 from that start, so the
            // polyline is marked CLOSED.
            Assert.Equal(new[] { "PLINE 0,9.8 0,0.2 0,0 10,0 10,0.2 10,10 9.8,10 0,10 CLOSED" }, left);
        }

        [Fact]
        public void TurnsAChainOf2dAnd3dPolylinesIntoALightweightPolyline()
        {
            string[] left = Host.Run("PLINE2D 0,0 10,0\nPLINE3D 10.2,0,0 20,0,0\nPLINE2D 20.2,0 30,0", "CCVS\nALL\n0.5\nYes\n");

            Assert.Equal(new[] { Joined }, left);
        }

        [Fact]
        public void AnsweringNoKeepsThePiecesBesideThePolyline()
        {
            string[] left = Host.Run(ThreePieces, "CCVS\nALL\n0.5\nNo\n");

            Assert.Equal(ThreePieces.Split('\n').Concat(new[] { Joined }), left);
        }

        [Fact]
        public void UsesThePickFirstSetWithoutASelectionPrompt()
        {
            string[] left = Host.Run(ThreePieces, "CCVS\n0.5\nYes\n", doc =>
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                    // The callback runs before the typed input and pre-selects the first two
                    // entities, so no ALL is typed and the third line stays out.
                    doc.Editor.SetImpliedSelection(space.Cast<ObjectId>().Take(2).ToArray());
                }
            });

            Assert.Equal(new[] { "LINE 20.2,0 30,0", "PLINE 0,0 10,0 10.2,0 20,0" }, left);
            Assert.DoesNotContain("Select curves", Host.Output);
        }

        [Fact]
        public void LeavesTheDrawingAsItWasWhenNothingIsJoined()
        {
            string touching = "LINE 0,0 10,0\nLINE 10,0 20,0\nLINE 20,0 30,0";
            // The input stops after the selection, so no limit is typed and the drawing stays as
            // it was.
            Assert.Equal(touching.Split('\n'), Host.Run(touching, "CCVS\nALL\n"));

            string unusable = "CIRCLE 0,0 5\nPLINE 0,0 10,0 10,10 CLOSED\nPLINE2D 20,0 30,0 30,10 CLOSED";
            // Only closed curves are selected, and the limit is never asked for.
            Assert.Equal(unusable.Split('\n'), Host.Run(unusable, "CCVS\nALL\n0.5\n"));
            Assert.DoesNotContain("Input limits length", Host.Output);

            // A limit of 0.1 is less than the 0.2 gaps.
            Assert.Equal(ThreePieces.Split('\n'), Host.Run(ThreePieces, "CCVS\nALL\n0.1\n"));
            Assert.Contains("\nConnecting object does not exist.", Host.Output);
        }
    }
}
