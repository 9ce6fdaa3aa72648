// Stand-in for the CAD host's API: DsdData, the sheet list of a Publish job (DsdEntry: drawing, layout,
// title, page setup) and its destination. WriteDsd/ReadDsd use a plain "key=value" text file with one
// [Sheet] section per entry and a [Target] section.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum SheetType { SingleDwf = 0, MultiDwf = 1, OriginalDevice = 2, SingleDwfx = 3, MultiDwfx = 4, SinglePdf = 5, MultiPdf = 6 }

    public class DsdEntry
    {
        public string DwgName { get; set; } = "";
        public string Layout { get; set; } = "";
        public string Title { get; set; } = "";
        public string Nps { get; set; } = "";
        public string NpsSourceDwg { get; set; } = "";
        public string OriginalSheetPath { get; set; } = "";
    }

    public class DsdEntryCollection : IEnumerable<DsdEntry>, IDisposable
    {
        private readonly List<DsdEntry> _entries = new List<DsdEntry>();
        public int Count => _entries.Count;
        public DsdEntry this[int index] => _entries[index];
        public int Add(DsdEntry entry) { _entries.Add(entry); return _entries.Count - 1; }
        public void RemoveAt(int index) => _entries.RemoveAt(index);
        public IEnumerator<DsdEntry> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class DsdData : IDisposable
    {
        private List<DsdEntry> _entries = new List<DsdEntry>();
        public string DestinationName { get; set; } = "";
        public SheetType SheetType { get; set; } = SheetType.MultiPdf;
        public string ProjectPath { get; set; } = "";
        public string SheetSetName { get; set; } = "";
        public bool PromptForDwfName { get; set; }
        public int NoOfCopies { get; set; } = 1;
        public bool IsHomogeneous { get; set; }

        public DsdEntryCollection GetDsdEntryCollection()
        {
            var copy = new DsdEntryCollection();
            foreach (var e in _entries) copy.Add(new DsdEntry { DwgName = e.DwgName, Layout = e.Layout, Title = e.Title, Nps = e.Nps, NpsSourceDwg = e.NpsSourceDwg, OriginalSheetPath = e.OriginalSheetPath });
            return copy;
        }

        public void SetDsdEntryCollection(DsdEntryCollection entries) => _entries = entries.ToList();

        /// <summary>
        /// The text written here is the stub's own layout. The host's DSD file names each sheet
        /// section after the sheet (DWF6Sheet:...) and carries version sections and further keys,
        /// so files written by one are not read correctly by the other.
        /// </summary>
        public void WriteDsd(string fileName)
        {
            var text = new StringBuilder();
            foreach (var e in _entries)
            {
                text.Append("[Sheet]\n");
                text.Append("DWG=").Append(e.DwgName).Append('\n');
                text.Append("Layout=").Append(e.Layout).Append('\n');
                text.Append("Title=").Append(e.Title).Append('\n');
                text.Append("Setup=").Append(e.Nps).Append('\n');
                text.Append("SetupDwg=").Append(e.NpsSourceDwg).Append('\n');
                text.Append("OriginalSheetPath=").Append(e.OriginalSheetPath).Append('\n');
            }
            text.Append("[Target]\n");
            text.Append("Type=").Append((int)SheetType).Append('\n');
            text.Append("DWF=").Append(DestinationName).Append('\n');
            text.Append("PromptForDwfName=").Append(PromptForDwfName ? "TRUE" : "FALSE").Append('\n');
            text.Append("ProjectPath=").Append(ProjectPath).Append('\n');
            text.Append("SheetSetName=").Append(SheetSetName).Append('\n');
            File.WriteAllText(fileName, text.ToString(), new UTF8Encoding(false));
        }

        public void ReadDsd(string fileName)
        {
            var entries = new List<DsdEntry>();
            DsdEntry? current = null; bool target = false;
            foreach (var line in File.ReadAllLines(fileName))
            {
                if (line == "[Sheet]") { current = new DsdEntry(); entries.Add(current); target = false; continue; }
                if (line == "[Target]") { current = null; target = true; continue; }
                int equals = line.IndexOf('='); if (equals < 0) continue;
                string key = line.Substring(0, equals), value = line.Substring(equals + 1);
                if (current != null)
                {
                    if (key == "DWG") current.DwgName = value; else if (key == "Layout") current.Layout = value; else if (key == "Title") current.Title = value;
                    else if (key == "Setup") current.Nps = value; else if (key == "SetupDwg") current.NpsSourceDwg = value; else if (key == "OriginalSheetPath") current.OriginalSheetPath = value;
                }
                else if (target)
                {
                    if (key == "Type") SheetType = (SheetType)int.Parse(value); else if (key == "DWF") DestinationName = value;
                    else if (key == "PromptForDwfName") PromptForDwfName = value == "TRUE"; else if (key == "ProjectPath") ProjectPath = value; else if (key == "SheetSetName") SheetSetName = value;
                }
            }
            _entries = entries;
        }

        public void Dispose() { }
    }
}
