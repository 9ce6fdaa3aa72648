/*
 * View-model types for one tag audit row and its name/value property cells. TagAuditItem holds
 * init-only identity and Plant data-access references alongside mutable audit state, but its
 * setters raise no notification. A change to Tag, Status or Problems reaches bound views only when
 * a caller invokes OnChanged with that property's name. TagAuditPropertyValue raises
 * PropertyChanged from each setter.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AssigntagExtended.Models;

public sealed class TagAuditItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The property name defaults to the calling member's name through CallerMemberName, so calling
    /// it inside a property passes that property's name.
    /// </summary>
    public void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public ObjectId ObjectId { get; init; }
    public string SourceClassName { get; init; } = "";
    public string AuditSourceKey { get; init; } = "";
    public string AuditSourceDisplayName { get; init; } = "";
    public int SourceRowId { get; init; }
    public int TagRowId { get; init; }
    public string TagClassName { get; init; } = "";
    public string DisplayClassName { get; init; } = "";
    public string PartKey { get; init; } = "";
    public Project? Project { get; init; }
    public DataLinksManager? DataLinksManager { get; init; }
    public PnPTable? Table { get; init; }
    public string Handle { get; init; } = "";

    public string Tag { get; set; } = "";
    public string Status { get; set; } = "OK";
    public string StatusIcon { get; set; } = "OK";
    /// <summary>
    /// A "; "-separated list of problem texts that the scanner keeps in step with HasProblems.
    /// </summary>
    public string Problems { get; set; } = "";

    public bool HasProblems { get; set; }

    /// <summary>
    /// True when the entity's own data row is not the row that holds the tag; both ids default to
    /// 0, so an unset item is not redirected.
    /// </summary>
    public bool IsRowRedirected => SourceRowId != TagRowId;

    /// <summary>
    /// The collection is observable, so inserts such as the leading "Tag owner" entry reach bound
    /// lists without replacing the collection.
    /// </summary>
    public ObservableCollection<TagAuditPropertyValue> ExtraProperties { get; } = [];
}

public sealed class TagAuditPropertyValue : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(); }
    }
    private string _name = "";

    public string Value
    {
        get => _value;
        set { _value = value; OnPropertyChanged(); }
    }
    private string _value = "";

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
