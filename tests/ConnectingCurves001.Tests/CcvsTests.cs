using Xunit;

namespace ConnectingCurves001.Tests
{
    /// <summary>The rules CCVS joins by, run as the host runs the command.</summary>
    public class CcvsTests
    {
        [Fact]
        public void RetestsACurveSkippedBeforeAJoin()
        {
            string[] left = Host.Run("LINE 0,0 10,0\nLINE 20,0 30,0\nLINE 10,0 20,0", "CCVS\nALL\n0.5\nYes\n");

            Assert.Equal(new[] { "PLINE 0,0 10,0 10,0 20,0 20,0 30,0" }, left);
        }

        [Fact]
        public void KeepsArcSegments()
        {
            string[] left = Host.Run("LINE 0,0 10,0\nARC 15,0 5 180 0\nLINE 50,50 60,50", "CCVS\nALL\n0.5\nYes\n");

            Assert.Equal(new[] { "LINE 50,50 60,50", "PLINE 0,0 10,0 10,0,1 20,0" }, left);
        }
    }
}
