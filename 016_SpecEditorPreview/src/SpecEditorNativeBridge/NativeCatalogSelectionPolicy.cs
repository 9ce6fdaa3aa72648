/*
 * Checks the size signature the editor exposes and matches it against a connected catalog.
 * ValidateSignature rejects incomplete or malformed requests before any lookup. MatchingFamilies
 * keeps index entries whose description equals the selected one, and Unique then requires exactly
 * one match. TrySizeComponents turns nominal size text into value and unit pairs, one per
 * dimension, for both validation and SameNominalSizeText. Oversized catalogs or match sets throw
 * rather than lead to an arbitrary pick.
 */
using SpecEditorPreview.Protocol;
using System.Text.RegularExpressions;

namespace SpecEditorNativeBridge {
 internal sealed record NativeCatalogIndexEntry(string PartType,string FamilyId,string Description);
 internal sealed record NativeCatalogFamily(string PartType,Guid FamilyId);
 internal static class NativeCatalogSelectionPolicy {
  /// <summary>
  /// This caps the entries one MatchingFamilies call will scan. The next limit caps both distinct
  /// matching families and the selected property count.
  /// </summary>
  internal const int MaximumIndexEntries=50_000;
  internal const int MaximumMatchingFamilies=256;
  internal const int MaximumCandidateSizes=20_000;

  internal static void ValidateSignature(NativePreviewRequest request){
   if(string.IsNullOrWhiteSpace(request.SelectedFamilyDescription)
    ||string.IsNullOrWhiteSpace(request.SelectedSizeDescription)
    ||string.IsNullOrWhiteSpace(request.SelectedSize)
    ||request.SelectedFamilyDescription.Length>8192
    ||request.SelectedSizeDescription.Length>8192
    ||request.SelectedSize.Length>512
    ||request.SelectedProperties is null
    ||request.SelectedProperties.Count<=0
    ||request.SelectedProperties.Count>MaximumMatchingFamilies)
    throw new InvalidOperationException("The editor did not expose a complete saved-size signature. Show the family description, size description, selected size and complete numeric Size Parameters grid, or copy an exact size row.");
   // The size is parsed only as a check here, and its components are discarded.
   if(!TrySizeComponents(request.SelectedSize,request.SelectedNominalUnit,out _))
    throw new InvalidOperationException("The selected nominal size has missing, conflicting or unsupported units. Keep Nominal Unit visible in Spec Editor, then Reload, or copy one exact size row. Numeric size text never establishes mm/in units.");
   // Names are compared case-insensitively, so Width and width count as duplicates.
   HashSet<string> names=new(StringComparer.OrdinalIgnoreCase);
   // Each value must parse under the invariant culture or else the current culture, and a parse to
   // infinity is still rejected.
   foreach(var property in request.SelectedProperties)if(!ClassName(property.Key)
      ||!names.Add(property.Key)
      ||property.Value is null
      ||property.Value.Length>128
      ||!(double.TryParse(property.Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double parsedValue)
        ||double.TryParse(property.Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out parsedValue))
      ||!double.IsFinite(parsedValue))
    throw new InvalidOperationException("The selected geometry signature contains invalid, duplicate or non-finite numeric parameters. No partial signature was used.");
  }

  internal static List<NativeCatalogFamily> MatchingFamilies(IEnumerable<NativeCatalogIndexEntry> entries,string description){
   List<NativeCatalogFamily> families=new();HashSet<string> seen=new(StringComparer.OrdinalIgnoreCase);int scanned=0;
   foreach(var e in entries){
    // The count goes up before the description test, so this bounds the whole scan, not only the
    // matches.
    if(++scanned>MaximumIndexEntries)throw new InvalidOperationException("The connected catalog exceeds the family-index limit. Copy one exact size row instead.");
    if(!string.Equals(e.Description.Trim(),description.Trim(),StringComparison.Ordinal))continue;
    // A matching entry with a bad class name or an empty GUID aborts the search rather than being
    // skipped.
    if(!ClassName(e.PartType)||!Guid.TryParse(e.FamilyId,out var id)||id==Guid.Empty)throw new InvalidOperationException("A catalog family with the selected description has an invalid class or family GUID. Its identity cannot be verified.");
    // The part type in the key compares case-insensitively, so repeated index rows for one family
    // give one result.
    if(seen.Add(e.PartType+":"+id))families.Add(new(e.PartType,id));
    if(families.Count>MaximumMatchingFamilies)throw new InvalidOperationException("Too many saved catalog families share the selected description. Copy one exact size row instead.");
   }
   return families;
  }

