// Stand-in for the host's .NET API (Autodesk.AutoCAD.ApplicationServices): a plain replacement
// that lets the plug-ins build and run outside the CAD host. It is not AutoCAD.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }

        /// <summary>Opens a new, empty drawing and makes it the active one.</summary>
        public Document Add(string templateFileName)
        {
            return MdiActiveDocument = new Document();
        }
    }

    public class Document
    {
        internal Document()
        {
            Database = new Database();
            Editor = new Editor(Database);
        }

        public Database Database { get; private set; }
        public Editor Editor { get; private set; }
    }
}
