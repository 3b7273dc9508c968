/*
 * Runs each command through Host.Run, which takes a drawing written one entity a line and the
 * typed input, then checks the strings it returns for what is left and the text in Host.Output.
 */
using Autodesk.AutoCAD.ApplicationServices;
using teltaVik.Utilities.ConnectingCurves;
using Xunit;

namespace ConnectingCurves001.Tests
{
    /// <summary>One test a command, each run as the host runs it; BR2O's, the same in both versions, is in Br2oRuleTests.</summary>
    public class CommandTests
    {
        [Fact]
        public void LoadingPrintsTheBanner()
        {
            Host.Run("LINE 0,0 10,0\nLINE 10,0 20,0\nCIRCLE 50,50 5", "");

            Assert.Contains("\nConnectCurves application for AutoCAD(LT) 2010~2018,", Host.Output);
            Assert.Contains("\n\nSuccess Loaded...^^;", Host.Output);

            // Loaded with no drawing open, it does not fail.
            Application.DocumentManager.MdiActiveDocument = null;
            new ConnectCurvesMain().Initialize();
        }

        [Fact]
        public void CcvsJoinsCurvesWithinTheLimitIntoOnePolylineAndErasesThem()
        {
            string[] left = Host.Run("LINE 0,0 10,0\nLINE 10.3,0 20,0\nLINE 20,0 30,0\nCIRCLE 50,50 5", "CCVS\nALL\n0.5\nYes\n");

            // With a limit of 0.5 the 0.3 gap is bridged, and the 20,0 where the last two lines
            // meet stays as two vertices.
            Assert.Equal(new[] { "CIRCLE 50,50 5", "PLINE 0,0 10,0 10.3,0 20,0 20,0 30,0" }, left);
            Assert.Contains("\nThere are 3 connecting objects. Do you want to delete ? (Y/N)", Host.Output);
        }

        [Fact]
        public void Ls2aReplacesAChainOfLinesByTheArcThroughItsEndsAndMiddleOnItsLayer()
        {
            string[] left = Host.Run("LINE -4,3 0,5 layer=Roads color=1\nLINE 0,5 4,3 layer=Roads color=1\nLINE 10,0 20,0", "LS2A\nALL\n");

            // The circle through -4,3, 0,5 and 4,3 has centre 0,0 and radius 5, and 4,3 lies at
            // atan2(3,4) = 36.8699°, -4,3 at 143.1301°.
            Assert.Equal(new[] { "LINE 10,0 20,0", "ARC 0,0 5 36.8699 143.1301 layer=Roads color=1" }, left);
        }
    }
}
