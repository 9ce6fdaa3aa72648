/*
 * Shows a dialog that builds a drawing name from a configured naming pattern, lets the user pick a
 * destination folder from a searchable project folder tree, checks that the name is free, and then
 * creates the drawing. OnLoaded loads the configuration, pattern and project context, builds one
 * input control per user-entered pattern segment, and reopens the folder used last time. Edits to
 * inputs and folder changes go through a 200 ms debounce timer to RefreshSuggestions, which
 * rescans existing numbers and fills in a name. ValidateDrawingName then enables Create only for a
 * name that is free. The shared _busy flag blocks refreshes, validation and re-entry while a
 * folder or drawing is being created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDrawingRegister.Config;
using Plant3DDrawingRegister.Core;
using Plant3DToolkit.UI;

namespace Plant3DDrawingRegister.UI
{
  public partial class CreateDrawingWindow : Window
  {
    private readonly Document _document;
    private readonly DrawingKind _kind;
    /// <summary>
    /// Maps segment Id to its TextBox or ComboBox, case-insensitively; ReadInputValues reads it and
    /// BuildInputFields refills it.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _inputControls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps folder GUID to its tree item in the current tree; it is cleared and refilled on every
    /// rebuild so a selection can be restored.
    /// </summary>
    private readonly Dictionary<string, TreeViewItem> _folderItemsByGuid = new(StringComparer.OrdinalIgnoreCase);
    private DrawingTypeConfig? _config;
    private DrawingNamePattern? _pattern;
    private PlantProjectContext? _context;
    private ProjectFolderInfo? _selectedFolder;
    private UserPreferences? _preferences;
    /// <summary>
    /// Result of the last successful scan; ValidateDrawingName checks names against it, and stays
    /// disabled while it is null.
    /// </summary>
    private DrawingNumberSnapshot? _snapshot;
    private bool _busy;
    /// <summary>
    /// While true, DrawingNameBox_TextChanged skips validation, because the code that set the text
    /// validates on its own.
    /// </summary>
    private bool _updatingDrawingName;
    private readonly DispatcherTimer _previewTimer;

    public CreateDrawingWindow(Document document, DrawingKind kind = DrawingKind.PnId)
    {
      _document = document;
      _kind = kind;
      InitializeComponent();
      Title = "Create " + kind.DisplayName() + " Drawing";
      HeaderText.Text = "Create " + kind.DisplayName() + " Drawing";
      IntroText.Text = "Choose a drawing number first, then select its destination " + kind.DisplayName() + " folder.";
      ManualNameHelpText.Text = "You may overwrite the suggestion. An existing " + kind.DisplayName() + " file name is blocked.";
      DestinationHeaderText.Text = "Destination " + kind.DisplayName() + " folder";
      // Stop-then-start in QueuePreview restarts this interval, so a burst of edits gives a single
      // refresh 200 ms after the last one.
      _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
      _previewTimer.Tick += (_, _) =>
      {
        _previewTimer.Stop();
        RefreshSuggestions();
      };
      WindowPlacementStore.Attach(this, "Plant3DDrawingRegister.CreateDrawingWindow");
      Loaded += OnLoaded;
      // Clears any wait cursor set by SetBusy so it does not outlive the window, for example after
      // Create closes it.
      Closed += (_, _) => Mouse.OverrideCursor = null;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      try
      {
        // Any failure below, such as missing or disabled configuration, an invalid pattern, or a
        // project with no folders (First throws), ends up as a message in StatusText through the
        // catch.
        var config = DrawingRegisterConfigStore.LoadEffective(_document)
                        ?? throw new InvalidOperationException("Create Drawing is not configured for this project.");
        _config = config.For(_kind);
        if (!_config.Enabled)
        {
          throw new InvalidOperationException("Create Drawing is not enabled for " + _kind.DisplayName() + " drawings.");
        }
        if (!DrawingNamePattern.TryCreate(_config, out _pattern, out string error))
        {
          throw new InvalidOperationException(error);
        }
        // Runs after the pattern exists because it reads _pattern.HasCounter to show or hide the
        // suggestion controls.
        UpdateCounterUi();
        _context = PlantProjectContext.Resolve(_kind);
        BuildInputFields();
        _preferences = UserPreferences.Load(_document);
        // Prefers the folder whose GUID was saved for this kind by the last Create; if none
        // matches, it falls back to the first project folder.
        _selectedFolder = _context.Folders.FirstOrDefault(folder =>
          folder.Guid.Equals(_preferences.LastFolderGuid(_kind), StringComparison.OrdinalIgnoreCase))
          ?? _context.Folders.First();
        RebuildFolderTree();
        RefreshSuggestions();
      }
      catch (Exception ex)
      {
        ShowError(ex.Message);
      }
    }

    private void FolderSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (IsLoaded) RebuildFolderTree();
    }

    private void ClearFolderSearch_Click(object sender, RoutedEventArgs e)
    {
      FolderSearchBox.Clear();
      FolderSearchBox.Focus();
    }

    /// <summary>
    /// Rebuilds the whole tree from _context.Folders. With an empty query every folder is shown;
    /// otherwise it shows each folder whose name or relative path contains the query, along with
    /// all of its ancestors, all expanded.
    /// </summary>
    private void RebuildFolderTree()
    {
      if (_context == null) return;
      string query = FolderSearchBox.Text.Trim();
      // The GUID is captured before the items are cleared so the same folder can be reselected in
      // the new tree.
      string? selected = _selectedFolder?.Guid;
      FoldersTree.Items.Clear();
      _folderItemsByGuid.Clear();
      var foldersByGuid = _context.Folders.ToDictionary(
        folder => folder.Guid,
        StringComparer.OrdinalIgnoreCase);
      HashSet<string> included = new(StringComparer.OrdinalIgnoreCase);
      if (query.Length == 0)
      {
        included.UnionWith(foldersByGuid.Keys);
      }
      else
      {
        foreach (ProjectFolderInfo folder in _context.Folders.Where(folder =>
          folder.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
          folder.RelativePath.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
          ProjectFolderInfo? current = folder;
          // Walks up the parent chain. It stops when Add returns false, because an ancestor
          // already added means the rest of the chain is in too, and this also ends any cycle.
          // Example: query "pump" matching folder C under B under A adds C, B, A; a second match
          // under B stops at B.
          while (current != null && included.Add(current.Guid))
          {
            current = current.ParentGuid != null && foldersByGuid.TryGetValue(current.ParentGuid, out ProjectFolderInfo? parent)
              ? parent
              : null;
          }
        }
      }
      // Groups visible folders by parent. A folder whose parent is absent or not included goes
      // under the "" key and becomes a root, so in a filtered tree a match always has its chain
      // back to a root.
      var children = _context.Folders
        .Where(folder => included.Contains(folder.Guid))
        .GroupBy(folder => folder.ParentGuid != null && included.Contains(folder.ParentGuid) ? folder.ParentGuid : "", StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => group.OrderBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
      foreach (ProjectFolderInfo folder in children.GetValueOrDefault("") ?? new List<ProjectFolderInfo>())
      {
        FoldersTree.Items.Add(CreateFolderTreeItem(folder, children, query.Length > 0));
      }
      // If the selected folder was filtered out, no item is selected, but _selectedFolder stays as
      // it is.
      if (selected != null && _folderItemsByGuid.TryGetValue(selected, out TreeViewItem? selectedItem))
      {
        ExpandAncestors(selectedItem);
        selectedItem.IsSelected = true;
        selectedItem.BringIntoView();
      }
      UpdateFolderSelectionState();
    }

    /// <summary>
    /// Recursively creates the item for a folder and its included children, registering each item
    /// in _folderItemsByGuid along the way.
    /// </summary>
    private TreeViewItem CreateFolderTreeItem(ProjectFolderInfo folder,
      IReadOnlyDictionary<string, List<ProjectFolderInfo>> children,
      bool expand)
    {
      var item = new TreeViewItem { Header = folder.Name, Tag = folder, ToolTip = folder.DisplayPath, IsExpanded = expand };
      _folderItemsByGuid[folder.Guid] = item;
      foreach (ProjectFolderInfo child in children.GetValueOrDefault(folder.Guid) ?? new List<ProjectFolderInfo>())
      {
        item.Items.Add(CreateFolderTreeItem(child, children, expand));
      }
      return item;
    }

    private void FoldersTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      // Ignores selection changes that are not folder items, such as a null value when Items.Clear
      // removes the selection.
      if (e.NewValue is not TreeViewItem { Tag: ProjectFolderInfo folder }) return;
      _selectedFolder = folder;
      UpdateFolderSelectionState();
      QueuePreview();
    }

    private void UpdateFolderSelectionState()
    {
      SelectedPathText.Text = _selectedFolder?.DisplayPath ?? "No folder selected";
      NewFolderButton.IsEnabled = _selectedFolder != null && !_busy;
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
      if (_busy || _context == null || _selectedFolder == null) return;
      // Prefers the folder highlighted in the tree; it falls back to _selectedFolder when the tree
      // has no selection, for example when a search has hidden it.
      ProjectFolderInfo parent = (FoldersTree.SelectedItem as TreeViewItem)?.Tag as ProjectFolderInfo ?? _selectedFolder;
      var dialog = new NewProjectFolderWindow(parent.Name, _kind.DisplayName())
      {
        Owner = this
      };
      if (dialog.ShowDialog() != true) return;
      // RefreshSuggestions returns early while _busy, so it runs after finally has cleared the
      // busy state and only if creation succeeded.
      bool created = false;
      SetBusy(true);
      try
      {
        var result = _context.CreateChildFolder(parent, dialog.FolderName);
        // Creating a folder returns a new context that includes it, and the tree is rebuilt from
        // that context with the search cleared so the new folder is visible and selected.
        _context = result.Context;
        _selectedFolder = result.Folder;
        FolderSearchBox.Clear();
        RebuildFolderTree();
        StatusText.Text = "Created folder '" + _selectedFolder.DisplayPath + "'.";
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
        created = true;
      }
      catch (Exception error)
      {
        ShowError(error.Message);
      }
      finally
      {
        SetBusy(false);
      }
      if (created) RefreshSuggestions();
    }

    /// <summary>
    /// Walks up from the item through each owning ItemsControl and expands every TreeViewItem on
    /// the way, so the item is reachable; the walk ends above the TreeView.
    /// </summary>
    private static void ExpandAncestors(ItemsControl item)
    {
      DependencyObject? current = ItemsControl.ItemsControlFromItemContainer(item);
      while (current != null)
      {
        if (current is TreeViewItem treeItem) treeItem.IsExpanded = true;
        current = ItemsControl.ItemsControlFromItemContainer(current);
      }
    }

    /// <summary>
    /// Creates a labelled control for each user-input segment of the pattern: a TextBox for free
    /// text, otherwise a ComboBox of choices. Required segments are marked with " *".
    /// </summary>
    private void BuildInputFields()
    {
      InputFieldsPanel.Children.Clear();
      _inputControls.Clear();
      if (_pattern == null) return;
      foreach (DrawingNameSegment segment in _pattern.UserInputSegments)
      {
        var group = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        group.Children.Add(new TextBlock
        {
          Text = segment.Label + (segment.Required ? " *" : ""),
          FontWeight = FontWeights.SemiBold,
          Margin = new Thickness(0, 0, 0, 5)
        });
        FrameworkElement control;
        if (segment.Type == DrawingNameSegmentType.FreeText)
        {
          var text = new TextBox { MinHeight = 30, MaxLength = segment.MaxLength };
          if (!string.IsNullOrWhiteSpace(segment.ValidationRegex))
          {
            text.ToolTip = "Required format: " + segment.ValidationRegex;
          }
          text.TextChanged += (_, _) => QueuePreview();
          control = text;
        }
        else
        {
          // Optional segments get a leading "(none)" entry with an empty value; required ones
          // offer only the configured choices. Choices are cloned so the combo items are separate
          // objects from the pattern's own.
          List<DrawingNameChoice> choices = segment.Required
            ? segment.Choices.Select(choice => choice.Clone()).ToList()
            : new[] { new DrawingNameChoice { DisplayName = "(none)", Value = "" } }
              .Concat(segment.Choices.Select(choice => choice.Clone())).ToList();
          var combo = new ComboBox { MinHeight = 30, ItemsSource = choices, DisplayMemberPath = "DisplayName" };
          // Index 0 preselects the first real choice for required segments and "(none)" for
          // optional ones.
          combo.SelectedIndex = choices.Count > 0 ? 0 : -1;
          combo.SelectionChanged += (_, _) => QueuePreview();
          control = combo;
        }
        group.Children.Add(control);
        InputFieldsPanel.Children.Add(group);
        _inputControls[segment.Id] = control;
      }
    }

    private void QueuePreview()
    {
      if (!IsLoaded || _busy) return;
      _previewTimer.Stop();
      _previewTimer.Start();
    }

    /// <summary>
    /// Collects current values by segment Id: text as typed, the selected choice's Value, or ""
    /// when nothing is selected.
    /// </summary>
    private IReadOnlyDictionary<string, string> ReadInputValues()
    {
      var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach ((string id, FrameworkElement control) in _inputControls)
      {
        values[id] = control is TextBox text
          ? text.Text
          : (control as ComboBox)?.SelectedItem is DrawingNameChoice choice
            ? choice.Value
            : "";
      }
      return values;
    }

    /// <summary>
    /// Rescans existing numbers for the selected folder and inputs, then proposes a name. With a
    /// counter, it lists suggestions and takes the first; without one, it renders the pattern once
    /// using CounterStart.
    /// </summary>
    private void RefreshSuggestions()
    {
      if (_busy || _config == null || _pattern == null || _context == null || _selectedFolder == null) return;
      try
      {
        _snapshot = DrawingNumberCatalog.Scan(_config, _context, _selectedFolder, _pattern,
          DateTime.Today, ReadInputValues());
        if (_pattern.HasCounter)
        {
          SuggestionsBox.ItemsSource = _snapshot.Suggestions;
          SuggestionsBox.SelectedIndex = _snapshot.Suggestions.Count > 0 ? 0 : -1;
          // Setting SelectedIndex also raises SuggestionsBox_SelectionChanged; setting the name
          // again here covers the case where the index was already 0 and no event fires.
          if (_snapshot.Suggestions.Count > 0) SetDrawingName(_snapshot.Suggestions[0].DrawingName);
        }
        else
        {
          SuggestionsBox.ItemsSource = null;
          SetDrawingName(_pattern.Render(_config.CounterStart, _selectedFolder.RelativePath,
            DateTime.Today, ReadInputValues(), _context));
        }
        ValidateDrawingName();
      }
      catch (Exception ex)
      {
        // _snapshot keeps its previous value here, and ShowError disables Create.
        SuggestionsBox.ItemsSource = null;
        ShowError(ex.Message);
      }
    }

    private void UpdateCounterUi()
    {
      Visibility visibility = _pattern?.HasCounter == true
        ? Visibility.Visible
        : Visibility.Collapsed;
      SuggestionsHeaderText.Visibility = visibility;
      SuggestionsHelpText.Visibility = visibility;
      SuggestionsBox.Visibility = visibility;
    }

    private void SuggestionsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (SuggestionsBox.SelectedItem is DrawingNumberSuggestion suggestion)
      {
        SetDrawingName(suggestion.DrawingName);
        ValidateDrawingName();
      }
    }

    private void DrawingNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (!_updatingDrawingName) ValidateDrawingName();
    }

    /// <summary>
    /// Sets the text without triggering validation and moves the caret to the end for further
    /// typing; callers validate afterwards.
    /// </summary>
    private void SetDrawingName(string value)
    {
      _updatingDrawingName = true;
      DrawingNameBox.Text = value;
      DrawingNameBox.CaretIndex = DrawingNameBox.Text.Length;
      _updatingDrawingName = false;
    }

    /// <summary>
    /// Create is enabled only when the normalized name passes EnsureAvailable against the cached
    /// snapshot and no file with that name exists in the folder's resolved path; each failure puts
    /// its message in StatusText.
    /// </summary>
    private void ValidateDrawingName()
    {
      if (_busy || _snapshot == null || _selectedFolder == null)
      {
        SetCreateEnabled(false);
        return;
      }
      try
      {
        string name = DrawingNumberCatalog.NormalizeDrawingName(DrawingNameBox.Text);
        DrawingNumberCatalog.EnsureAvailable(_snapshot, name, _kind);
        string candidate = Path.Combine(_selectedFolder.ResolvedPath, name);
        if (File.Exists(candidate))
        {
          throw new InvalidOperationException("A file named '" + name + "' already exists in the selected folder. Choose another drawing number.");
        }
        StatusText.Text = "Available: " + name;
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
        SetCreateEnabled(true);
      }
      catch (Exception ex)
      {
        StatusText.Text = ex.Message;
        StatusText.Foreground = Brushes.Firebrick;
        SetCreateEnabled(false);
      }
    }

    private void Create_Click(object sender, RoutedEventArgs e) => Create(true);
    private void CreateContinue_Click(object sender, RoutedEventArgs e) => Create(false);

    /// <summary>
    /// Scans again rather than reusing _snapshot, so numbers taken since the last refresh are
    /// caught before creating. On success it saves the folder for next time, then either closes
    /// with DialogResult true or stays open with fresh suggestions.
    /// </summary>
    private void Create(bool closeAfter)
    {
      if (_busy || _config == null || _pattern == null || _context == null || _selectedFolder == null) return;
      SetBusy(true);
      try
      {
        string drawingName = DrawingNumberCatalog.NormalizeDrawingName(DrawingNameBox.Text);
        var snapshot = DrawingNumberCatalog.Scan(_config, _context, _selectedFolder,
          _pattern, DateTime.Today, ReadInputValues());
        DrawingNumberCatalog.EnsureAvailable(snapshot, drawingName, _kind);
        DrawingRegisterService.CreateDrawing(_config, _context, _selectedFolder, drawingName);
        _preferences ??= new UserPreferences();
        _preferences.SetLastFolderGuid(_kind, _selectedFolder.Guid);
        _preferences.Save(_document);
        if (closeAfter)
        {
          DialogResult = true;
          Close();
        }
        else
        {
          // Busy must be cleared before RefreshSuggestions, which does nothing while _busy is set.
          SetBusy(false);
          RefreshSuggestions();
        }
      }
      catch (Exception ex)
      {
        ShowError(ex.Message);
      }
      finally
      {
        // Resets the busy state on every path. Controls are updated only while the window is
        // visible, which skips them after Close.
        Mouse.OverrideCursor = null;
        _busy = false;
        if (IsVisible) SetBusy(false);
      }
    }

    /// <summary>
    /// Turns every input off or on together, keeps Create disabled while busy, and shows the wait
    /// cursor; Create and NewFolder_Click each pair a true call with a false call.
    /// </summary>
    private void SetBusy(bool busy)
    {
      _busy = busy;
      InputFieldsPanel.IsEnabled = !busy;
      SuggestionsBox.IsEnabled = !busy;
      DrawingNameBox.IsEnabled = !busy;
      FolderSearchBox.IsEnabled = !busy;
      ClearFolderSearchButton.IsEnabled = !busy;
      FoldersTree.IsEnabled = !busy;
      UpdateFolderSelectionState();
      if (busy) SetCreateEnabled(false);
      Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    private void SetCreateEnabled(bool enabled)
    {
      // Both create buttons share one state, and they stay disabled while busy whatever is passed
      // in.
      CreateButton.IsEnabled = CreateContinueButton.IsEnabled = enabled && !_busy;
    }

    /// <summary>
    /// Shows the message in the error colour and disables Create until a later validation succeeds.
    /// </summary>
    private void ShowError(string message)
    {
      StatusText.Text = message;
      StatusText.Foreground = Brushes.Firebrick;
      SetCreateEnabled(false);
    }
  }
}
