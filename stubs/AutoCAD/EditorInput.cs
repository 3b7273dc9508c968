// Stand-in for the host's .NET API (Autodesk.AutoCAD.EditorInput): a plain replacement that lets
// the plug-ins build and run outside the CAD host. It is not AutoCAD. The command line is the
// console: prompts and messages go to standard output, and each prompt is answered by the next
// line of standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Turns each prompt into a console exchange: Ask writes the prompt, reads one line of standard
    /// input and, when input is redirected, echoes it so the transcript shows the answer. GetDouble
    /// and GetKeywords ask again after an answer they cannot use, and give Cancel only at end of
    /// input. GetSelection gives Cancel at end of input or when nothing matches, matching ALL or
    /// decimal handles against model-space entities that are not erased. SelectImplied returns
    /// whatever SetImpliedSelection last stored.
    /// </summary>
    public enum PromptStatus { OK, Cancel, Error }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }

        public PromptStatus Status { get; private set; }
        public string StringResult { get; private set; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status, null) { Value = value; }

        public double Value { get; private set; }
    }

    public class SelectionSet
    {
        readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids) { _ids = ids; }

        public ObjectId[] GetObjectIds() { return _ids; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(ObjectId[] ids)
        {
            Status = ids != null && ids.Length > 0 ? PromptStatus.OK : PromptStatus.Cancel;
            Value = Status == PromptStatus.OK ? new SelectionSet(ids) : null;
        }

        public PromptStatus Status { get; internal set; }
        public SelectionSet Value { get; private set; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class PromptDoubleOptions
    {
        public PromptDoubleOptions(string message) { Message = message; }

        public string Message { get; set; }
    }

    public class KeywordCollection
    {
        internal readonly List<string> _names = new List<string>();

        public void Add(string globalName) { _names.Add(globalName); }

        public string Default { get; set; }
    }

    public class PromptKeywordOptions
    {
        public PromptKeywordOptions(string messageAndKeywords) { Message = messageAndKeywords; Keywords = new KeywordCollection(); }

        public string Message { get; set; }
        public bool AllowNone { get; set; }
        public KeywordCollection Keywords { get; private set; }
    }

    public class Editor
    {
        readonly Database _database;
        ObjectId[] _implied = new ObjectId[0];

        internal Editor(Database database) { _database = database; }

        public void WriteMessage(string message, params object[] parameter) { Console.Out.Write(message, parameter); }

        /// <summary>The pick-first set with status OK, or status Error when there is none.</summary>
        public PromptSelectionResult SelectImplied()
        {
            PromptSelectionResult result = new PromptSelectionResult(_implied);
            if (result.Status != PromptStatus.OK) result.Status = PromptStatus.Error;
            return result;
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) { _implied = selectedObjects; }

        /// <summary>Answered by ALL, or by entity handles in the order they are picked.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string answer = Ask(options.MessageForAdding);
            if (answer == null) return new PromptSelectionResult(null);
            List<ObjectId> drawn = ((BlockTableRecord)_database.CurrentSpaceId._object).Cast<ObjectId>().Where(id => !id._object.IsErased).ToList();
            if (answer.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase)) return new PromptSelectionResult(drawn.ToArray());
            List<ObjectId> picked = new List<ObjectId>();
            foreach (string word in answer.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ObjectId id = drawn.FirstOrDefault(d => d.Handle.ToString() == word);
                if (id != ObjectId.Null && !picked.Contains(id)) picked.Add(id);
            }
            return new PromptSelectionResult(picked.ToArray());
        }

        public PromptDoubleResult GetDouble(string message) { return GetDouble(new PromptDoubleOptions(message)); }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            string answer;
            double value;
            while ((answer = Ask(options.Message)) != null)
            {
                if (double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return new PromptDoubleResult(PromptStatus.OK, value);
            }
            return new PromptDoubleResult(PromptStatus.Cancel, 0.0);
        }

        /// <summary>Any case and any prefix of a keyword will do; Enter gives the default when allowed.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            string answer;
            while ((answer = Ask(options.Message)) != null)
            {
                answer = answer.Trim();
                if (answer.Length == 0 && options.AllowNone) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                string keyword = options.Keywords._names.FirstOrDefault(k => answer.Length > 0 && k.StartsWith(answer, StringComparison.OrdinalIgnoreCase));
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
            }
            return new PromptResult(PromptStatus.Cancel, null);
        }

        static string Ask(string prompt)
        {
            Console.Out.Write(prompt);
            string answer = Console.In.ReadLine();
            if (answer != null && Console.IsInputRedirected) Console.Out.Write(answer);
            return answer;
        }
    }
}
