/*
 * Records, saves and reapplies documented exceptions for resolved deviations between a standard
 * snapshot and a project snapshot. Create ties each exception to a fingerprint of the standard, a
 * fingerprint of the exact finding, and a hash of the project's path and name. Apply reruns the
 * comparison and marks each matching resolved difference as a documented exception. Load and Save
 * share validation, JSON options and the atomic write from SnapshotStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace Plant3DProjectSetup.Core;
/// <summary>Documented technical exception.</summary>
public sealed class SetupException { public string StandardFingerprint { get; set; } = ""; public string FindingFingerprint { get; set; } = ""; public string DifferenceId { get; set; } = ""; public string ProjectIdentity { get; set; } = ""; public string Responsible { get; set; } = ""; public string Reason { get; set; } = ""; public DateTime CreatedAtUtc { get; set; } }
public static class ExceptionStore
{
 /// <summary>
 /// The text is parsed once for SnapshotStore.CheckJson before it is deserialized. A JSON null
 /// produces the array error, and any record missing a required field fails Validate.
 /// </summary>
 public static List<SetupException> Load(string path){ var raw=File.ReadAllText(path); using(var doc=JsonDocument.Parse(raw)) SnapshotStore.CheckJson(doc.RootElement); var values=JsonSerializer.Deserialize<List<SetupException>>(raw,SnapshotStore.JsonOptions)??throw new InvalidDataException("Exceptions must be a JSON array."); Validate(values); return values; }
 public static void Save(string path,IEnumerable<SetupException> exceptions){ var values=exceptions.ToList(); Validate(values); SnapshotStore.AtomicWrite(path,".json",JsonSerializer.Serialize(values,SnapshotStore.JsonOptions)); }
 /// <summary>
 /// The difference is looked up again by Id in a fresh comparison, so a stale status held by the
 /// caller cannot be documented. Only Different, OnlyInStandard and OnlyInProject pass.
 /// Whitespace-only responsible or reason text fails Validate after trimming.
 /// </summary>
 public static SetupException Create(ProjectStandardSnapshot standard,ProjectStandardSnapshot project,SetupDifference difference,string responsible,string reason){ var d=ProjectSetupComparer.Compare(standard,project).Differences.SingleOrDefault(x=>x.Id==difference.Id); if(d==null||d.Status==SetupDifferenceStatus.Equal||d.Status==SetupDifferenceStatus.Unresolved) throw new InvalidOperationException("Only a resolved deviation can be documented."); var e=new SetupException{StandardFingerprint=SnapshotStore.Fingerprint(standard),FindingFingerprint=FindingFingerprint(d,standard,project),DifferenceId=d.Id,ProjectIdentity=ProjectIdentity(project),Responsible=responsible.Trim(),Reason=reason.Trim(),CreatedAtUtc=DateTime.UtcNow}; Validate([e]); return e; }
 /// <summary>
 /// Differences are rebuilt, so earlier DocumentedException marks are dropped first. When several
 /// exceptions match, LastOrDefault takes the last in list order. The warning fires if any saved
 /// exception names another standard or project, or a finding that has since changed.
 /// </summary>
 public static void Apply(ProjectStandardSnapshot standard,ProjectStandardSnapshot project,ProjectSetupComparison comparison,IEnumerable<SetupException> exceptions){ var list=exceptions.ToList(); Validate(list); var fp=SnapshotStore.Fingerprint(standard); var fresh=ProjectSetupComparer.Compare(standard,project); comparison.Differences=fresh.Differences; comparison.Warnings=fresh.Warnings; foreach(var d in comparison.Differences.Where(x=>x.Status!=SetupDifferenceStatus.Equal&&x.Status!=SetupDifferenceStatus.Unresolved)){var e=list.LastOrDefault(x=>x.StandardFingerprint==fp&&x.ProjectIdentity==ProjectIdentity(project)&&x.DifferenceId==d.Id&&x.FindingFingerprint==FindingFingerprint(d,standard,project)); if(e!=null){d.Status=SetupDifferenceStatus.DocumentedException; d.Reason=$"{d.Reason} Documented by {e.Responsible}: {e.Reason}";}} if(list.Any(e=>e.StandardFingerprint!=fp||e.ProjectIdentity!=ProjectIdentity(project)||!fresh.Differences.Any(d=>d.Id==e.DifferenceId&&FindingFingerprint(d,standard,project)==e.FindingFingerprint))) comparison.Warnings.Add("Some saved exceptions no longer match the current standard or finding and require review."); }
 /// <summary>
 /// The full path is uppercased, so differently cased paths give the same identity. The finding
 /// fingerprint encodes each side's state, value, origin and inheritance, or "Absent", so any
 /// change on either side stops the exception from matching.
 /// </summary>
 static string ProjectIdentity(ProjectStandardSnapshot project)=>SnapshotStore.Hash(SnapshotStore.Encode(new[]{string.IsNullOrWhiteSpace(project.SourceProjectPath)?"":Path.GetFullPath(project.SourceProjectPath).ToUpperInvariant(),project.ProjectName})); static string FindingFingerprint(SetupDifference d,ProjectStandardSnapshot standard,ProjectStandardSnapshot project){string f(ProjectStandardSnapshot s)=>s.Entries.SingleOrDefault(e=>SnapshotStore.Hash(SnapshotStore.Identity(e))==d.Id) is {} e?SnapshotStore.Encode([e.ValueState.ToString(),e.Value==null?"Null":"String"+e.Value,e.OriginClass,e.IsInherited.ToString()]):"Absent"; return SnapshotStore.Hash(SnapshotStore.Encode([d.Id,f(standard),f(project)]));} static void Validate(IEnumerable<SetupException> values){foreach(var e in values)if(e==null||string.IsNullOrWhiteSpace(e.StandardFingerprint)||string.IsNullOrWhiteSpace(e.FindingFingerprint)||string.IsNullOrWhiteSpace(e.DifferenceId)||string.IsNullOrWhiteSpace(e.ProjectIdentity)||string.IsNullOrWhiteSpace(e.Responsible)||string.IsNullOrWhiteSpace(e.Reason))throw new InvalidDataException("Each exception requires a standard/finding fingerprint, responsible person and reason.");}
}
