using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Plant3DReports.Core;

namespace Plant3DReports.UI;

/// <summary>
/// Reports window: pick a template and the drawing scope, build the report with the host's report
/// creator, browse the run history and compare a run with the previous run of the same signature.
/// </summary>
public partial class ReportsWindow : Window
{
    private readonly ReportWorkspace _workspace;
    private CancellationTokenSource? _build;

    public ReportsWindow(ReportWorkspace workspace)
    {
        InitializeComponent();
        _workspace = workspace;
        StorageText.Text = workspace.StorageSource + ": " + workspace.History.Root;
        TemplateCombo.ItemsSource = workspace.Templates();
        TemplateCombo.SelectedIndex = TemplateCombo.Items.Count > 0 ? 0 : -1;
        DrawingList.ItemsSource = ReportDrawingCatalog.Load();
        RefreshHistory(null);
    }

    private void RefreshHistory(string? select)
    {
        var runs = _workspace.History.Load();
        HistoryList.ItemsSource = runs;
        HistoryList.SelectedItem = runs.FirstOrDefault(r => string.Equals(r.DirectoryPath, select, StringComparison.OrdinalIgnoreCase));
    }

    private void AddTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Add report template", Filter = "Report Creator templates (*.rcfx;*.rcf)|*.rcfx;*.rcf" };
        if (dialog.ShowDialog(this) != true) return;
        _workspace.History.AddTemplate(dialog.FileName);
        var templates = _workspace.Templates();
        TemplateCombo.ItemsSource = templates;
        TemplateCombo.SelectedItem = templates.FirstOrDefault(t => string.Equals(t.FilePath, dialog.FileName, StringComparison.OrdinalIgnoreCase));
    }

    private async void Build_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateCombo.SelectedItem is not ReportTemplate template)
        {
            StatusText.Text = "Choose a report template.";
            return;
        }
        _build = new CancellationTokenSource();
        BuildButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        BuildProgress.IsIndeterminate = true;
        try
        {
            var drawings = DrawingList.SelectedItems.Cast<ReportDrawing>().Select(d => d.FilePath).ToList();
            var run = await ReportCreatorService.BuildAsync(_workspace.History, _workspace.CreatorExe, _workspace.ProjectFolder,
                template, drawings, _build.Token, new Progress<string>(text => StatusText.Text = text));
            StatusText.Text = "Report saved: " + run.ReportFile;
            RefreshHistory(run.DirectoryPath);
        }
        catch (OperationCanceledException) { StatusText.Text = "Report build cancelled."; }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally
        {
            BuildProgress.IsIndeterminate = false;
            BuildButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            _build.Dispose();
            _build = null;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _build?.Cancel();

    private void Window_Closing(object sender, CancelEventArgs e) => _build?.Cancel();

    private void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HistoryList.SelectedItem is not ReportRun run) return;
        try
        {
            var settings = _workspace.History.LoadSettings(run.TemplatePath);
            SheetBox.Text = settings.Sheet;
            HeaderRowBox.Text = settings.HeaderRow.ToString();
            KeysBox.Text = string.Join(", ", settings.Keys);
            IgnoredBox.Text = string.Join(", ", settings.Ignored);
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is not ReportRun run) return;
        try { Process.Start(new ProcessStartInfo(run.ReportFile) { UseShellExecute = true }); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void Compare_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is not ReportRun run)
        {
            StatusText.Text = "Choose a run in the history.";
            return;
        }
        try
        {
            var settings = new ComparisonSettings
            {
                Sheet = SheetBox.Text.Trim(),
                HeaderRow = int.TryParse(HeaderRowBox.Text, out var row) ? row : 1,
                Keys = List(KeysBox.Text),
                Ignored = List(IgnoredBox.Text),
                KeySource = "Reports window",
            };
            var result = ReportComparison.CompareWithPrevious(_workspace.History, run, settings, NotesBox.Text);
            ComparisonText.Text = result?.ToString() ?? "No earlier run with the same template, drawings and Report Creator version.";
        }
        catch (Exception ex) { ComparisonText.Text = ex.Message; }
    }

    private static string[] List(string text) =>
        text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
}
