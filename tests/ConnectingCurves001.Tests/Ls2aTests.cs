/*
 * Checks that LS2A turns four lines closing a 10 by 10 square into the circle through its corners:
 * centre 5,5, radius √50 ≈ 7.0711.
 */
using Xunit;

namespace ConnectingCurves001.Tests
{
    public class Ls2aTests
    {
        [Fact]
        public void LinesClosingALoopBecomeACircle()
        {
            string[] left = Host.Run("LINE 0,0 10,0\nLINE 10,0 10,10\nLINE 10,10 0,10\nLINE 0,10 0,0", "LS2A\nALL\n");

            Assert.Equal(new[] { "CIRCLE 5,5 7.0711" }, left);
        }
    }
}
