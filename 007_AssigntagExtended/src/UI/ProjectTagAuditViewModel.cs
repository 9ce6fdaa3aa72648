/*
 * Backs the project tag audit panel. Refresh loads the merged config for the active drawing, runs
 * the project scan, refills Drawings and caches the source and class filter options that
 * EditProperties later turns into checkboxes. Hidden source categories and hidden class names from
 * the config are merged into those options before the settings dialog opens. Accepting the dialog
 * saves the config and runs Refresh again. OpenSelectedDrawing and ExportToExcel report their
 * outcome through StatusText, which the panel shows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Runtime.CompilerServices;
using AssigntagExtended.Core;
using AssigntagExtended.Models;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Win32;
using AppServices = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AssigntagExtended.UI;

internal sealed class ProjectTagAuditViewModel : INotifyPropertyChanged
{
    public ObservableCollection<ProjectTagAuditDrawing> Drawings { get; } = new();
    /// <summary>
    /// Set from the panel's grid; null means no row is selected.
    /// </summary>
    private ProjectTagAuditDrawing _selectedDrawing;
    public ProjectTagAuditDrawing SelectedDrawing
    {
        get => _selectedDrawing;
        set
        {
            // HasSelection is computed from this field, so both change notifications are raised
            // here.
            _selectedDrawing = value;
            OnPropertyChanged(nameof(SelectedDrawing));
            OnPropertyChanged(nameof(HasSelection));
        }
    }
    public bool HasSelection => SelectedDrawing != null;
    private string _statusText = "Ready.";
    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
    }

    public void Refresh()
    {
        Document doc = AppServices.DocumentManager.MdiActiveDocument;
        Config.ExtendedConfig cfg = Config.ConfigStore.LoadMergedForDocument(doc);
        StatusText = "Auditing active Plant project part...";
        var result = ProjectTagAuditScanner.Scan(cfg, doc);
        // The old rows are cleared before the new ones are added, so the list shows only the
        // latest scan.
        Drawings.Clear();
        foreach (var drawing in result.Drawings) Drawings.Add(drawing);
        // These options are cached for EditProperties, which uses them to build its checkboxes
        // without scanning again.
        _sourceOptions = result.SourceOptions;
        _classOptions = result.ClassOptions;
        StatusText = result.Message;
    }

    public void EditProperties(Window owner = null)
    {
        Document doc = AppServices.DocumentManager.MdiActiveDocument;
        Config.ExtendedConfig cfg = Config.ConfigStore.LoadMergedForDocument(doc);
        var hiddenSourcesEntries = cfg.HiddenAuditSourceSet();
        var hiddenClasses = cfg.HiddenAuditClassSet();
        // Stored entries are resolved to category keys, so a category counts as hidden whatever
        // form the entry was saved in. The comparison ignores case.
        var hiddenCategories = hiddenSourcesEntries
            .Select(h => AuditSourceCategoryService.ResolveStoredEntry(h).Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Before the first Refresh the cache is empty. In that case only the stored hidden entries
        // are listed, all unchecked, so they can still be unhidden.
        var sourceOpts = _sourceOptions.Count > 0
            ? _sourceOptions.Select(o => new AuditClassVisibilityOption
            {
                ClassName = o.ClassName, DisplayName = o.DisplayName,
                IsVisible = !hiddenCategories.Contains(o.ClassName)
            }).ToList()
            : hiddenSourcesEntries
                .Select(AuditSourceCategoryService.ResolveStoredEntry)
                .Select(c => new AuditClassVisibilityOption { ClassName = c.Key, DisplayName = c.DisplayName, IsVisible = false })
                .ToList();

        // Uses the same fallback as the source list: with no cached scan options, the hidden class
        // names are listed as their own display names.
        var classOpts = _classOptions.Count > 0
            ? _classOptions.Select(o => new AuditClassVisibilityOption
            {
                ClassName = o.ClassName, DisplayName = o.DisplayName,
                IsVisible = !hiddenClasses.Contains(o.ClassName)
            }).ToList()
            : hiddenClasses.Select(c => new AuditClassVisibilityOption { ClassName = c, DisplayName = c, IsVisible = false }).ToList();

        AddHiddenSourceClassOptions(classOpts, hiddenCategories, hiddenClasses);

        // Only the class list is tested here. If it is empty the dialog is not shown, even when
        // source options exist.
        if (classOpts.Count == 0)
        {
            StatusText = "No filters found. Refresh the project audit first.";
            return;
        }

        var win = new AuditClassSettingsWindow(classOpts, sourceOpts);
        if (owner != null) win.Owner = owner;
        if (win.ShowDialog() != true) return;

        // The dialog's results replace both hidden lists completely rather than being merged into
        // them.
        cfg.HiddenAuditSources = win.HiddenSources.ToList();
        cfg.HiddenAuditClassFilters = win.HiddenClasses.ToList();
        Config.ConfigStore.SaveForDocument(doc, cfg);
        StatusText = "Saved project audit filters.";
        // Re-scans so the saved filters take effect in the list straight away.
        Refresh();
    }

    /// <summary>
    /// Makes a hidden source category visible as hidden classes. Each Plant class whose resolved
    /// category key is hidden is either added unchecked, or, if already listed, has its checkbox
    /// cleared. Hidden class names not yet listed are then added unchecked under their own names.
    /// The existing set ignores case, so a name never appears twice.
    /// </summary>
    private static void AddHiddenSourceClassOptions(List<AuditClassVisibilityOption> classOptions, HashSet<string> hiddenCategories, HashSet<string> hiddenClasses)
    {
        var existing = classOptions.Select(o => o.ClassName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (hiddenCategories.Count > 0)
        {
            foreach (var classInfo in Plant.PlantClassProvider.GetClasses())
            {
                var category = AuditSourceCategoryService.Resolve(classInfo.Name);
                if (!hiddenCategories.Contains(category.Key)) continue;
                if (existing.Add(classInfo.Name))
                {
                    classOptions.Add(new AuditClassVisibilityOption
                    {
                        ClassName = classInfo.Name,
                        DisplayName = classInfo.DisplayName,
                        IsVisible = false
                    });
                }
                else
                {
                    var current = classOptions.FirstOrDefault(o => string.Equals(o.ClassName, classInfo.Name, StringComparison.OrdinalIgnoreCase));
                    if (current != null) current.IsVisible = false;
                }
            }
        }

        foreach (var cls in hiddenClasses)
        {
            if (!existing.Add(cls)) continue;
            classOptions.Add(new AuditClassVisibilityOption { ClassName = cls, DisplayName = cls, IsVisible = false });
        }
    }

    public bool OpenSelectedDrawing()
    {
        var drawing = SelectedDrawing;
        if (drawing == null) return false;
        string path = drawing.DrawingPath;
        if (string.IsNullOrWhiteSpace(path)) { StatusText = "Drawing path is empty."; return false; }
        try
        {
            // An already open drawing is only activated, never opened a second time. Its Name is
            // compared with the stored path, ignoring case.
            foreach (Document d in AppServices.DocumentManager)
            {
                if (string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase))
                {
                    AppServices.DocumentManager.MdiActiveDocument = d;
                    StatusText = "Activated " + drawing.DrawingName + ".";
                    return true;
                }
            }
            if (!File.Exists(path)) { StatusText = "Drawing file not found: " + path; MessageBox.Show("Drawing file not found:\n" + path, "Open Drawing", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
            // The second argument is false, so the drawing opens for writing.
            var opened = AppServices.DocumentManager.Open(path, false);
            AppServices.DocumentManager.MdiActiveDocument = opened;
            StatusText = "Opened " + drawing.DrawingName + ".";
            return true;
        }
        catch (System.Exception ex) { StatusText = "Open drawing failed: " + ex.Message; MessageBox.Show(ex.Message, "Open Drawing Failed", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
    }

    public void ExportToExcel(Window owner = null)
    {
        // Returns early when there is nothing to export, so no file dialog is shown.
        if (Drawings.Count == 0) { StatusText = "Nothing to export. Run project audit first."; return; }
        // The suggested file name carries the current time stamped as yyyyMMdd HHmm.
        var dlg = new SaveFileDialog { Title = "Export Project Tag Audit", Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = $"Project Tag Audit {System.DateTime.Now:yyyyMMdd HHmm}.xlsx", AddExtension = true, DefaultExt = ".xlsx" };
        // The dialog is parented to owner only when one is given.
        if ((owner == null ? dlg.ShowDialog() : dlg.ShowDialog(owner)) != true) return;
        try { ProjectTagAuditExporter.ExportXlsx(dlg.FileName, Drawings); StatusText = "Exported: " + dlg.FileName; }
        catch (System.Exception ex) { StatusText = "Export failed: " + ex.Message; MessageBox.Show(ex.Message, "Export Failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// These start as empty arrays rather than null, so the Count checks in EditProperties work
    /// before the first Refresh.
    /// </summary>
    private IReadOnlyList<AuditClassVisibilityOption> _sourceOptions = Array.Empty<AuditClassVisibilityOption>();
    private IReadOnlyList<AuditClassVisibilityOption> _classOptions = Array.Empty<AuditClassVisibilityOption>();
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
}
