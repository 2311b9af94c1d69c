// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): the command line on a text reader and writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, Error }

    public class KeywordCollection : List<string>
    {
        public string Default { get; set; }
    }

    public class PromptKeywordOptions
    {
        public PromptKeywordOptions(string message) { Message = message; }

        public string Message { get; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value; }

        internal TypedValue[] Values { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }

        public ObjectId ObjectId { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, List<SelectedObject> value) { Status = status; Value = value; }

        public PromptStatus Status { get; }
        public IEnumerable<SelectedObject> Value { get; }
    }

    public class Editor
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public Editor(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public Document Document { get; internal set; }

        public void WriteMessage(string message) { output.Write(message); }

        // An empty answer takes the default; a keyword may be shortened to its first letters.
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                output.Write(options.Message);
                var line = input.ReadLine();
                if (line == null) return new PromptResult(PromptStatus.Cancel, null);
                line = line.Trim();
                // AllowNone is not consulted: Enter always gives OK with Default, which is null
                // when unset. AutoCAD's PromptStatus.None has no counterpart here.
                if (line.Length == 0) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                // Any prefix matches and the first listed keyword wins, whereas AutoCAD matches
                // abbreviations by the capital letters of each keyword.
                var keyword = options.Keywords.Find(k => k.StartsWith(line, StringComparison.OrdinalIgnoreCase));
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
                output.Write("\nInvalid option keyword.");
            }
        }

        public PromptSelectionResult GetSelection()
        {
            return GetSelection(new PromptSelectionOptions(), null);
        }

        // Reads one line of hex handles; a filter keeps the entities whose DXF name it lists.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            output.Write(options.MessageForAdding ?? "Select objects: ");
            var line = input.ReadLine();
            if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var names = filter?.Values.Where(v => v.TypeCode == (int)DxfCode.Start).Select(v => (string)v.Value).ToList();
            var picked = new List<SelectedObject>();
            foreach (var word in line.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long handle;
                var ent = long.TryParse(word, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handle)
                    ? Document.Database.Find(handle) as Entity
                    : null;
                if (ent != null && !ent.IsErased && (names == null || names.Contains(ent.Class.DxfName)))
                    picked.Add(new SelectedObject(ent.ObjectId));
            }
            return new PromptSelectionResult(picked.Count > 0 ? PromptStatus.OK : PromptStatus.Error, picked);
        }
    }
}
