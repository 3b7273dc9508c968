// Plays the CAD host for a plug-in, on the stand-in of its API:
//   Example.exe PLUGIN.dll DRAWING
// reads DRAWING into model space, loads PLUGIN.dll and calls its IExtensionApplication's
// Initialize, runs each command named on standard input (its prompts read the lines after it),
// and at end of input prints every entity left, with its handle.
// A drawing holds one entity a line, with optional layer=NAME color=N:
//   LINE x,y[,z] x,y[,z]          ARC cx,cy r startDeg endDeg      CIRCLE cx,cy r
//   PLINE x,y[,bulge] ... [CLOSED]   PLINE2D x,y[,bulge] ... [CLOSED]   PLINE3D x,y,z ... [CLOSED]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

/// <summary>
/// Main runs three steps in a fixed order: Open builds the document from the drawing lines before
/// any Initialize call, RunCommands then drives the plug-in's commands against that document, and
/// Print lists model space once input is exhausted. Read and Print use the same text forms, so an
/// untouched entity prints back much as it was read, with its handle in front. Standard input is
/// one shared stream, read both by RunCommands for command names and by the editor for prompt
/// answers, so answers must sit in the input exactly where each prompt will read them.
/// </summary>
public static class Program
{
    static readonly Vector3d ZAxis = new Vector3d(0, 0, 1);

    public static void Main(string[] args)
    {
        Assembly plugin = Assembly.LoadFrom(args[0]);
        Document doc = Open(plugin, File.ReadAllLines(args[1]));
        RunCommands(plugin);
        Print(doc.Database);
    }

