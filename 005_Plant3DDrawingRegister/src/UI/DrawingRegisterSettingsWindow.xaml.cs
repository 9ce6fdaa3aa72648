/*
 * A WPF window that edits the Create Drawing settings of each drawing kind for one document. It
 * loads the local configuration into a single working object, _config, and shows one kind at a
 * time. The current kind's naming segments sit in a separate cloned list, _segments. Switching
 * kind first writes the visible controls back into _config and then fills the controls from the
 * new kind. The segment buttons change _segments and call RefreshSegments, which rebuilds the
 * list, the pattern preview and the visibility of the counter controls. Save and Export both go
 * through ReadAndValidate, which hands a validated clone to the config store, and handler errors
 * appear in StatusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDrawingRegister.Config;
using Plant3DDrawingRegister.Core;
using Plant3DToolkit.UI;

namespace Plant3DDrawingRegister.UI
{
  public partial class DrawingRegisterSettingsWindow : Window
  {
    private readonly Document _document;
    /// <summary>
    /// Working configuration for every drawing kind; edits made in the window stay here until Save
    /// or Export passes a clone to the store.
    /// </summary>
    private DrawingRegisterConfig _config = new();
    private DrawingKind _kind;
    /// <summary>
    /// Cloned segments of the current kind only; they are copied back into _config by
    /// StoreCurrentControls.
    /// </summary>
    private List<DrawingNameSegment> _segments = new();
    /// <summary>
    /// Set while RunAsync is running so that repeated clicks are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while code changes DrawingTypeBox itself, so that the selection handler does not store
    /// or reload.
    /// </summary>
    private bool _loading;

    public DrawingRegisterSettingsWindow(Document document)
    {
      _document = document;
      InitializeComponent();
      WindowPlacementStore.Attach(this, "Plant3DDrawingRegister.SettingsWindow");
      AddSegmentTypeBox.ItemsSource = Enum.GetValues(typeof(DrawingNameSegmentType));
      AddSegmentTypeBox.SelectedItem = DrawingNameSegmentType.Fixed;
      LoadConfig();
    }

    private void LoadConfig()
    {
      _config = DrawingRegisterConfigStore.LoadLocal(_document);
      LocalPathRun.Text = DrawingRegisterConfigStore.GetLocalPath(_document);
      var shared = DrawingRegisterConfigStore.GetSharedPath(_document);
      SharedPathRun.Text = string.IsNullOrWhiteSpace(shared)
        ? "Set Shared Admin Folder in GarmeVia Settings."
        : shared;

      try
      {
        // Tries each DrawingKind in enum order and uses the first one whose project context
        // resolves without throwing; if none resolves, the message of the thrown exception becomes
        // the identity text.
        var context = Enum.GetValues(typeof(DrawingKind)).Cast<DrawingKind>()
          .Select(kind => { try { return PlantProjectContext.Resolve(kind); } catch { return null; } })
          .FirstOrDefault(value => value is not null)
          ?? throw new InvalidOperationException("No supported Plant 3D project part is loaded.");
        var description = string.IsNullOrWhiteSpace(context.ProjectDescription) ? "not set" : context.ProjectDescription;
        var number = string.IsNullOrWhiteSpace(context.ProjectNumber) ? "not set" : context.ProjectNumber;
        IdentityText.Text = $"Active project: {context.ProjectName} · Description: {description} · Project number: {number}";
      }
      catch (Exception ex)
      {
        IdentityText.Text = ex.Message;
      }

      // The index is set with the handler muted, and PnId is then loaded directly, because the
      // current _kind must not be stored over the freshly loaded config.
      _loading = true;
      DrawingTypeBox.SelectedIndex = 0;
      _loading = false;
      LoadType(DrawingKind.PnId);
    }

    private void DrawingTypeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      // Programmatic changes, items whose Tag does not parse, and reselecting the current kind are
      // no-ops.
      if (_loading || DrawingTypeBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item
        || !Enum.TryParse(item.Tag?.ToString(), out DrawingKind kind) || kind == _kind)
      {
        return;
      }

      try
      {
        // The old kind's controls are stored before the new kind loads; if storing throws, for
        // example on a non-numeric counter width, LoadType never runs and the selection reverts.
        StoreCurrentControls();
        LoadType(kind);
      }
      catch (Exception ex)
      {
        ShowError(ex.Message);
        _loading = true;
        // Casting the enum to an index assumes the combo items are in DrawingKind order; _loading
        // keeps this reset from re-entering the handler.
        DrawingTypeBox.SelectedIndex = (int)_kind;
        _loading = false;
      }
    }

    private void LoadType(DrawingKind kind)
    {
      _kind = kind;
      var item = _config.For(kind);
      EnabledBox.IsChecked = item.Enabled;
      EnabledBox.Content = $"Enable Create Drawing for {kind.DisplayName()} drawings";
      // Clones are used so that changes in the segment editor reach the config item only through
      // StoreCurrentControls.
      _segments = DrawingNamePattern.GetEffectiveSegments(item).Select(segment => segment.Clone()).ToList();
      RefreshSegments();
      WidthBox.Text = item.CounterWidth.ToString();
      StartBox.Text = item.CounterStart.ToString();
      StepBox.Text = item.CounterStep.ToString();
      TemplateBox.Text = item.TemplatePath ?? "";
      // Selects the scope item whose Tag matches the enum name, ignoring case; if none matches,
      // the earlier selection stays, and only an empty selection falls back to the first item.
      foreach (System.Windows.Controls.ComboBoxItem scope in ScopeBox.Items)
      {
        if (string.Equals(scope.Tag?.ToString(), item.Scope.ToString(), StringComparison.OrdinalIgnoreCase))
          ScopeBox.SelectedItem = scope;
      }
      ScopeBox.SelectedIndex = ScopeBox.SelectedIndex < 0 ? 0 : ScopeBox.SelectedIndex;
      NamingHeaderText.Text = $"{kind.DisplayName()} naming";
      StatusText.Text = "";
    }

    private void StoreCurrentControls()
    {
      var item = _config.For(_kind);
      // The fields start from the stored values, so the counter boxes are parsed only when a
      // Counter segment exists; without one, the hidden boxes are ignored and the old counter
      // values are kept.
      int width = item.CounterWidth, start = item.CounterStart, step = item.CounterStep;
      if (_segments.Any(segment => segment.Type == DrawingNameSegmentType.Counter)
        && (!int.TryParse(WidthBox.Text, out width) || !int.TryParse(StartBox.Text, out start)
            || !int.TryParse(StepBox.Text, out step)))
      {
        throw new InvalidOperationException("Counter width, start, and step must be whole numbers.");
      }

      item.Enabled = EnabledBox.IsChecked == true;
      item.Pattern = DrawingNamePattern.Describe(_segments);
      item.Segments = _segments.Select(segment => segment.Clone()).ToList();
      item.CounterWidth = width;
      item.CounterStart = start;
      item.CounterStep = step;
      // A missing or unparseable scope tag is saved as Project.
      item.Scope = Enum.TryParse(((ScopeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag)?.ToString(),
        out DrawingNumberScope scope) ? scope : DrawingNumberScope.Project;
      // A blank template box is stored as null, and any other entry is trimmed before
      // ReadAndValidate checks that the file exists.
      item.TemplatePath = string.IsNullOrWhiteSpace(TemplateBox.Text) ? null : TemplateBox.Text.Trim();
    }

    private void AddSegment_Click(object sender, RoutedEventArgs e)
    {
      var value = AddSegmentTypeBox.SelectedItem is DrawingNameSegmentType type
        ? type
        : DrawingNameSegmentType.Fixed;
      // The editor starts from a default segment of the chosen type, and the result is appended
      // and selected only if the dialog returns true.
      var editor = new SegmentEditorWindow(CreateDefaultSegment(value)) { Owner = this };
      if (editor.ShowDialog() == true)
      {
        _segments.Add(editor.Result);
        RefreshSegments(_segments.Count - 1);
      }
    }

    private void EditSegment_Click(object sender, RoutedEventArgs e)
    {
      var index = SegmentsList.SelectedIndex;
      if (index < 0 || index >= _segments.Count) return;
      // The result replaces the segment at the same position, so its order in the pattern is kept.
      var editor = new SegmentEditorWindow(_segments[index]) { Owner = this };
      if (editor.ShowDialog() == true)
      {
        _segments[index] = editor.Result;
        RefreshSegments(index);
      }
    }

    private void RemoveSegment_Click(object sender, RoutedEventArgs e)
    {
      var index = SegmentsList.SelectedIndex;
      if (index < 0 || index >= _segments.Count) return;
      _segments.RemoveAt(index);
      // Selection moves to the item that took the removed slot, or to the new last item. For
      // example, removing index 2 of 3 selects Min(2, 1) = 1, and emptying the list gives -1,
      // which selects nothing.
      RefreshSegments(Math.Min(index, _segments.Count - 1));
    }

    private void MoveSegmentUp_Click(object sender, RoutedEventArgs e) => MoveSegment(-1);

    private void MoveSegmentDown_Click(object sender, RoutedEventArgs e) => MoveSegment(1);

    /// <summary>
    /// Swaps the selected segment with its neighbour, -1 for up and +1 for down; moving index 0 up
    /// gives target -1 and does nothing.
    /// </summary>
    private void MoveSegment(int direction)
    {
      var index = SegmentsList.SelectedIndex;
      var target = index + direction;
      if (index < 0 || target < 0 || target >= _segments.Count) return;
      (_segments[index], _segments[target]) = (_segments[target], _segments[index]);
      RefreshSegments(target);
    }

    /// <summary>
    /// The list shows 1-based numbered summaries, and the counter and scope controls are shown only
    /// when a Counter segment exists, matching the check in StoreCurrentControls.
    /// </summary>
    private void RefreshSegments(int selectedIndex = -1)
    {
      SegmentsList.ItemsSource = _segments
        .Select((segment, index) => $"{index + 1}.  {DrawingNamePattern.SegmentSummary(segment)}").ToList();
      GeneratedPatternBox.Text = DrawingNamePattern.Describe(_segments);
      var hasCounter = _segments.Any(segment => segment.Type == DrawingNameSegmentType.Counter);
      CounterLabel.Visibility = hasCounter ? Visibility.Visible : Visibility.Collapsed;
      CounterSettingsPanel.Visibility = hasCounter ? Visibility.Visible : Visibility.Collapsed;
      NumberScopeLabel.Visibility = hasCounter ? Visibility.Visible : Visibility.Collapsed;
      ScopeBox.Visibility = hasCounter ? Visibility.Visible : Visibility.Collapsed;
      NumberingHelpText.Text = hasCounter
        ? "The next number is the highest matching number plus the configured step. Available gaps are also offered when a drawing is created."
        : "No Counter is configured. The drawing name is built from the remaining segments, and GarmeVia checks that it is unique before creation.";
      if (selectedIndex >= 0 && selectedIndex < _segments.Count)
        SegmentsList.SelectedIndex = selectedIndex;
    }

    /// <summary>
    /// Each type gets editable defaults, and the Fixed value follows the kind currently shown.
    /// </summary>
    private DrawingNameSegment CreateDefaultSegment(DrawingNameSegmentType type) => type switch
    {
      DrawingNameSegmentType.Fixed => new DrawingNameSegment
      {
        Type = type,
        Value = _kind == DrawingKind.PnId ? "PID" : _kind == DrawingKind.Ortho ? "ORTHO" : "3D"
      },
      DrawingNameSegmentType.Separator => new DrawingNameSegment { Type = type, Value = "-" },
      DrawingNameSegmentType.FreeText => new DrawingNameSegment
      {
        Type = type,
        Label = "Drawing code",
        MaxLength = 20
      },
      DrawingNameSegmentType.Choice => new DrawingNameSegment
      {
        Type = type,
        Label = "Type",
        Choices = new List<DrawingNameChoice>
        {
          new() { DisplayName = "A1", Value = "A1" },
          new() { DisplayName = "A2", Value = "A2" }
        }
      },
      DrawingNameSegmentType.ProjectLookup => new DrawingNameSegment
      {
        Type = type,
        LookupSource = ProjectLookupSource.ProjectName
      },
      DrawingNameSegmentType.Date => new DrawingNameSegment { Type = type, DateFormat = "yyyyMMdd" },
      DrawingNameSegmentType.Counter => new DrawingNameSegment { Type = type, Label = "Drawing number" },
      _ => new DrawingNameSegment { Type = type }
    };

    private void BrowseTemplate_Click(object sender, RoutedEventArgs e)
    {
      var dialog = new Microsoft.Win32.OpenFileDialog
      {
        Title = $"Select {_kind.DisplayName()} drawing template",
        Filter = "Drawing template (*.dwt)|*.dwt|Drawing (*.dwg)|*.dwg"
      };
      // Only the text box changes here; the path reaches the config on the next
      // StoreCurrentControls.
      if (dialog.ShowDialog(this) == true) TemplateBox.Text = dialog.FileName;
    }

    /// <summary>
    /// Runs through RunAsync so that the window is disabled during the save and exceptions become
    /// status errors; the work itself is synchronous and returns a completed task.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
      var config = ReadAndValidate();
      DrawingRegisterConfigStore.SaveLocal(_document, config);
      StatusText.Text = "Local configuration saved. The ribbon state will refresh when Settings closes.";
      StatusText.Foreground = System.Windows.Media.Brushes.SeaGreen;
      return System.Threading.Tasks.Task.CompletedTask;
    });

    private void Export_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        var config = ReadAndValidate();
        // A shared folder must be configured even though the dialog lets the user pick another
        // file; the shared path seeds the dialog's file name.
        var sharedPath = DrawingRegisterConfigStore.GetSharedPath(_document);
        if (string.IsNullOrWhiteSpace(sharedPath))
        {
          throw new InvalidOperationException("Set Shared Admin Folder in GarmeVia Settings before exporting the project's shared Create Drawing configuration.");
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
          Title = "Export shared Create Drawing configuration",
          FileName = sharedPath,
          Filter = "JSON configuration (*.json)|*.json",
          CheckPathExists = false,
          OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        DrawingRegisterConfigStore.Export(_document, config, dialog.FileName);
        StatusText.Text = $"Shared copy exported to {dialog.FileName}";
        StatusText.Foreground = System.Windows.Media.Brushes.SeaGreen;
      }
      catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Stores the current controls, then requires at least one enabled kind. For each enabled kind,
    /// the pattern must build, any template override must exist, and the project context must
    /// resolve. The clone that is returned keeps the saved object separate from further edits.
    /// </summary>
    private DrawingRegisterConfig ReadAndValidate()
    {
      StoreCurrentControls();
      if (!Enum.GetValues(typeof(DrawingKind)).Cast<DrawingKind>().Any(kind => _config.For(kind).Enabled))
        throw new InvalidOperationException("Enable at least one drawing type before saving.");
      foreach (DrawingKind kind in Enum.GetValues(typeof(DrawingKind)))
      {
        var item = _config.For(kind);
        if (!item.Enabled) continue;
        if (!DrawingNamePattern.TryCreate(item, out _, out var error))
          throw new InvalidOperationException($"{kind.DisplayName()}: {error}");
        if (!string.IsNullOrWhiteSpace(item.TemplatePath) && !System.IO.File.Exists(item.TemplatePath))
          throw new System.IO.FileNotFoundException($"{kind.DisplayName()}: the configured template override does not exist.", item.TemplatePath);
        // Called only so that it throws when the kind's project part cannot be resolved.
        PlantProjectContext.Resolve(kind);
      }
      return _config.Clone();
    }

    private async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task> action)
    {
      // The finally block restores the cursor, IsEnabled and _busy even when the action throws.
      if (_busy) return;
      _busy = true;
      IsEnabled = false;
      System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
      try { await action(); }
      catch (Exception ex) { ShowError(ex.Message); }
      finally { System.Windows.Input.Mouse.OverrideCursor = null; IsEnabled = true; _busy = false; }
    }

    private void ShowError(string message)
    {
      StatusText.Text = message;
      // Errors are shown in red, while each success path sets its own green.
      StatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
    }
  }
}
