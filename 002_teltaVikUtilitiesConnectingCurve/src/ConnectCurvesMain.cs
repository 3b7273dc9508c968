using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.ApplicationServices;

namespace teltaVik.Utilities.ConnectingCurves
{
    /// <summary>
    /// ConnectCurvesMain 클래스
    /// </summary>
    public class ConnectCurvesMain : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Runs when AutoCAD loads the assembly. It prints the banner to the active document's
        /// command line, when a drawing is open, then registers the add-in for demand loading.
        /// </summary>
        public void Initialize()
        {
            Autodesk.AutoCAD.ApplicationServices.Document dwg = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (dwg != null)
            {
                dwg.Editor.WriteMessage("\nConnectCurves application for AutoCAD(LT) 2010~2018,");
                dwg.Editor.WriteMessage("\nVersion : 1.0.0.3 (Beta version)");
                dwg.Editor.WriteMessage("\nUpdates freely available to teltaVik on : http://curvetools.example");
                dwg.Editor.WriteMessage("\nEmail wishlist items, and bug reports to : support@curvetools.example");
                dwg.Editor.WriteMessage("\n\nConnectingCurves by individuals or companies to use \nthe program without any limitations is a utility. \nAlso, a virus or does not collect personal information.");
                dwg.Editor.WriteMessage("\n\nSuccess Loaded...^^;");
            }

            Utilities.DemandLoading.RegistryUpdate.RegisterForDemandLoading();
        }

        public void Terminate ()
        {
        }
    }
}
