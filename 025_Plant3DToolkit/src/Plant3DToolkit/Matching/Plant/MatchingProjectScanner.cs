/*
 * Builds a MatchingProjectSnapshot from the active Plant project's P&ID and Piping databases. For
 * each scope it first maps drawing ids to resolved paths and data-link rows to those paths. It
 * then describes each class table (ancestors, columns, tag column, tag format and, for P&ID, the
 * class mapping), reads qualifying rows into MatchObjects, and attaches line-group members found
 * through relationships. Every public scan funnels into ScanCore, which varies only the scope and
 * the class filter. Progress reports double as cancellation and project-change checkpoints, and
 * recoverable failures become snapshot issues instead of aborting. Separate helpers poll
 * timestamps for changed rows and reread single rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using AssigntagExtended.Plant;
using Plant3DToolkit.Matching;
namespace Plant3DToolkit.Matching.Plant;
public static class MatchingProjectScanner
{
    /// <summary>
    /// Scans both scopes with every class table included.
    /// </summary>
    public static MatchingProjectSnapshot Scan(Action<MatchingScanProgress>? progress=null, CancellationToken cancellationToken=default)=>ScanCore(progress,cancellationToken);
    public static MatchingProjectSnapshot ScanClasses(Func<MatchObject,bool> includeClass,Action<MatchingScanProgress>? progress=null,CancellationToken cancellationToken=default)=>ScanCore(progress,cancellationToken,includeClass:includeClass);
    /// <summary>
    /// The scope check here is exact and case-sensitive, although ScanCore itself compares scope
    /// names ignoring case.
    /// </summary>
    public static MatchingProjectSnapshot ScanScope(string scope,Func<MatchObject,bool>? includeClass=null,Action<MatchingScanProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        if(scope!="PnId"&&scope!="Piping")throw new ArgumentException("Scope must be PnId or Piping.",nameof(scope));
        return ScanCore(progress,cancellationToken,scope,includeClass);
    }
    /// <summary>
    /// Both dictionaries ignore key case; Empty builds a new instance on every access, so callers
    /// never share one mutable empty mapping.
    /// </summary>
    private sealed record PlantObjectMapping(Dictionary<string,Dictionary<string,string>> Properties,Dictionary<string,List<string>> Targets)
    {
        public static PlantObjectMapping Empty=>new(new(StringComparer.OrdinalIgnoreCase),new(StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Collects PnPBase rows whose timestamp is greater than since, mapping row id to class name,
    /// and returns the highest timestamp seen. For example, since 100 with rows stamped 105 and 120
    /// gives newest 120. On any failure the rows are cleared and newest is reset to since, so the
    /// caller can retry from the same point.
    /// </summary>
    public static bool TryChangedRows(string scope,long since,out Dictionary<int,string> rows,out long newest)
    {
        rows=new();newest=since;
        try{
            var database=PlantApplication.CurrentProject?.ProjectParts?[scope]?.DataLinksManager.GetPnPDatabase();
            if(database is null)return false;
            // The invariant culture keeps the number in the filter expression free of
            // locale-specific formatting.
            foreach(PnPRow row in database.Tables["PnPBase"].Select("PnPTimestamp>"+since.ToString(System.Globalization.CultureInfo.InvariantCulture))){
                rows[Convert.ToInt32(row["PnPID"])]=Read(row,"PnPClassName");
                newest=Math.Max(newest,Convert.ToInt64(row["PnPTimestamp"]));
            }
            return true;
        }catch{rows.Clear();newest=since;return false;}
    }
    /// <summary>
    /// Reads each distinct id through ReadNavigationSource, then takes the first data link whose
    /// drawing resolves to a non-empty path. Read failures are swallowed, so an id that could not
    /// be read still gets an entry in the result, holding null.
    /// </summary>
    public static Dictionary<int,MatchObject> ReadObjects(string scope,IEnumerable<int> rowIds)
    {
        var values=new Dictionary<int,MatchObject>();
        var database=PlantApplication.CurrentProject?.ProjectParts?[scope]?.DataLinksManager.GetPnPDatabase();
        foreach(int rowId in rowIds.Distinct()){
            MatchObject? item=null;
            try{item=ReadNavigationSource(scope,rowId);}catch{}
            if(item is not null&&database is not null){try{
                foreach(PnPRow link in database.Tables["PnPDataLinks"].Select("RowId="+rowId)){
                    var drawing=database.Tables["PnPDrawings"].Select("PnPID="+Convert.ToInt64(link["DwgId"])).FirstOrDefault();
                    string path=drawing is null?"":MatchingDrawingPath.Resolve(Read(drawing,"Path"),Read(drawing,"PnPRelativePath"),MatchingProject.CurrentProjectPath());
                    if(path.Length>0){item.DrawingPath=path;break;}
                }}catch{}
            }
            values[rowId]=item!;
        }
        return values;
    }
    /// <summary>
    /// Scans the opposite scope: a P&amp;ID source (ignoring case) scans Piping, and any other
    /// scope scans P&amp;ID, keeping only the classes AutomaticMatching.CoversClass accepts.
    /// </summary>
    public static MatchingProjectSnapshot ScanCounterparts(MatchObject source,Action<MatchingScanProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        string scope=string.Equals(source.Scope,"PnId",StringComparison.OrdinalIgnoreCase)?"Piping":"PnId";
        return ScanCore(progress,cancellationToken,scope,AutomaticMatching.CoversClass);
    }
    private static MatchingProjectSnapshot ScanCore(Action<MatchingScanProgress>? progress,CancellationToken cancellationToken=default,string? targetScope=null,Func<MatchObject,bool>? includeClass=null)
    {
        // IsComplete starts true, and every Issue call turns it false.
        var result=new MatchingProjectSnapshot();result.Data.ProjectIdentity=MatchingProject.CurrentProjectPath();result.Data.IsComplete=true;
        if(result.Data.ProjectIdentity.Length==0){Issue(result,"No active Plant project.");return result;}
        // Cancellation is checked both before and after the progress callback, so a cancel raised
        // inside the callback takes effect at once. A project change throws
        // InvalidOperationException, which the per-scope catch records as an issue and then moves
        // on to the next scope.
        void Report(string scope,string stage,int completed=0,int total=0){cancellationToken.ThrowIfCancellationRequested();
            progress?.Invoke(new(){Scope=scope,ClassName=stage,Completed=completed,Total=total});cancellationToken.ThrowIfCancellationRequested();
            if(!MatchingProject.IsCurrent(result.Data.ProjectIdentity))throw new InvalidOperationException("Project changed while scanning.");}
        // Cancellation breaks out of the scope loop, so a later scope is not scanned; any other
        // exception only abandons the current scope.
        foreach(string scope in new[]{"PnId","Piping"})if(targetScope is null||string.Equals(scope,targetScope,StringComparison.OrdinalIgnoreCase))try{
        cancellationToken.ThrowIfCancellationRequested();
        var part=PlantApplication.CurrentProject?.ProjectParts?[scope];
        if(part is null){Issue(result,scope+": project part unavailable.");continue;}
        var db=part.DataLinksManager.GetPnPDatabase();Report(scope,"Loading drawings");
        var drawings=ReadDrawings(db,result,scope,cancellationToken,(stage,completed,total)=>Report(scope,stage,completed,total));
        Report(scope,"Loading drawing links");
        var drawingLinks=ReadLinks(db,drawings,result,scope,cancellationToken,(stage,completed,total)=>Report(scope,stage,completed,total));
        var relationshipNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(PnPRelationshipType type in db.RelationshipTypes){cancellationToken.ThrowIfCancellationRequested();relationshipNames.Add(type.Name);}
        // Class tables exclude PnP-prefixed tables, names ending in Relationship and relationship
        // type names.
        var tables=db.Tables.Cast<PnPTable>().Where(t=>!t.Name.StartsWith("PnP",StringComparison.OrdinalIgnoreCase)&&!t.Name.EndsWith("Relationship",StringComparison.OrdinalIgnoreCase)&&!relationshipNames.Contains(t.Name)).ToList();
        var summaries=new Dictionary<string,MatchingClassSummary>(StringComparer.OrdinalIgnoreCase);
        // The class mapping file is read only for P&ID; read problems land in result.Notes rather
        // than in the issues.
        var classMapping=scope=="PnId"?ReadClassMapping(result.Notes):PlantObjectMapping.Empty;
        var aliases=AutomaticMatching.ProjectAliases(classMapping.Properties);
        foreach(PnPTable table in tables){
            Report(scope,"Reading class metadata: "+table.Name);var ancestors=Ancestors(table);
            // The filter sees a probe object that carries only scope, class name and ancestors,
            // without row data.
            if(includeClass is not null&&!includeClass(new MatchObject{Scope=scope,ClassName=table.Name,AncestorClasses=ancestors}))continue;
            var properties=Columns(table);var summary=new MatchingClassSummary{Scope=scope,ClassName=table.Name,
                AncestorClasses=ancestors,Properties=properties};
            // Ancestors are listed nearest base first, so the family is the immediate base table,
            // or the table itself when it has none.
            summary.FamilyName=summary.AncestorClasses.FirstOrDefault()??table.Name;
            summary.TagProperty=properties.FirstOrDefault(IsTag)??"";DescribeTagIdentity(summary,part,table,classMapping,aliases);summaries[table.Name]=summary;result.Classes.Add(summary);
        }
        var emitted=new HashSet<int>();int completedTables=0;
        tables=tables.Where(t=>summaries.ContainsKey(t.Name)).ToList();
        // Each row id is emitted once. Visiting tables with more ancestors first means a row
        // reachable through several tables is taken under its deepest one; row.Table supplies the
        // class when the row reports its own table.
        foreach(PnPTable table in tables.OrderByDescending(t=>summaries[t.Name].AncestorClasses.Count)){
            // Post-increment: the first report for a table says 0 of N tables done.
            Report(scope,table.Name,completedTables++,tables.Count);
            PnPRow[] rows;
            try{rows=table.Select();}catch(Exception ex){Issue(result,scope+"/"+table.Name+": "+ex.Message);continue;}
            int rowCount=0;
            foreach(PnPRow row in rows){
                cancellationToken.ThrowIfCancellationRequested();
                if(++rowCount%100==0)Report(scope,table.Name+" — "+rowCount+" rows",completedTables,tables.Count);
                try{
                    int rowId=Convert.ToInt32(row["PnPID"]);
                    if(emitted.Contains(rowId))continue;
                    string className=row.Table?.Name??table.Name;
                    if(!summaries.TryGetValue(className,out MatchingClassSummary? summary))continue;
                    // Rows with no tag column, no drawing link and a class that is not a line
                    // group are skipped as unmatchable.
                    if(summary.TagProperty.Length==0&&!drawingLinks.ContainsKey(rowId)&&!IsLineGroup(summary))continue;
                    var item=new MatchObject{Scope=scope,RowId=rowId,ClassName=className,AncestorClasses=summary.AncestorClasses.ToList(),
                        TagFormat=summary.TagFormat,MappedProperties=summary.MappedProperties,MappedClass=summary.MappedClass,
                        MappedPipingClasses=summary.MappedPipingClasses};
                    // A failing field adds an issue, but the object is still emitted with the
                    // values that did read.
                    foreach(string property in summary.Properties){try{item.Values[property]=Convert.ToString(row[property])??"";}
                        catch(Exception ex){Issue(result,scope+"/"+className+" field "+property+": "+ex.Message);}}
                    if(summary.TagProperty.Length>0&&item.Values.TryGetValue(summary.TagProperty,out string? tag))item.Tag=tag;
                    var drawingsForRow=drawingLinks.TryGetValue(rowId,out var drawingIds)?drawingIds.ToList():new();
                    // Paths are de-duplicated ignoring case; the first becomes DrawingPath, and
                    // the whole list is stored under a "scope:rowId" key such as "Piping:42".
                    drawingsForRow=drawingsForRow.Distinct(StringComparer.OrdinalIgnoreCase).ToList();item.DrawingPath=drawingsForRow.FirstOrDefault()??"";
                    result.DrawingPaths[scope+":"+rowId]=drawingsForRow;
                    emitted.Add(rowId);result.Data.Objects.Add(item);summary.ObjectCount++;
                    // Each class keeps at most five sample objects.
                    if(!string.IsNullOrWhiteSpace(item.Tag))summary.TaggedCount++;if(summary.Examples.Count<5)summary.Examples.Add(item);
                }catch(Exception ex){Issue(result,scope+"/"+table.Name+" row: "+ex.Message);}
            }
        }
        Report(scope,"Loading group relationships");
        // Line-group objects of this scope, keyed by row id, are the candidates that relationship
        // rows can attach members to.
        var groups=result.Data.Objects.Where(o=>o.Scope==scope&&summaries.TryGetValue(o.ClassName,out var s)&&IsLineGroup(s)).ToDictionary(o=>o.RowId);
        ReadGroupRelationships(db,groups,drawingLinks,result,scope,cancellationToken,(stage,completed,total)=>Report(scope,stage,completed,total));
        Report(scope,"Complete",tables.Count,tables.Count);
        }catch(OperationCanceledException){result.Cancelled=true;Issue(result,"Scan cancelled. Counts and matches are incomplete.");break;
        }catch(Exception ex){Issue(result,scope+": "+ex.Message);}
        // A project change after the last checkpoint is caught here, so the snapshot is flagged
        // even when every scope finished.
        if(!MatchingProject.IsCurrent(result.Data.ProjectIdentity))Issue(result,"The active project changed; discard this snapshot.");
        result.Classes=result.Classes.OrderBy(c=>c.Scope).ThenBy(c=>c.ClassName).ToList();return result;
    }
    /// <summary>
    /// Builds one object straight from the database. The class comes from the data-links manager,
    /// the tag is the first tag-named column in alphabetical order, and null is returned when the
    /// part or row is absent. Exceptions are left to the caller.
    /// </summary>
    public static MatchObject? ReadNavigationSource(string scope,int rowId)
    {
        var part=PlantApplication.CurrentProject?.ProjectParts?[scope];if(part is null)return null;
        var dataLinks=part.DataLinksManager;string className=dataLinks.GetObjectClassname(rowId);
        var table=dataLinks.GetPnPDatabase().Tables[className];var row=table.Select("PnPID="+rowId).FirstOrDefault();if(row is null)return null;
        var item=new MatchObject{Scope=scope,RowId=rowId,ClassName=className,AncestorClasses=Ancestors(table)};
        foreach(string field in Columns(table))item.Values[field]=Convert.ToString(row[field])??"";
        item.Tag=item.Values.Where(p=>IsTag(p.Key)).Select(p=>p.Value).FirstOrDefault()??"";
        DescribeTagIdentity(item,part,table);
        return item;
    }
    /// <summary>
    /// A tag-format failure leaves an empty format. Property mapping, mapped class and piping
    /// targets are filled only for P&amp;ID classes.
    /// </summary>
    private static void DescribeTagIdentity(MatchingClassSummary summary,Autodesk.ProcessPower.ProjectManager.Project part,PnPTable table,PlantObjectMapping mapping,Dictionary<string,string> aliases)
    {
        try{summary.TagFormat=TagFormatReader.GetFormatString(part,table)??"";}catch{summary.TagFormat="";}
        if(summary.Scope!="PnId")return;
        string mappedClass;
        summary.MappedProperties=AutomaticMatching.EffectiveMapping(summary.ClassName,summary.AncestorClasses,summary.Properties,mapping.Properties,aliases,out mappedClass);
        summary.MappedClass=mappedClass;
        summary.MappedPipingClasses=AutomaticMatching.MappedPipingClassesFor(summary.ClassName,summary.AncestorClasses,mapping.Targets);
    }
    /// <summary>
    /// Rereads the mapping file on every call, discarding any notes, and uses the row's value keys
    /// as the class property list.
    /// </summary>
    private static void DescribeTagIdentity(MatchObject item,Autodesk.ProcessPower.ProjectManager.Project part,PnPTable table)
    {
        var mapping=item.Scope=="PnId"?ReadClassMapping(new List<string>()):PlantObjectMapping.Empty;
        var summary=new MatchingClassSummary{Scope=item.Scope,ClassName=item.ClassName,AncestorClasses=item.AncestorClasses,
            Properties=item.Values.Keys.ToList()};
        DescribeTagIdentity(summary,part,table,mapping,AutomaticMatching.ProjectAliases(mapping.Properties));
        item.TagFormat=summary.TagFormat;item.MappedProperties=summary.MappedProperties;item.MappedClass=summary.MappedClass;item.MappedPipingClasses=summary.MappedPipingClasses;
    }
    /// <summary>
    /// Looks for PIDTo3dClassMapping.xml in the project folder. A missing file quietly yields
    /// Empty, while a read or parse failure adds a note and also yields Empty.
    /// </summary>
    private static PlantObjectMapping ReadClassMapping(List<string> notes)
    {
        string path=Path.Combine(MatchingProject.CurrentProjectPath(),"PIDTo3dClassMapping.xml");
        try{if(File.Exists(path)){string xml=File.ReadAllText(path);return new(AutomaticMatching.ParseClassMapping(xml),AutomaticMatching.ParseClassTargets(xml));}}
        catch(Exception ex){notes.Add("P&ID object mapping could not be read; automatic matching uses same-named fields only. "+ex.Message);}
        return PlantObjectMapping.Empty;
    }
    /// <summary>
    /// Tag column names match ignoring case and must equal one of these names exactly.
    /// </summary>
    private static bool IsTag(string name)=>new[]{"Tag","TagNo","TagNumber","Tag Number","TagValue","Tag No"}.Contains(name,StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A class counts as a line group when its own name or any ancestor contains LineGroup,
    /// ignoring case.
    /// </summary>
    private static bool IsLineGroup(MatchingClassSummary summary)=>
        summary.ClassName.IndexOf("LineGroup",StringComparison.OrdinalIgnoreCase)>=0||
        summary.AncestorClasses.Any(c=>c.IndexOf("LineGroup",StringComparison.OrdinalIgnoreCase)>=0);
    /// <summary>
    /// Walks the BaseTable chain nearest first. A table C with base B on base A gives [B, A]; the
    /// seen set, seeded with the table's own name, stops a repeated name from looping forever.
    /// </summary>
    private static List<string> Ancestors(PnPTable table)
    {var result=new List<string>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase){table.Name};
        for(PnPTable? parent=table.BaseTable;parent is not null&&seen.Add(parent.Name);parent=parent.BaseTable)result.Add(parent.Name);return result;}
    /// <summary>
    /// Column names are de-duplicated ignoring case and sorted, which fixes the order IsTag
    /// candidates are tried in.
    /// </summary>
    private static List<string> Columns(PnPTable table)=>table.AllColumns.Cast<PnPColumn>().Select(c=>c.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n=>n).ToList();
    /// <summary>
    /// Maps drawing PnPID to resolved path and drops drawings whose path resolves empty.
    /// Cancellation is rethrown; any other failure becomes an issue and whatever was read so far is
    /// returned.
    /// </summary>
    private static Dictionary<long,string> ReadDrawings(PnPDatabase db,MatchingProjectSnapshot result,string scope,CancellationToken cancellationToken,Action<string,int,int> progress)
    {var drawings=new Dictionary<long,string>();try{var rows=db.Tables["PnPDrawings"].Select();int count=0;
        foreach(PnPRow row in rows){cancellationToken.ThrowIfCancellationRequested();if(++count%100==0)progress("Loading drawings",count,rows.Length);string path=MatchingDrawingPath.Resolve(Read(row,"Path"),Read(row,"PnPRelativePath"),result.Data.ProjectIdentity);if(path.Length>0)drawings[Convert.ToInt64(row["PnPID"])]=path;}}
        catch(OperationCanceledException){throw;}catch(Exception ex){Issue(result,scope+" drawings: "+ex.Message);}return drawings;}
    /// <summary>
    /// Maps each positive RowId to the distinct paths of its linked drawings; links to drawings
    /// absent from the drawing map are dropped.
    /// </summary>
    private static Dictionary<int,List<string>> ReadLinks(PnPDatabase db,Dictionary<long,string> drawings,MatchingProjectSnapshot result,string scope,CancellationToken cancellationToken,Action<string,int,int> progress)
    {var links=new Dictionary<int,List<string>>();try{var rows=db.Tables["PnPDataLinks"].Select("RowId>0");int count=0;
        foreach(PnPRow row in rows){cancellationToken.ThrowIfCancellationRequested();if(++count%100==0)progress("Loading drawing links",count,rows.Length);
            int rowId=Convert.ToInt32(row["RowId"]);if(!drawings.TryGetValue(Convert.ToInt64(row["DwgId"]),out string? path))continue;
            if(!links.TryGetValue(rowId,out List<string>? paths))links[rowId]=paths=new();
            if(!paths.Contains(path,StringComparer.OrdinalIgnoreCase))paths.Add(path);}}
        catch(OperationCanceledException){throw;}catch(Exception ex){Issue(result,scope+" drawing links: "+ex.Message);}return links;}
    /// <summary>
    /// Fills RelatedRowIds for each line group and widens its drawing paths with those of its
    /// members. Membership comes from every relationship type's role values.
    /// </summary>
    private static void ReadGroupRelationships(PnPDatabase db,Dictionary<int,MatchObject> groups,Dictionary<int,List<string>> drawings,MatchingProjectSnapshot result,string scope,CancellationToken cancellationToken,Action<string,int,int> progress)
    {if(groups.Count==0)return;var members=groups.Keys.ToDictionary(id=>id,_=>new HashSet<int>());
        // For one relationship row, every role id that is a known group gains every other positive
        // id that has drawing links. Roles {7, 12, 0} with 7 a group and 12 linked add 12 to group
        // 7; 0 is discarded.
        void AddMembers(IEnumerable<int> roleIds){var ids=roleIds.Where(id=>id>0).Distinct().ToList();
            foreach(int lineId in ids.Where(groups.ContainsKey))foreach(int sourceId in ids.Where(id=>id!=lineId&&drawings.ContainsKey(id)))members[lineId].Add(sourceId);}
        bool sawDedicatedLineGroupRelationship=false;
        foreach(PnPRelationshipType type in db.RelationshipTypes){cancellationToken.ThrowIfCancellationRequested();
            if(string.Equals(type.Name,"P3dLineGroupPartRelationship",StringComparison.OrdinalIgnoreCase))
                sawDedicatedLineGroupRelationship=true;
            progress("Relationships: "+type.Name,0,0);try{var roleNames=type.RoleTypes.Cast<PnPRoleType>().Select(r=>r.Name).ToList();
                PnPRelationship[] rows=type.Select();int count=0;
                foreach(PnPRelationship row in rows){cancellationToken.ThrowIfCancellationRequested();if(++count%100==0)progress("Relationships: "+type.Name,count,rows.Length);
                    AddMembers(roleNames.Select(role=>row[role]));}}
        catch(OperationCanceledException){throw;}catch(Exception ex){Issue(result,scope+" relationships "+type.Name+": "+ex.Message);}}
        // For Piping, when no relationship type has this name, a table with the name is read
        // directly through its LineGroup and Part columns.
        if(scope=="Piping"&&!sawDedicatedLineGroupRelationship){
            cancellationToken.ThrowIfCancellationRequested();
            var lineGroupRelationship=db.Tables.Cast<PnPTable>().FirstOrDefault(t=>string.Equals(t.Name,"P3dLineGroupPartRelationship",StringComparison.OrdinalIgnoreCase));
            if(lineGroupRelationship is not null){
                progress("Relationships: P3dLineGroupPartRelationship",0,0);try{
                    var rows=lineGroupRelationship.Select();int count=0;
                    foreach(PnPRow row in rows){cancellationToken.ThrowIfCancellationRequested();
                        if(++count%100==0)progress("Relationships: P3dLineGroupPartRelationship",count,rows.Length);
                        AddMembers(new[]{Convert.ToInt32(row["LineGroup"]),Convert.ToInt32(row["Part"])});}
                }catch(OperationCanceledException){throw;}catch(Exception ex){Issue(result,scope+" relationships P3dLineGroupPartRelationship: "+ex.Message);}}
        }
        // Indexing drawings[id] cannot miss, because AddMembers admits only ids present in the
        // link map. The group's own paths stay first, so its DrawingPath prefers its own drawing.
        foreach(var item in groups){cancellationToken.ThrowIfCancellationRequested();
            result.RelatedRowIds[scope+":"+item.Key]=members[item.Key].ToList();
            var paths=result.DrawingPaths.TryGetValue(scope+":"+item.Key,out var existing)?existing.ToList():new();
            foreach(int id in members[item.Key])paths.AddRange(drawings[id]);
            paths=paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();result.DrawingPaths[scope+":"+item.Key]=paths;
            item.Value.DrawingPath=paths.FirstOrDefault()??"";}
    }
    /// <summary>
    /// Read turns any field failure into an empty string. Issue skips duplicate messages but marks
    /// the snapshot incomplete on every call.
    /// </summary>
    private static string Read(PnPRow row,string field){try{return Convert.ToString(row[field])??"";}catch{return "";}}static void Issue(MatchingProjectSnapshot result,string message){result.Data.IsComplete=false;if(!result.Data.Issues.Contains(message))result.Data.Issues.Add(message);}
}