    /// <summary>Opens a drawing holding the given entities, then loads the plug-in.</summary>
    public static Document Open(Assembly plugin, string[] drawing)
    {
        Document doc = Application.DocumentManager.Add(null);
        Read(doc.Database, drawing);
        foreach (Type type in plugin.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t)))
        {
            ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
        }
        return doc;
    }

    /// <summary>Runs the command named on each line of standard input, as the host's command line does.</summary>
    public static void RunCommands(Assembly plugin)
    {
        // Names match case-insensitively, so any casing typed on input reaches the same method.
        // When two attributes share a GlobalName, the method met last in reflection order wins.
        Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (MethodInfo method in plugin.GetTypes().SelectMany(t => t.GetMethods()))
        {
            foreach (CommandMethodAttribute cmd in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
            {
                commands[cmd.GlobalName] = method;
            }
        }
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string name = line.Trim();
            // Blank lines are skipped only between commands. Inside a command a blank line is an
            // answer in its own right, and at a keyword prompt that allows none it picks the
            // default.
            if (name.Length == 0) continue;
            // Output starts with a newline and never ends with one, as on the host's command line,
            // so each prompt and its echoed answer share one line.
            Console.Write("\nCommand: " + name);
            MethodInfo method;
            // An unknown name prints a message and reading goes on. A known command is invoked
            // with no arguments, on a fresh instance of its declaring type when it is not static,
            // so no instance state carries over between commands. Anything the command throws
            // comes out wrapped in TargetInvocationException and ends the run.
            if (!commands.TryGetValue(name, out method)) Console.Write("\nUnknown command \"" + name + "\".");
            else method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
        }
    }

    static void Read(Database db, string[] drawing)
    {
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            List<Action> addVertices = new List<Action>();
            foreach (string line in drawing)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // Every word after the first that is neither key=value nor CLOSED becomes one
                // array of numbers, read in the invariant culture: "3,4,0.5" gives {3, 4, 0.5}.
                List<double[]> pts = words.Skip(1).Where(w => !w.Contains("=") && w != "CLOSED")
                    .Select(w => w.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray()).ToList();
                bool closed = words.Contains("CLOSED");
                Entity ent;
                switch (words[0])
                {
                    case "LINE": ent = new Line(Point(pts[0]), Point(pts[1])); break;
                    // The radius and both angles are each the first number of their word. Angles
                    // are given in degrees and converted to radians, so "ARC 0,0 5 90 180" is a
                    // quarter arc of radius 5 from (0,5) to (-5,0).
                    case "ARC": ent = new Arc(Point(pts[0]), ZAxis, pts[1][0], pts[2][0] * Math.PI / 180, pts[3][0] * Math.PI / 180); break;
                    case "CIRCLE": ent = new Circle(Point(pts[0]), ZAxis, pts[1][0]); break;
                    case "PLINE":
                        Polyline pline = new Polyline();
                        // A third number is the vertex's bulge and both widths are zero. Only X
                        // and Y are kept, so a PLINE has no Z.
                        for (int i = 0; i < pts.Count; i++) pline.AddVertexAt(i, new Point2d(pts[i][0], pts[i][1]), pts[i].Length > 2 ? pts[i][2] : 0.0, 0.0, 0.0);
                        pline.Closed = closed;
                        ent = pline;
                        break;
                    case "PLINE2D":
                        Polyline2d pline2d = new Polyline2d();
                        pline2d.Closed = closed;
                        // pts and pline2d are declared inside the loop, so each deferred action
                        // appends this line's own points. A third number here is the bulge, not Z,
                        // because only the first two build the position.
                        addVertices.Add(() => pts.ForEach(p => pline2d.AppendVertex(new Vertex2d { Position = Point(p.Take(2).ToArray()), Bulge = p.Length > 2 ? p[2] : 0.0 })));
                        ent = pline2d;
                        break;
                    case "PLINE3D":
                        Polyline3d pline3d = new Polyline3d();
                        pline3d.Closed = closed;
                        addVertices.Add(() => pts.ForEach(p => pline3d.AppendVertex(new PolylineVertex3d { Position = Point(p) })));
                        ent = pline3d;
                        break;
                    default: throw new FormatException("Unknown entity: " + line);
                }
                foreach (string word in words.Where(w => w.Contains("=")))
                {
                    string[] pair = word.Split('=');
                    if (pair[0] == "layer") ent.Layer = pair[1];
                    if (pair[0] == "color") ent.ColorIndex = int.Parse(pair[1]);
                }
                space.AppendEntity(ent);
                tr.AddNewlyCreatedDBObject(ent, true);
            }
            // Vertices go in after every entity, so the entities take handles 1, 2, ... in file order.
            addVertices.ForEach(add => add());
            // Commit is required, because the transaction's Dispose would otherwise undo every
            // entity added above.
            tr.Commit();
        }
    }

    /// <summary>Prints every entity left in model space, one a line, after its handle.</summary>
    public static void Print(Database db)
    {
        Console.WriteLine();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
            {
                Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                // GetObject gives null for an erased entity, so erased entities are left out of
                // the listing while their handles stay taken.
                if (ent == null) continue;
                string text;
                if (ent is Line) text = "LINE " + Xyz(((Line)ent).StartPoint) + " " + Xyz(((Line)ent).EndPoint);
                else if (ent is Arc) text = "ARC " + Xy(((Arc)ent).Center) + " " + Num(((Arc)ent).Radius) + " " + Num(((Arc)ent).StartAngle * 180 / Math.PI) + " " + Num(((Arc)ent).EndAngle * 180 / Math.PI);
                else if (ent is Circle) text = "CIRCLE " + Xy(((Circle)ent).Center) + " " + Num(((Circle)ent).Radius);
                else if (ent is Polyline)
                {
                    Polyline pline = (Polyline)ent;
                    // Widths are never printed, and a bulge only when it is not zero: vertex (1,2)
                    // with bulge 1 prints " 1,2,1".
                    text = "PLINE" + string.Concat(Enumerable.Range(0, pline.NumberOfVertices).Select(i => " " + Xy(pline.GetPoint3dAt(i)) + Bulge(pline.GetBulgeAt(i)))) + (pline.Closed ? " CLOSED" : "");
                }
                else if (ent is Polyline2d)
                {
                    IEnumerable<Vertex2d> vertices = ((Polyline2d)ent).Cast<ObjectId>().Select(v => (Vertex2d)tr.GetObject(v, OpenMode.ForRead));
                    text = "PLINE2D" + string.Concat(vertices.Select(v => " " + Xy(v.Position) + Bulge(v.Bulge))) + (((Polyline2d)ent).Closed ? " CLOSED" : "");
                }
                else
                {
                    IEnumerable<PolylineVertex3d> vertices = ((Polyline3d)ent).Cast<ObjectId>().Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead));
                    // Unlike Xyz, this always prints Z, even when it is 0, so the line still reads
                    // back as a valid PLINE3D.
                    text = "PLINE3D" + string.Concat(vertices.Select(v => " " + Xy(v.Position) + "," + Num(v.Position.Z))) + (((Polyline3d)ent).Closed ? " CLOSED" : "");
                }
                if (ent.Layer != "0") text += " layer=" + ent.Layer;
                if (ent.ColorIndex != 256) text += " color=" + ent.ColorIndex;
                Console.WriteLine(id.Handle + ": " + text);
            }
        }
    }

    static Point3d Point(double[] p) { return new Point3d(p[0], p[1], p.Length > 2 ? p[2] : 0.0); }

    /// <summary>
    /// Rounds to four places, then adds 0.0 so that a negative zero prints as "0". For example,
    /// -0.00001 rounds to -0 and prints "0", while 1.23456 prints "1.2346".
    /// </summary>
    static string Num(double value) { return (Math.Round(value, 4) + 0.0).ToString(CultureInfo.InvariantCulture); }

    static string Xy(Point3d pt) { return Num(pt.X) + "," + Num(pt.Y); }

    static string Xyz(Point3d pt) { return Xy(pt) + (pt.Z != 0.0 ? "," + Num(pt.Z) : ""); }

    static string Bulge(double bulge) { return bulge != 0.0 ? "," + Num(bulge) : ""; }
}
