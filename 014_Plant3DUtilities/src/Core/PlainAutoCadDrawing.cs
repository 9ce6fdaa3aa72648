using System.ComponentModel;

namespace Plant3DUtilities.Core;

/// <summary>
/// Which list a drawing comes from: a project part (P&amp;ID, Plant 3D piping, Ortho) or a DWG
/// added from outside the project.
/// </summary>
public enum PlantDrawingCategory
{
    PnId,
    Plant3D,
    Ortho,
    External
}

/// <summary>
/// One drawing offered by the export and update-blocks windows. IsSelected raises a change
/// notification because the windows tick and untick drawings from code.
/// </summary>
public sealed class PlainAutoCadDrawing : INotifyPropertyChanged
{
    private bool _isSelected;

    /// <summary>The project row id (PnPID) of a registered drawing; 0 for an external DWG.</summary>
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string Path { get; set; } = "";

    /// <summary>The drawing's folder under the project folder, e.g. "PID DWG\Area 1".</summary>
    public string RelativeFolder { get; set; } = "";

    public PlantDrawingCategory Category { get; set; }

    /// <summary>The name shown in lists; the file name without extension when no name is set.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? System.IO.Path.GetFileNameWithoutExtension(Path ?? "") : Name;

    public string CategoryLabel => Category switch
    {
        PlantDrawingCategory.PnId => "P&ID",
        PlantDrawingCategory.Plant3D => "Plant 3D",
        PlantDrawingCategory.Ortho => "Ortho",
        _ => "External"
    };

    public string Detail => CategoryLabel + " · " + Path;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() => DisplayName;
}
