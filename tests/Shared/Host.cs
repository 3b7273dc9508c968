using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Autodesk.AutoCAD.ApplicationServices;
using teltaVik.Utilities.ConnectingCurves;
using Xunit;

// The host's command line is the process's console, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the plug-in under test through the example host: opens the drawing, loads the plug-in,
/// types the given lines and returns the entities left, each as the example prints it.
/// </summary>
static class Host
{
    /// <summary>All that the last run printed.</summary>
    public static string Output;

    public static string[] Run(string drawing, string typed, Action<Document> beforeCommands = null)
    {
        TextReader stdin = Console.In;
        TextWriter stdout = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetIn(new StringReader(typed));
        Console.SetOut(output);
        try
        {
            Document doc = Program.Open(typeof(ConnectCurvesCmds).Assembly, drawing.Split('\n'));
            if (beforeCommands != null) beforeCommands(doc);
            Program.RunCommands(typeof(ConnectCurvesCmds).Assembly);
            Program.Print(doc.Database);
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
        Output = output.ToString();
        return Regex.Matches(Output, @"^\d+: (.*?)\r?$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }
}
