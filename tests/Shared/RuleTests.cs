/*
 * Checks BR2O on whole drawings, and CheckPointList and EntityProperty.PropertyCopyTo by calling
 * them directly.
 */
using System;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using teltaVik.Utilities.ConnectingCurves;
using Xunit;

namespace ConnectingCurves.Tests
{
    public class Br2oRuleTests
    {
        [Fact]
        public void DrawsARedLineOverTheCapOfAUTurn()
        {
            string[] left = Host.Run("PLINE 50,0 150,0 150,10 50,10 50,20\nPLINE 0,30 10,30 10,40\nLINE 0,0 10,0", "BR2O\nALL\n");

            // Skipping the three entities drawn first leaves only what BR2O adds: one red line
            // across the first polyline's cap from 150,0 to 150,10.
            Assert.Equal(new[] { "LINE 150,0 150,10 color=1" }, left.Skip(3));
        }

        [Fact]
        public void ASelectionWithoutLightweightPolylinesPrintsAnErrorAndChangesNothing()
        {
            // The PLINE2D has the same U turn, but the drawing holds no lightweight polyline.
            string drawing = "LINE 0,0 10,0\nCIRCLE 0,0 5\nPLINE2D 50,0 150,0 150,10 50,10 50,20";

            Assert.Equal(drawing.Split('\n'), Host.Run(drawing, "BR2O\nALL\n"));
            Assert.Contains("\nError : ", Host.Output);
        }
    }

    public class CheckPointListTests
    {
        [Fact]
        public void OnlyASpotCountedTwiceWithinAThousandthIsATarget()
        {
            // Points 0 and 0.0009 lie within a thousandth, so they count as one spot seen twice;
            // 0.0005 is near both and 0.002 near neither, 5 is seen once and 9 three times, and
            // only twice makes a target.
            CheckPointList list = new CheckPointList();
            list.add(new Point3d(0, 0, 0));
            list.add(new Point3d(0.0009, 0, 0));
            list.add(new Point3d(5, 0, 0));
            for (int i = 0; i < 3; i++) list.add(new Point3d(9, 0, 0));

            Assert.True(list.IsTargetPoint(new Point3d(0.0005, 0, 0)));
            Assert.False(list.IsTargetPoint(new Point3d(0.002, 0, 0)));
            Assert.False(list.IsTargetPoint(new Point3d(5, 0, 0)));
            Assert.False(list.IsTargetPoint(new Point3d(9, 0, 0)));
        }
    }

    public class EntityPropertyTests
    {
        [Fact]
        public void CopiesSettablePropertiesButNotPoint3dOnesAndRefusesOneType()
        {
            Vertex2d source = new Vertex2d { Position = new Point3d(1, 2, 0), Layer = "Roads", ColorIndex = 1 };
            PolylineVertex3d target = new PolylineVertex3d { Position = new Point3d(5, 5, 5) };

            // Layer and ColorIndex are copied, while the Point3d Position stays at 5,5,5.
            EntityProperty.PropertyCopyTo(source, target);

            Assert.Equal("Roads", target.Layer);
            Assert.Equal(1, target.ColorIndex);
            Assert.Equal(new Point3d(5, 5, 5), target.Position);
            Assert.Throws<ArgumentException>(() => EntityProperty.PropertyCopyTo(source, new Vertex2d()));
        }
    }
}
