/*
 * Indexes scanned P&ID classes by name, ignoring case, for symbol filtering. Class membership can
 * walk up parent links, and text search requires every word to appear in the symbol's fields.
 * Classes that symbols reference but the scan lacks get entries built from the symbol's own class
 * fields.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Plant3DPidPaletteBuilder.Models;

namespace Plant3DPidPaletteBuilder.Core;

internal sealed class SymbolBrowserCatalog
{
    private readonly Dictionary<string, PidClassDefinition> _classes;
    internal ProjectScanResult Scan { get; }
    internal IReadOnlyCollection<PidClassDefinition> Classes => _classes.Values;
    /// <summary>
    /// Duplicate class names in scan.Classes make ToDictionary throw. A placeholder is added once
    /// per missing class name, taken from the first symbol that uses it.
    /// </summary>
    internal SymbolBrowserCatalog(ProjectScanResult scan)
    {
        Scan=scan;_classes=scan.Classes.ToDictionary(c=>c.Name,StringComparer.OrdinalIgnoreCase);
        foreach(var symbol in scan.Symbols)
            if(!_classes.ContainsKey(symbol.ClassName))
                _classes[symbol.ClassName]=new(symbol.ClassName,symbol.ClassDisplayName,null,symbol.ClassPath);
    }
    /// <summary>
    /// An empty selectedClass matches every symbol. With includeChildren, the walk climbs
    /// ParentName links until it finds the selected class, reaches an unknown class, or revisits a
    /// name in a cycle.
    /// </summary>
    internal bool InClass(PidSymbol symbol,string selectedClass,bool includeChildren)
    {
        if(string.IsNullOrEmpty(selectedClass))return true;
        var current=symbol.ClassName;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while(!string.IsNullOrEmpty(current)&&seen.Add(current))
        {
            if(string.Equals(current,selectedClass,StringComparison.OrdinalIgnoreCase))return true;
            if(!includeChildren||!_classes.TryGetValue(current,out var definition))break;current=definition.ParentName;
        }
        return false;
    }
    /// <summary>
    /// Fields are joined with newlines and the search words cannot contain one, so a word never
    /// matches across two fields. An empty search matches every symbol.
    /// </summary>
    internal static bool Matches(PidSymbol symbol,string search)
    {
        var text=string.Join("\n",symbol.StyleName,symbol.ClassName,symbol.ClassDisplayName,symbol.ClassPath,symbol.Description,symbol.BlockName);
        return search.Split(new[]{' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries)
            .All(word=>text.IndexOf(word,StringComparison.CurrentCultureIgnoreCase)>=0);
    }
}
