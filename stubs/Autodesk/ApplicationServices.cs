// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices): only what DeAEC calls.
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
        // Set by whoever plays the host.
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database, Editor editor)
        {
            Database = database;
            Editor = editor;
            editor.Document = this;
        }

        public Database Database { get; }
        public Editor Editor { get; }
    }
}