  /// <summary>
  /// Zero matches and several matches both throw, so a caller never gets the first of many.
  /// </summary>
  internal static T Unique<T>(IReadOnlyList<T> matches)=>matches.Count switch{
   0=>throw new InvalidOperationException("No saved size in the connected catalog matches the visible family description, size description, nominal size and complete geometry parameters. Save the catalog first, verify the connected catalog, or copy one exact size row."),
   1=>matches[0],
   _=>throw new InvalidOperationException("Several saved sizes across the connected catalog match the complete visible signature. No arbitrary family was selected. Copy one exact size row to identify its GUID.")};

  /// <summary>
  /// A name must be 1 to 128 ASCII letters, digits or underscores and must not start with a digit.
  /// </summary>
  static bool ClassName(string name)=>name.Length is>0 and<=128&&Regex.IsMatch(name,@"\A[A-Za-z_][A-Za-z0-9_]*\z",RegexOptions.CultureInvariant);

  internal static bool SameNominalSizeText(string saved,string savedUnit,string visible,string visibleUnit){
   if(!TrySizeComponents(saved,savedUnit,out var left)||!TrySizeComponents(visible,visibleUnit,out var right)||left.Length!=right.Length)return false;
   // Tolerance is relative above 1 and absolute below it. For 2000 against 2000.000001 it allows
   // about 2e-6 and passes. For 0.5 against 0.5000001 it allows 1e-9 and fails.
   for(int i=0;i<left.Length;i++)if(left[i].Unit!=right[i].Unit||Math.Abs(left[i].Value-right[i].Value)>1e-9*Math.Max(1,Math.Max(left[i].Value,right[i].Value)))return false;
   return true;
  }
  static bool TrySizeComponents(string value,string fallbackUnit,out (double Value,string Unit)[] components){
   // A fallback unit that is given but not recognized fails the parse instead of being ignored.
   components=Array.Empty<(double,string)>();string fallback=Unit(fallbackUnit);if(!string.IsNullOrWhiteSpace(fallbackUnit)&&fallback.Length==0)return false;var list=new List<(double,string)>();
   // An empty piece, such as the tail of "10x", fails the regex.
   foreach(var raw in value.Replace('×','x').Split('x','X')){
    var part=Regex.Match(raw.Trim(),"^(?:(?<whole>\\d+)\\s+)?(?<number>\\d+(?:[.,]\\d+)?)(?:\\s*/\\s*(?<den>\\d+))?\\s*(?<unit>\"|″|in|inch|inches|mm)?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    if(!part.Success||!Number(part.Groups["number"].Value,out double amount))return false;
    // A whole number without a fraction, like "1 2", is rejected. "1 1/2" becomes 1/2, then 1 is
    // added, giving 1.5.
    if(part.Groups["den"].Success){if(!Number(part.Groups["den"].Value,out double den)||den<=0)return false;amount/=den;}
    else if(part.Groups["whole"].Success)return false;
    if(part.Groups["whole"].Success){if(!Number(part.Groups["whole"].Value,out double whole))return false;amount+=whole;}
    // An explicit unit must agree with the fallback. A piece without its own unit takes the
    // fallback, and a piece with neither fails.
    string unit=Unit(part.Groups["unit"].Value);if(unit.Length!=0&&fallback.Length!=0&&unit!=fallback)return false;string resolved=unit.Length!=0?unit:fallback;
    if(amount<=0||!double.IsFinite(amount)||resolved.Length==0)return false;list.Add((amount,resolved));
   }
   components=list.ToArray();return components.Length!=0;
  }
  /// <summary>
  /// The regex unit group never yields the millimeter spellings, so those come only from the
  /// fallback unit.
  /// </summary>
  static string Unit(string? unit)=>unit?.Trim().ToLowerInvariant() switch{"in" or "inch" or "inches" or "\"" or "″"=>"in","mm" or "millimeter" or "millimeters"=>"mm",_=>""};
  /// <summary>
  /// The comma becomes a decimal point, so "2,5" reads as 2.5 in any culture.
  /// </summary>
  static bool Number(string text,out double value)=>double.TryParse(text.Replace(',','.'),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value)&&double.IsFinite(value);
 }
 /// <summary>
 /// Parameters builds a new array of the rules' parameters, in rule order, on each access.
 /// </summary>
 internal sealed record NativeParameterState(Dictionary<string,string> Definition,NativeParameterRule[] Rules,bool Supported,string Notice){internal PreviewParameter[] Parameters=>Rules.Select(r=>r.Parameter).ToArray();}
}
