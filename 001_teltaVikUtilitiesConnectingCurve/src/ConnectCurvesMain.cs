/*
 * Registers an AutoCAD extension application whose Initialize prints a load banner on the active
 * drawing's command line and whose Terminate does nothing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace teltaVik.Utilities.ConnectingCurves
{
    /// <summary>
    /// AutoCAD calls Initialize when the assembly loads and Terminate when it unloads.
    /// </summary>
    public class ConnectCurvesMain : IExtensionApplication
    {
        public void Initialize()
        {
            // MdiActiveDocument is null if no drawing is open during loading, and in that case there
            // is no command line to print the banner on.
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            if (acDoc == null) return;

            // Each string begins with a newline so the banner starts on its own line, not after
            // the current prompt text.
            acDoc.Editor.WriteMessage("\nConnectCurves application for AutoCAD(LT) 2010~2018,");
            acDoc.Editor.WriteMessage("\nVersion : 1.0.0.3 (Beta version)");
            acDoc.Editor.WriteMessage("\nUpdates freely available to teltaVik on : http://cadtools.example");
            acDoc.Editor.WriteMessage("\nEmail wishlist items, and bug reports to : support@cadtools.example");
            acDoc.Editor.WriteMessage("\n\nConnectingCurves by individuals or companies to use \nthe program without any limitations is a utility. \nAlso, a virus or does not collect personal information.");
            acDoc.Editor.WriteMessage("\n\nSuccess Loaded...^^;");
        }

        /// <summary>
        /// Nothing needs releasing here, because the command class keeps no state between runs.
        /// </summary>
        public void Terminate()
        {
        }
    }
}
