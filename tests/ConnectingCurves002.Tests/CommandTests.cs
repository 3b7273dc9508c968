/*
 * Runs each command of ConnectingCurves002 through Host.Run and checks the drawing left,
 * Host.Output, and the demand-load entry that loading writes under the current user's registry key
 * and that REMCCVS deletes. The loading test clears that key first, so whatever it then finds can
 * only come from loading.
 */
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;
using teltaVik.Utilities.ConnectingCurves;
using Xunit;

namespace ConnectingCurves002.Tests
{
    /// <summary>One test a command, each run as the host runs it; BR2O's, the same in both versions, is in Br2oRuleTests.</summary>
    public class CommandTests
    {
        /// <summary>
        /// The product root key comes from HostApplicationServices.Current, so the tests read and
        /// delete the same key that loading writes.
        /// </summary>
        static readonly string AppKey = HostApplicationServices.Current.UserRegistryProductRootKey + @"\Applications\teltaVik.Utilities.ConnectingCurves";

        [Fact]
        public void LoadingPrintsTheBannerAndRegistersForDemandLoading()
        {
            // The false argument makes a missing key no error, so this also works on a first run.
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);

            Host.Run("LINE 0,0 10,0\nLINE 10,0 20,0\nCIRCLE 50,50 5", "");

            Assert.Contains("\n\nSuccess Loaded...^^;", Host.Output);
            using (RegistryKey app = Registry.CurrentUser.OpenSubKey(AppKey))
            {
                Assert.Equal("teltaVik.Utilities.ConnectingCurves", app.GetValue("DESCRIPTION"));
                Assert.Equal(2, app.GetValue("LOADCTRLS"));
                Assert.Equal(typeof(ConnectCurvesCmds).Assembly.Location, app.GetValue("LOADER"));
                Assert.Equal(1, app.GetValue("MANAGED"));
                Assert.Equal(new[] { "BR2O", "CCVS", "LS2A", "REMCCVS" }, app.OpenSubKey("Commands").GetValueNames().OrderBy(n => n));
            }

            // Loaded with no drawing open, it still registers.
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
            Application.DocumentManager.MdiActiveDocument = null;
            new ConnectCurvesMain().Initialize();
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(AppKey));
        }

        [Fact]
        public void RemccvsRemovesTheRegistrationAndSaysSo()
        {
            Host.Run("LINE 0,0 10,0\nLINE 10,0 20,0\nCIRCLE 50,50 5", "REMCCVS\n");

            Assert.Null(Registry.CurrentUser.OpenSubKey(AppKey));
            Assert.Contains("\nThe ConnectCurves will not be loaded automatically in future editing sessions.", Host.Output);
        }

        [Fact]
        public void CcvsJoinsCurvesWithinTheLimitIntoOnePolylineAndErasesThem()
        {
            string[] left = Host.Run("LINE 0,0 10,0\nLINE 10.3,0 20,0\nLINE 20,0 30,0\nCIRCLE 50,50 5", "CCVS\nALL\n0.5\nYes\n");

            // Unlike ConnectingCurves001, the repeated 20,0 where the second and third lines meet
            // appears only once.
            Assert.Equal(new[] { "CIRCLE 50,50 5", "PLINE 0,0 10,0 10.3,0 20,0 30,0" }, left);
            Assert.Contains("\nThere are 3 connecting objects. Do you want to delete ? (Y/N)", Host.Output);

            // Each of several vertices in one spot is dropped, not every other one.
            left = Host.Run("LINE 0,0 10,0\nPLINE2D 10,0 10,0 20,0", "CCVS\nALL\n0.5\nYes\n");
            Assert.Equal(new[] { "PLINE 0,0 10,0 20,0" }, left);
        }

        [Fact]
        public void Ls2aReplacesAChainOfLinesByTheArcThroughItsEndsAndNearestMiddleOnItsLayer()
        {
            string[] left = Host.Run("LINE -4,3 0,5 layer=Roads color=1\nLINE 0,5 4,3 layer=Roads color=1\nLINE 10,0 20,0", "LS2A\nALL\n");

            // From centre 0,-1 the ends 4,3 and -4,3 lie at offsets 4,4 and -4,4, giving radius
            // 4√2 ≈ 5.6569 and angles 45° and 135°.
            Assert.Equal(new[] { "LINE 10,0 20,0", "ARC 0,-1 5.6569 45 135 layer=Roads color=1" }, left);
        }
    }
}
