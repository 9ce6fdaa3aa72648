/*
 * Drives a multi-tab settings window for a set of Plant 3D add-ins. It shows license state, a
 * browser pairing key, interactive HTML and external link navigation settings, report storage,
 * drawing-frame templates, and revision and drawing list status, along with the JSON configuration
 * files and their shared and local locations. The constructor fills every section through a series
 * of Load methods. Each button handler writes through a store or a pointer file and then calls the
 * matching Load method again, so the display reflects what is now on disk. Shared locations are
 * kept as small JSON pointer files in the user's roaming application data folder. License checks,
 * cache updates and the ribbon refresh reach the main toolkit assembly only through reflection, so
 * the window still works when that assembly is not loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DToolkit.Licensing;
using Plant3DToolkit.CableTray;
using Plant3DDataBridge.Config;
using Plant3DDataManager.Core;
using Plant3DReports.Core;
using Plant3DRevisionManager.Config;
using Plant3DUtilities.Core;

namespace Plant3DUtilities.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Active drawing document. Every project-scoped lookup goes through it: config paths, project
    /// identity, report storage and revision storage.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// True while LoadExternalLinkSettings fills the navigation controls. The search-box and combo
    /// handlers check it and ignore the change events that programmatic assignment raises.
    /// </summary>
    private bool _loadingExternalLinkSettings;
    /// <summary>
    /// Used as the simple name of the assembly found by reflection, as the subfolder under roaming
    /// application data that holds every pointer and user config, and as the key for the license
    /// store and cache.
    /// </summary>
    private const string ApplicationName = "GarmeVia";
    private const string KeygenAccountId = "YOUR_KEYGEN_ACCOUNT_ID";
    private const string PrivacyPolicyUrl = "https://garmevia.com/privacy-policy/";
    /// <summary>
    /// Pointer file in the user config folder holding a ViewsStorageLocation with the saved-views
    /// folder. When it is absent or unreadable, the SavedViews default applies.
    /// </summary>
    private const string ViewsStorageLocationFileName = "ViewsStorageLocation.json";
    /// <summary>
    /// Report storage for the current document. It is reset to null at the start of each load, so a
    /// failed load leaves it null and the preview and export handlers see no storage.
    /// </summary>
    private ReportStorageContext _reportStorage;
    /// <summary>
    /// Pointer file naming the shared admin folder. A usable folder in this file is what makes the
    /// shared admin folder count as configured.
    /// </summary>
    private const string SharedAdminLocationFileName = "SharedAdminLocation.json";
    /// <summary>
    /// Subfolder of the shared admin folder that the per-feature pointer files point into.
    /// </summary>
    private const string AdminConfigsSubfolder = "Admin";
    /// <summary>
    /// This pointer and the shared config pointer below are written with the same folder as the
    /// shared admin pointer and deleted together with it.
    /// </summary>
    private const string SharedViewsStorageLocationFileName = "SharedViewsStorageLocation.json";
    private const string SharedConfigLocationFileName = "SharedConfigLocation.json";
    /// <summary>
    /// Set only by ConfigureRevisions_Click just before closing. After the window closes, it tells
    /// a request for revision configuration apart from a plain close.
    /// </summary>
    public RevisionSettingsAction RevisionAction { get; private set; }
    /// <summary>
    /// Set only by OpenXRecordInspector_Click before closing, in the same way as RevisionAction.
    /// </summary>
    public bool OpenXRecordInspectorRequested { get; private set; }
    /// <summary>
    /// Full property list, rebuilt on every load. The combo box only ever shows a filtered copy of
    /// it, so filtering never loses entries.
    /// </summary>
    private readonly List<ExternalLinkPropertyOption> _externalLinkPropertyCatalog = new();
    /// <summary>
    /// Library location object owned by the cable tray code. It is created once per window and
    /// reused by the load, choose, reset and open handlers.
    /// </summary>
    private readonly CableTrayLibraryLocation _cableTrayLibrary = new(null);

    // ── Title / About ─────────────────────────────────────────────────

    public SettingsWindow(
        Document doc,
        bool focusInteractiveHtml = false,
        bool focusReports = false)
    {
        // Attached before InitializeComponent, under a fixed key, so every instance of this window
        // shares one stored placement.
        Plant3DToolkit.UI.WindowPlacementStore.Attach(this, "Plant3DUtilities.SettingsWindow");

        _doc = doc;
        InitializeComponent();

        LoadProjectHeading();
        PrivacyPolicyLink.NavigateUri = new Uri(PrivacyPolicyUrl);
        // The Drawing Names tab is collapsed entirely unless the drawing register reports its user
        // interface as enabled.
        DrawingNamesTab.Visibility =
            Plant3DDrawingRegister.DrawingRegisterAvailability.IsUserInterfaceEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;
        LoadOverview();
        LoadBrowserConnection();
        LoadInteractiveHtmlSettings();
        // Focusing the interactive HTML section also selects the Connections tab before the window
        // is shown.
        if (focusInteractiveHtml)
        {
            ConnectionsSettingsTab.IsSelected = true;
            // Scrolling and focus wait for Loaded, when the card has been laid out and can be
            // brought into view and focused.
            Loaded += (_, _) =>
            {
                InteractiveHtmlSettingsCard.BringIntoView();
                InteractiveHtmlPathText.Focus();
            };
        }

        // Refresh the connection key whenever the user returns after restarting
        // AutoCAD, abandoning the pairing, or starting a new Plant session.
        Activated += (_, _) => LoadBrowserConnection();
        // The remaining sections each read their current state from disk or from their store. None
        // of them depends on a value set by another load here, except that LoadViewsStorageFolder
        // also fills the shared admin display.
        LoadConfigList();
        LoadViewsStorageFolder();
        LoadCableTrayLibraryFolder();
        LoadTemplateConfiguration();
        LoadRevisionConfiguration();
        LoadDrawingListConfiguration();
        LoadExternalLinkSettings();
        LoadReportStorage();
        if (focusReports)
        {
            ReportsSettingsTab.IsSelected = true;
        }
    }

    /// <summary>
    /// Shows the project name when a Plant project is active. Any exception from the identity
    /// lookup is swallowed and replaced with a neutral message, so the window still opens.
    /// </summary>
    private void LoadProjectHeading()
    {
        try
        {
            ActiveProjectText.Text = InteractiveHtmlNavigationService.HasActiveProject
                ? "Project: " + ConfigManager.GetProjectIdentity(_doc).ProjectName
                : "No active Plant 3D project";
        }
        catch
        {
            ActiveProjectText.Text = "Project information unavailable";
        }
    }

    /// <summary>
    /// Reloads report storage each time the tab is entered, so settings changed since the window
    /// opened are shown. The null check skips the call while the named controls are not yet
    /// assigned.
    /// </summary>
    private void ReportsSettingsTab_Selected(object sender, RoutedEventArgs e)
    {
        // Selection events bubble from the controls inside this tab; refresh
        // only when the Reports tab itself is selected.
        if (ReferenceEquals(e.Source, ReportsSettingsTab) && ReportLocationMode != null)
            LoadReportStorage();
    }

    /// <summary>
    /// Reads the saved settings and a text naming their source, then fills the mode, personal
    /// folder and both config paths. The combo index is taken straight from the enum value, so the
    /// combo items must stay in the same order as ReportStorageMode. On failure, the message goes
    /// to the status line, and the controls stay enabled only if the storage object was created
    /// before the error.
    /// </summary>
    private void LoadReportStorage()
    {
        _reportStorage = null;
        ReportLocationStatus.Text = "";
        try
        {
            _reportStorage = PlantReportStorage.ForDocument(_doc);
            var (settings, source) = _reportStorage.Load();
            ReportLocationMode.SelectedIndex = (int)settings.Mode;
            ReportPersonalFolder.Text = settings.PersonalFolder;
            ReportLocationSource.Text = source;
            ReportLocationConfig.Text =
                "Personal configuration: " + _reportStorage.UserSettingsPath + "\n" +
                "Shared configuration: " + (_reportStorage.SharedSettingsPath ?? "Shared Admin Folder is not configured.");
            ReportStorageControls.IsEnabled = true;
            // Called directly with a null event argument to compute the resolved-path preview for
            // the values just loaded.
            ReportLocationPreviewChanged(this, null);
        }
        catch (Exception ex)
        {
            ReportLocationSource.Text = "Report storage configuration is unavailable.";
            ReportLocationStatus.Text = ex.Message;
            ReportStorageControls.IsEnabled = _reportStorage != null;
        }
    }

    /// <summary>
    /// Builds settings from the current controls by casting the combo index back to the enum.
    /// Preview, save and shared export all use it, so all three see the same values.
    /// </summary>
    private ReportStorageSettings ReportStorageFromControls() =>
        new()
        {
            Mode = (ReportStorageMode)ReportLocationMode.SelectedIndex,
            PersonalFolder = ReportPersonalFolder.Text.Trim()
        };

    /// <summary>
    /// Shared by the mode and folder change events. The null checks skip the call while the folder
    /// box or the storage object is not yet available, which covers events raised before the
    /// constructor loads storage.
    /// </summary>
    private void ReportLocationPreviewChanged(object sender, RoutedEventArgs e)
    {
        if (ReportPersonalFolder == null || _reportStorage == null) return;
        // The folder box and the browse button are enabled only in PersonalFolder mode.
        bool personal = ReportLocationMode.SelectedIndex == (int)ReportStorageMode.PersonalFolder;
        ReportPersonalFolder.IsEnabled = personal;
        BrowseReportFolder.IsEnabled = personal;
        // Resolve can throw for an unusable combination. The exception text then replaces the
        // path, so the preview never keeps showing an older location.
        try { ReportLocationPath.Text = _reportStorage.Resolve(ReportStorageFromControls()); }
        catch (Exception ex) { ReportLocationPath.Text = ex.Message; }
    }

    private void BrowseReportFolder_Click(object sender, RoutedEventArgs e)
    {
        // Starts in the typed folder only when it exists. Otherwise the empty InitialDirectory
        // leaves the choice to the dialog.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose personal reports folder",
            InitialDirectory = Directory.Exists(ReportPersonalFolder.Text) ? ReportPersonalFolder.Text : ""
        };
        if (dialog.ShowDialog(this) == true)
            ReportPersonalFolder.Text = dialog.FolderName;
    }

    /// <summary>
    /// Saves the personal override for this project from the current controls, then reloads the
    /// section.
    /// </summary>
    private void SaveReportLocation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _reportStorage.SaveUser(ReportStorageFromControls());
            // LoadReportStorage clears ReportLocationStatus, so the confirmation must be written
            // after it or it would be wiped.
            LoadReportStorage();
            ReportLocationStatus.Text =
                "Personal report location saved for this project. Reopen Reports to use it. Existing history stays in its original folder.";
        }
        catch (Exception ex) { ReportLocationStatus.Text = ex.Message; }
    }

    /// <summary>
    /// Drops the personal override, so this user resolves the report location through the shared
    /// project settings again.
    /// </summary>
    private void FollowSharedReportLocation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _reportStorage.FollowShared();
            LoadReportStorage();
            ReportLocationStatus.Text =
                "Following shared project settings, or Related Files if none are configured. Reopen Reports to use the location.";
        }
        catch (Exception ex) { ReportLocationStatus.Text = ex.Message; }
    }

    /// <summary>
    /// Writes the current non-personal mode as the project's shared report location, after checking
    /// that a shared path exists and asking for confirmation.
    /// </summary>
    private void ExportSharedReportLocation_Click(object sender, RoutedEventArgs e)
    {
        if (_reportStorage?.SharedSettingsPath == null)
        {
            ReportLocationStatus.Text = "Configure the Shared Admin Folder first.";
            return;
        }
        // A personal folder belongs to one user, so exporting it as the shared setting is refused.
        if (ReportLocationMode.SelectedIndex == (int)ReportStorageMode.PersonalFolder)
        {
            ReportLocationStatus.Text =
                "Choose Related Files or Shared project folder before exporting shared settings.";
            return;
        }
        if (MessageBox.Show(this,
                "Save the shared report location for this project? Users without a personal override will follow it.\n\n" +
                _reportStorage.SharedSettingsPath,
                "Shared Reports Settings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // The shared project folder is prepared through ConfigManager before anything is
            // exported to the shared path. A failure there stops the export and shows its message.
            ConfigManager.EnsureSharedProjectFolder(ConfigManager.GetConfiguredSharedProjectResolution(_doc));
            _reportStorage.ExportShared(ReportStorageFromControls());
            LoadReportStorage();
            ReportLocationStatus.Text =
                "Shared project report settings saved. Personal overrides still take precedence. Reopen Reports to use the location.";
        }
        catch (Exception ex) { ReportLocationStatus.Text = ex.Message; }
    }

    /// <summary>
    /// Interactive HTML is configured per Plant project. Loading the settings
    /// automatically does not create marker files or project folders.
    /// </summary>
    private void LoadInteractiveHtmlSettings()
    {
        // Every control except the path text follows the active-project flag. The status line
        // picks one of four messages: no project, nothing saved, saved file present, or saved file
        // missing.
        var available = InteractiveHtmlNavigationService.HasActiveProject;
        InteractiveHtmlPathText.Text = InteractiveHtmlNavigationService.GetConfiguredPath();
        InteractiveHtmlPathText.IsEnabled = available;
        BrowseInteractiveHtmlButton.IsEnabled = available;
        SaveInteractiveHtmlButton.IsEnabled = available;
        InteractiveHtmlStatusText.Text = !available
            ? "Open a Plant project to configure its interactive HTML."
            : string.IsNullOrWhiteSpace(InteractiveHtmlPathText.Text)
            ? "No HTML address is saved for this project. Choose the file and click Save address."
            : File.Exists(InteractiveHtmlPathText.Text)
            ? "Saved for this project and Windows user. P&ID and 3D use this HTML."
            : "The saved HTML file is unavailable. Choose its new location and click Save address.";
    }

    private void BrowseInteractiveHtml_Click(object sender, RoutedEventArgs e)
    {
        // CheckFileExists makes the dialog reject nonexistent paths. The file name is prefilled
        // only while the current path still exists.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select exported interactive P&ID HTML",
            Filter = "Interactive HTML (*.html;*.htm)|*.html;*.htm",
            CheckFileExists = true,
            FileName = File.Exists(InteractiveHtmlPathText.Text) ? InteractiveHtmlPathText.Text : ""
        };
        if (dialog.ShowDialog(this) != true) return;

        // Choosing a file only updates the box. Nothing is stored until Save address is clicked.
        InteractiveHtmlPathText.Text = dialog.FileName;
        InteractiveHtmlStatusText.Text = "Click Save address to use this file for the current project.";
    }

    private void SaveInteractiveHtml_Click(object sender, RoutedEventArgs e)
    {
        // On success, the box is refilled from GetConfiguredPath so it shows the value the service
        // stored rather than the typed text. The status color follows the success flag in both
        // cases.
        var result = InteractiveHtmlNavigationService.SaveConfiguredPath(InteractiveHtmlPathText.Text);
        if (result.Success)
            InteractiveHtmlPathText.Text = InteractiveHtmlNavigationService.GetConfiguredPath();
        InteractiveHtmlStatusText.Text = result.Message;
        InteractiveHtmlStatusText.Foreground = new SolidColorBrush(result.Success
            ? Color.FromRgb(15, 118, 110)
            : Color.FromRgb(185, 28, 28));
    }

    /// <summary>
    /// Shows the GarmeVia connection key for the Plant browser extension.
    /// The key is generated by GarmeVia.dll, not by the extension.
    /// </summary>
    private void LoadBrowserConnection()
    {
        // Key, button state and caption are reset first. A missing or failed lookup then never
        // leaves an earlier key visible or copyable, and a previous "Copied" caption is cleared.
        BrowserConnectionKeyText.Text = "";
        CopyBrowserConnectionKeyButton.IsEnabled = false;
        CopyBrowserConnectionKeyButton.Content = "Copy key";
        try
        {
            // Reading the key must never load or create licensing state. The
            // bridge type exists only in the current GarmeVia.dll.
            var rkAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => assembly.GetName().Name
                    == ApplicationName);
            // A null anywhere in the chain, a non-string value and a blank string all lead to the
            // same message asking for the plugin to be loaded.
            if (rkAssembly?.GetType("GarmeVia.BrowserPairing", false)
                    ?.GetProperty("Key", BindingFlags.Static | BindingFlags.Public)
                    ?.GetValue(null) is not string key
                || string.IsNullOrWhiteSpace(key))
            {
                BrowserConnectionStatusText.Text =
                    "Load the latest GarmeVia plugin to connect the browser.";
                return;
            }
            BrowserConnectionKeyText.Text = key;
            CopyBrowserConnectionKeyButton.IsEnabled = true;
            // The bridge counts as running only when IsRunning returns exactly true. A missing
            // type or property shows the stopped message, while the key itself stays visible and
            // copyable.
            var running = rkAssembly?.GetType("GarmeVia.BrowserBridgeServer", false)
                ?.GetProperty("IsRunning", BindingFlags.Static | BindingFlags.Public)
                ?.GetValue(null) is true;
            BrowserConnectionStatusText.Text = running
                ? "Browser connection is ready."
                : "Browser connection is stopped. Close other Plant sessions and restart Plant 3D.";
        }
        catch
        {
            BrowserConnectionStatusText.Text =
                "The connection key could not be read. Run GARMEVIA_BROWSER_RESET in Plant 3D to create a new key.";
        }
    }

    private void CopyBrowserConnectionKey_Click(object sender, RoutedEventArgs e)
    {
        // The key is read again before copying, so the clipboard gets the current key even if it
        // changed since the last activation. A failed read disables the button and stops here.
        LoadBrowserConnection();
        if (!CopyBrowserConnectionKeyButton.IsEnabled) return;

        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard. The failure is
            // reported with a manual-copy hint instead of being propagated.
            Clipboard.SetText(BrowserConnectionKeyText.Text);
            CopyBrowserConnectionKeyButton.Content = "Copied";
            BrowserConnectionStatusText.Text =
                "Paste the key in the ACC Bridge extension and click Pair.";
        }
        catch
        {
            BrowserConnectionStatusText.Text =
                "Clipboard unavailable. Select the key above and copy it manually.";
        }
    }

    // ── Navigation ────────────────────────────────────────────────────

    private void LoadExternalLinkSettings()
    {
        // Loads the effective settings and the property catalog, then fills every navigation
        // control while the loading flag suppresses the handlers. The finally block clears the
        // flag even if a step throws; otherwise every later edit would be ignored.
        var settings = ExternalLinkNavigationSettingsStore.Load();
        _loadingExternalLinkSettings = true;
        try
        {
            ExternalLinkEnabledCheck.IsChecked = settings.Enabled;
            ExternalLinkMenuTextBox.Text = settings.MenuText;
            ExternalLinkBaseUrlTextBox.Text = settings.BaseUrl;
            ExternalLinkPropertySearchBox.Text = "";

            _externalLinkPropertyCatalog.Clear();
            _externalLinkPropertyCatalog.AddRange(ExternalLinkPropertyCatalog.Build());
            // The saved property name is matched against the catalog ignoring case.
            var currentProperty = _externalLinkPropertyCatalog.FirstOrDefault(option =>
                string.Equals(option.PropertyName, settings.PropertyName, StringComparison.OrdinalIgnoreCase));
            // A saved property that is not in the active project's catalog is kept as an
            // unavailable entry at the top, so the existing choice is still shown rather than
            // silently dropped. For example, a saved name " Tag " that the catalog lacks becomes
            // an option named "Tag" with scope "Unavailable".
            if (currentProperty == null && !string.IsNullOrWhiteSpace(settings.PropertyName))
            {
                currentProperty = new ExternalLinkPropertyOption
                {
                    PropertyName = settings.PropertyName.Trim(),
                    ScopeText = "Unavailable",
                    IsAvailable = false
                };
                _externalLinkPropertyCatalog.Insert(0, currentProperty);
            }
            // The search box was just emptied, so this shows the whole catalog and selects the
            // saved property.
            ApplyExternalLinkPropertyFilter(currentProperty?.PropertyName);

            ExternalLinkUserSettingsPathText.Text = ExternalLinkNavigationSettingsStore.UserSettingsPath;
            var sharedPath = ExternalLinkNavigationSettingsStore.SharedSettingsPath;
            ExternalLinkSharedSettingsPathText.Text = string.IsNullOrWhiteSpace(sharedPath)
                ? "Shared Admin Folder is not configured."
                : sharedPath;
            // Source text follows precedence: a personal override wins, then the shared
            // configuration, then the built-in defaults.
            ExternalLinkSourceText.Text = ExternalLinkNavigationSettingsStore.HasUserOverride
                ? "Personal settings are active. Remove the personal override to follow the shared administrator configuration."
                : ExternalLinkNavigationSettingsStore.HasSharedConfiguration
                    ? "The shared administrator configuration is active across projects."
                    : "No saved configuration is active; the defaults are shown.";
            // The preview uses the loaded settings directly, because the handlers that normally
            // rebuild it from the controls are suppressed during loading.
            UpdateExternalLinkPreview(settings);
        }
        finally
        {
            _loadingExternalLinkSettings = false;
        }
    }

    /// <summary>
    /// Reapplies the filter while keeping the current selection by name. The drop-down opens only
    /// when search text is present and at least one option matches.
    /// </summary>
    private void ExternalLinkPropertySearchBox_TextChanged(
        object sender,
        System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_loadingExternalLinkSettings) return;

        var selectedProperty = ExternalLinkPropertyCombo.SelectedItem
            as ExternalLinkPropertyOption;
        ApplyExternalLinkPropertyFilter(selectedProperty?.PropertyName);
        if (!string.IsNullOrWhiteSpace(ExternalLinkPropertySearchBox.Text)
            && ExternalLinkPropertyCombo.Items.Count > 0)
        {
            ExternalLinkPropertyCombo.IsDropDownOpen = true;
        }
    }

    /// <summary>
    /// Rebuilds settings from the controls on each selection change, so the URL preview follows the
    /// chosen property. It is skipped during loading to avoid previews from half-filled controls.
    /// </summary>
    private void ExternalLinkPropertyCombo_SelectionChanged(
        object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_loadingExternalLinkSettings)
            UpdateExternalLinkPreview(BuildExternalLinkSettingsFromControls());
    }

    /// <summary>
    /// Filters the full catalog with each option's Matches method and reselects the given name,
    /// ignoring case. If that property is filtered out, SelectedItem becomes null and saving will
    /// ask for a selection. The count line reads, for example, "3 of 40 properties shown" when
    /// three of forty options match.
    /// </summary>
    private void ApplyExternalLinkPropertyFilter(string selectedPropertyName = null)
    {
        // A null search text is treated as an empty filter.
        var filter = ExternalLinkPropertySearchBox.Text ?? "";
        var filteredProperties = _externalLinkPropertyCatalog
            .Where(option => option.Matches(filter))
            .ToList();
        ExternalLinkPropertyCombo.ItemsSource = filteredProperties;
        ExternalLinkPropertyCombo.SelectedItem = filteredProperties.FirstOrDefault(option =>
            string.Equals(option.PropertyName, selectedPropertyName, StringComparison.OrdinalIgnoreCase));

        ExternalLinkPropertyCountText.Text = _externalLinkPropertyCatalog.Count == 0
            ? "No selectable Plant 3D or P&ID properties were found in the active project."
            : $"{filteredProperties.Count} of {_externalLinkPropertyCatalog.Count} properties shown. Select one from the list.";
    }

    /// <summary>
    /// Text fields are trimmed, and an empty PropertyName stands for no selection in the combo.
    /// </summary>
    private ExternalLinkNavigationSettings BuildExternalLinkSettingsFromControls()
    {
        var selectedProperty = ExternalLinkPropertyCombo.SelectedItem
            as ExternalLinkPropertyOption;
        return new ExternalLinkNavigationSettings
        {
            Enabled = ExternalLinkEnabledCheck.IsChecked == true,
            MenuText = ExternalLinkMenuTextBox.Text.Trim(),
            BaseUrl = ExternalLinkBaseUrlTextBox.Text.Trim(),
            PropertyName = selectedProperty?.PropertyName ?? ""
        };
    }

    /// <summary>
    /// Disabled settings are accepted without any checks, so the feature can be turned off with an
    /// incomplete form. When enabled, a selected option is required before contract validation
    /// runs. On a validation failure, the preview is also refreshed so it shows the reason next to
    /// the error.
    /// </summary>
    private bool TryBuildValidExternalLinkSettings(out ExternalLinkNavigationSettings settings)
    {
        settings = BuildExternalLinkSettingsFromControls();
        if (!settings.Enabled) return true;
        if (ExternalLinkPropertyCombo.SelectedItem is not ExternalLinkPropertyOption)
        {
            ShowExternalLinkError("Select a property from the searchable list.");
            return false;
        }
        if (!ExternalLinkNavigationContract.TryValidate(settings, out var validationMessage))
        {
            ShowExternalLinkError(validationMessage);
            UpdateExternalLinkPreview(settings);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes a status message in the error color. Used by validation and by the export and remove
    /// paths.
    /// </summary>
    private void ShowExternalLinkError(string message)
    {
        ExternalLinkStatusText.Text = message;
        ExternalLinkStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
    }

    /// <summary>
    /// Saves a personal override, then sets the source text directly instead of reloading. The
    /// property list and search text therefore stay as the user left them.
    /// </summary>
    private void SaveExternalLinkSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBuildValidExternalLinkSettings(out var settings)) return;
        try
        {
            ExternalLinkNavigationSettingsStore.SaveUser(settings);
            ExternalLinkStatusText.Text = settings.Enabled
                ? "Personal external link settings were saved. The context-menu command is ready in Plant 3D and P&ID."
                : "Personal external link settings were saved. The context-menu command is disabled.";
            ExternalLinkStatusText.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
            ExternalLinkSourceText.Text = "Personal settings are active. Remove the personal override to follow the shared administrator configuration.";
            UpdateExternalLinkPreview(settings);
        }
        catch (Exception ex)
        {
            ExternalLinkStatusText.Text = "Could not save the external link settings: " + ex.Message;
            ExternalLinkStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
        }
    }

    /// <summary>
    /// Validates first, then requires a shared settings path from the store. That path is empty
    /// until the Shared Admin Folder is set.
    /// </summary>
    private void ExportSharedExternalLinkSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBuildValidExternalLinkSettings(out var settings)) return;

        var sharedPath = ExternalLinkNavigationSettingsStore.SharedSettingsPath;
        if (string.IsNullOrWhiteSpace(sharedPath))
        {
            ShowExternalLinkError("Set the Shared Admin Folder before exporting a shared configuration.");
            return;
        }

        // The prompt says Replace when the shared file already exists and Create otherwise,
        // because confirming overwrites any existing file.
        var actionText = File.Exists(sharedPath) ? "Replace" : "Create";
        if (MessageBox.Show(
                this,
                actionText + " the shared external link configuration?\n\n" +
                sharedPath +
                "\n\nThis affects users without a personal override across all projects.",
                "Export Shared Configuration",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            ExternalLinkNavigationSettingsStore.ExportShared(settings, sharedPath);
            ExternalLinkSharedSettingsPathText.Text = sharedPath;
            ExternalLinkStatusText.Text = "The shared external link configuration was exported. Users without a personal override will use it across projects.";
            ExternalLinkStatusText.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
        }
        catch (Exception ex)
        {
            ShowExternalLinkError("Could not export the shared external link settings: " + ex.Message);
        }
    }

    /// <summary>
    /// When no override exists, this only reports it. Otherwise, after confirmation, it deletes the
    /// override and reloads, so the controls show the shared or default settings now in effect.
    /// </summary>
    private void RemovePersonalExternalLinkSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!ExternalLinkNavigationSettingsStore.HasUserOverride)
        {
            ExternalLinkStatusText.Text = "There is no personal external link override to remove.";
            ExternalLinkStatusText.Foreground = new SolidColorBrush(Color.FromRgb(93, 107, 122));
            return;
        }
        if (MessageBox.Show(
                this,
                "Remove your personal external link settings?\n\nThe shared administrator configuration will become active when one is available.",
                "Remove Personal Override",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            ExternalLinkNavigationSettingsStore.DeleteUserOverride();
            // LoadExternalLinkSettings leaves the status line alone, so the message written after
            // it is the one that remains.
            LoadExternalLinkSettings();
            ExternalLinkStatusText.Text = ExternalLinkNavigationSettingsStore.HasSharedConfiguration
                ? "The personal override was removed. The shared administrator configuration is now active."
                : "The personal override was removed. No shared configuration is available.";
            ExternalLinkStatusText.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
        }
        catch (Exception ex)
        {
            ShowExternalLinkError("Could not remove the personal external link settings: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-reads the stored settings and discards any unsaved edits in the controls.
    /// </summary>
    private void ReloadExternalLinkSettings_Click(object sender, RoutedEventArgs e)
    {
        LoadExternalLinkSettings();
        ExternalLinkStatusText.Text = "External link settings were reloaded.";
        ExternalLinkStatusText.Foreground = new SolidColorBrush(Color.FromRgb(93, 107, 122));
    }
    /// <summary>
    /// Builds a sample URL with the fixed value "220009" in place of a property value. The preview
    /// shows the absolute URL on success, or the contract's message when the base URL cannot
    /// produce one.
    /// </summary>
    private void UpdateExternalLinkPreview(ExternalLinkNavigationSettings settings)
    {
        ExternalLinkPreviewText.Text = ExternalLinkNavigationContract.TryBuildUrl(
            settings.BaseUrl,
            "220009",
            out var url,
            out var message)
            ? url.AbsoluteUri
            : message;
    }

    /// <summary>
    /// Shows the shared drawing list folder and the number of shared configurations in the catalog.
    /// The count is taken when the window loads and again after the configure command returns.
    /// </summary>
    private void LoadDrawingListConfiguration()
    {
        var root = Plant3DDrawingList.Config.DrawingListProfileStore.GetSharedFolder();
        DrawingListSharedFolderText.Text = string.IsNullOrWhiteSpace(root)
            ? "Shared Admin Folder is not configured."
            : root;
        var profileCount = Plant3DDrawingList.Config.DrawingListProfileStore.LoadCatalog().Count;
        DrawingListConfigStatusText.Text = profileCount == 0
            ? "No shared Drawing List configurations were found. The ribbon menu remains empty until a configuration is saved here."
            : $"{profileCount} shared Drawing List configuration(s) available in the ribbon menu.";
    }

    /// <summary>
    /// Reports which revision configuration applies. A personal file, found by existence, is
    /// reported as active over the shared administrator one, which gives four possible messages.
    /// </summary>
    private void LoadRevisionConfiguration()
    {
        var userPath = RevisionConfigStore.GetUserPath(_doc);
        var sharedPath = RevisionConfigStore.GetSharedPath(_doc);
        var userExists = File.Exists(userPath);
        var sharedExists = RevisionConfigStore.HasAdminConfiguration(_doc);
        RevisionUserConfigPathText.Text = userPath;
        RevisionSharedConfigPathText.Text = sharedPath;
        RevisionConfigStatusText.Text = userExists
            ? sharedExists
                ? "The personal revision configuration is active on this computer for local testing. A shared administrator configuration is also available."
                : "The personal revision configuration is active on this computer. No shared administrator configuration was found."
            : sharedExists
                ? "The shared administrator revision configuration is active."
                : "Revision Manager has not been configured yet.";
    }

    /// <summary>
    /// Fills the overview tab. The warning, key and deactivate elements are collapsed first, so a
    /// call after activation or deactivation starts from a clean state. An invalid license shows
    /// the key entry panel; a valid one shows the deactivate panel, plus the buy button for trials.
    /// Any exception during validation becomes an "Unknown" status with the key panel visible.
    /// </summary>
    private void LoadOverview()
    {
        SoftwareVersionText.Text = GetSoftwareVersion();
        MachineIdText.Text = HardwareIdProvider.GetMachineId();
        LicenseWarningLabel.Visibility = Visibility.Collapsed;
        LicenseWarningText.Visibility = Visibility.Collapsed;
        LicenseWarningText.Text = "";
        LicenseKeyPanel.Visibility = Visibility.Collapsed;
        DeactivatePanel.Visibility = Visibility.Collapsed;
        BuyLicenseButton.Visibility = Visibility.Collapsed;

        try
        {
            var info = ValidateLicense();
            if (!info.IsValid)
            {
                LicenseStatusText.Text = FormatInactiveStatus(info);
                ApplyLicenseStatusBadge(LicenseBadgeState.Error);
                LicenseCustomerText.Text = "-";
                LicenseExpiresText.Text = "-";
                LicenseKeyPanel.Visibility = Visibility.Visible;
                return;
            }

            // Trial is matched ignoring case, perpetual must be exactly lowercase, and any other
            // valid type shows Active.
            LicenseStatusText.Text = string.Equals(info.LicenseType, "trial", StringComparison.OrdinalIgnoreCase)
                ? FormatTrialStatus(info.ExpiresAtUtc)
                : info.LicenseType == "perpetual"
                    ? "Perpetual - " + info.Plant3DScopeDescription
                    : "Active";
            ApplyLicenseStatusBadge(GetActiveBadgeState(info.ExpiresAtUtc));
            LicenseCustomerText.Text = info.CustomerName ?? "-";
            // Expiry is shown in UTC. A null expiry means the license does not expire and reads
            // "Never".
            LicenseExpiresText.Text = info.ExpiresAtUtc?.ToString("yyyy-MM-dd HH:mm 'UTC'") ?? "Never";

            if (!string.IsNullOrWhiteSpace(info.Warning))
            {
                LicenseWarningLabel.Visibility = Visibility.Visible;
                LicenseWarningText.Visibility = Visibility.Visible;
                LicenseWarningText.Text = info.Warning!;
            }

            LicenseKeyPanel.Visibility = Visibility.Collapsed;
            DeactivatePanel.Visibility = Visibility.Visible;
            BuyLicenseButton.Visibility = string.Equals(info.LicenseType, "trial", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            LicenseStatusText.Text = "Unknown - " + ex.Message;
            ApplyLicenseStatusBadge(LicenseBadgeState.Error);
            LicenseCustomerText.Text = "-";
            LicenseExpiresText.Text = "-";
            LicenseKeyPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// A null expiry counts as Active. Otherwise the badge turns ExpiringSoon when 30 days or fewer
    /// remain: 20.5 days left gives ExpiringSoon and 45 days gives Active. An expiry already past
    /// gives a negative span, which is also ExpiringSoon.
    /// </summary>
    private static LicenseBadgeState GetActiveBadgeState(DateTimeOffset? expiresAtUtc)
    {
        if (expiresAtUtc is not { } expiry)
            return LicenseBadgeState.Active;
        return (expiry - DateTimeOffset.UtcNow).TotalDays <= 30
            ? LicenseBadgeState.ExpiringSoon
            : LicenseBadgeState.Active;
    }

    /// <summary>
    /// Rounds the remaining days up and clamps at zero. With 36 hours left, 1.5 days rounds to 2
    /// and reads "Trial - 2 days remaining". With 20 hours left it rounds to 1 and reads "1 day". A
    /// past expiry clamps to "0 days".
    /// </summary>
    private static string FormatTrialStatus(DateTimeOffset? expiresAtUtc)
    {
        if (expiresAtUtc is not { } expiry) return "Trial";
        var days = Math.Max(
            0,
            (int)Math.Ceiling((expiry - DateTimeOffset.UtcNow).TotalDays));
        return $"Trial - {days} day{(days == 1 ? "" : "s")} remaining";
    }

    /// <summary>
    /// Error is the default branch, so any state other than Active and ExpiringSoon gets the error
    /// colors.
    /// </summary>
    private void ApplyLicenseStatusBadge(LicenseBadgeState state)
    {
        switch (state)
        {
            case LicenseBadgeState.Active:
                LicenseStatusBadge.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                LicenseStatusBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172));
                LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(20, 83, 45));
                break;
            case LicenseBadgeState.ExpiringSoon:
                LicenseStatusBadge.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                LicenseStatusBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 211, 77));
                LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(120, 53, 15));
                break;
            default:
                LicenseStatusBadge.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                LicenseStatusBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165));
                LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(127, 29, 29));
                break;
        }
    }

    private static string GetSoftwareVersion()
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, ApplicationName, StringComparison.OrdinalIgnoreCase));
        var version = assembly?.GetName().Version ?? Assembly.GetExecutingAssembly().GetName().Version;
        return version?.ToString(3) ?? "—";
    }

    /// <summary>
    /// Selects one of the three color sets in ApplyLicenseStatusBadge.
    /// </summary>
    private enum LicenseBadgeState
    {
        Active,
        ExpiringSoon,
        Error
    }

    /// <summary>
    /// Builds a new license service for each direct check or deactivation. The machine fingerprint,
    /// fingerprint candidates and machine name are passed as delegates. LicensingOptions is loaded
    /// once for each policy id.
    /// </summary>
    private static KeygenLicenseService CreateLicenseService() =>
        new(
            KeygenAccountId,
            new LicenseKeyStore(ApplicationName),
            new KeygenValidationCache(ApplicationName),
            fingerprintProvider: HardwareIdProvider.GetMachineId,
            machineNameProvider: () => Environment.MachineName,
            fingerprintCandidatesProvider: HardwareIdProvider.GetMachineIds,
            trialPolicyId: LicensingOptions.Load().TrialPolicyId,
            paidPolicyId: LicensingOptions.Load().PaidPolicyId);

    /// <summary>
    /// Only ValidateLicenseDirect can throw to the caller, because the toolkit lookup catches
    /// everything and returns null.
    /// </summary>
    private static LicenseValidationResult ValidateLicense()
    {
        var toolkitResult = ValidateLicenseFromToolkit();
        // The toolkit result is preferred. The direct Keygen check runs only when GarmeVia.dll is
        // not loaded or its call fails or returns a non-result.
        return toolkitResult ?? ValidateLicenseDirect();
    }

    /// <summary>
    /// Validates without forcing an online check, then hands the result to the toolkit's cache so
    /// the toolkit and this window agree afterwards.
    /// </summary>
    private static LicenseValidationResult ValidateLicenseDirect()
    {
        var result = CreateLicenseService().ValidateCurrent(forceOnline: false);
        CacheToolkitLicenseResult(result);
        return result;
    }

    /// <summary>
    /// When GarmeVia.dll is loaded (always the case while a Plant session is running),
    /// use ToolkitLicense so the toolkit's cached license cannot disagree with this window.
    /// </summary>
    private static LicenseValidationResult? ValidateLicenseFromToolkit()
    {
        try
        {
            // Searches every loaded assembly for the type and takes the first match. The method is
            // invoked as a parameterless static method, and any result that is not a
            // LicenseValidationResult becomes null.
            var rkType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("GarmeVia.ToolkitLicense", false))
                .FirstOrDefault(t => t is not null);
            var method = rkType?.GetMethod("ValidateCurrent", BindingFlags.Public | BindingFlags.Static);
            return method?.Invoke(null, null) as LicenseValidationResult;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the error text when present. An error containing "expired" in any case is labelled
    /// Expired; everything else, including a missing error, is labelled Not active.
    /// </summary>
    private static string FormatInactiveStatus(LicenseValidationResult info)
    {
        var message = info.Error ?? "License is not active.";
        if (info.Error?.Contains("expired", StringComparison.OrdinalIgnoreCase) == true)
            return "Expired - " + message;

        return "Not active - " + message;
    }


    // ── Config list ───────────────────────────────────────────────────

    private void LoadConfigList()
    {
        // Rebuilds both lists from scratch. Project entries cover the effective and per-user Data
        // Bridge files, the shared drawing-frame file when a shared root is configured, and the
        // connector flow-direction file when it exists. The user list always holds all eleven
        // per-feature files, present or not, so a missing one can still be created by import.
        // Clearing drops any selection, so the detail panel is reset at the end.
        ProjectConfigList.Items.Clear();
        UserConfigList.Items.Clear();

        // Project master config
        ProjectConfigList.Items.Add(CreateConfigFileInfo(
            "Plant3DDataBridge.json", GetDataBridgeConfigPath(), ConfigFileGroup.Project));

        ProjectConfigList.Items.Add(CreateConfigFileInfo(
            "Plant3DDataBridge.user.json", ConfigManager.GetUserConfigPath(_doc), ConfigFileGroup.Project));

        var drawingFrameConfigPath = DrawingFrameTemplateConfigStore.SharedConfigPath;
        if (!string.IsNullOrWhiteSpace(drawingFrameConfigPath))
        {
            ProjectConfigList.Items.Add(CreateConfigFileInfo(
                "Plant3DUtilities.json", drawingFrameConfigPath, ConfigFileGroup.Project));
        }

        // PID Connector Helper — project custom plugin
        var connectorProjectPath = GetProjectCustomPluginPath("PIDConnectorHelper.flowdir.json");
        // Added only when the file exists, unlike the user entries.
        if (File.Exists(connectorProjectPath))
            ProjectConfigList.Items.Add(CreateConfigFileInfo(
                "Custom plugins\\PIDConnectorHelper.flowdir.json", connectorProjectPath, ConfigFileGroup.Project));

        // Optional per-plant-user overrides
        AddUserConfig("AssigntagExtended.json");
        AddUserConfig("AssigntagExtended.user.json");
        AddUserConfig("Plant3DQuickEdit.json");
        AddUserConfig("Plant3DQuickEdit.user.json");
        AddUserConfig("Plant3DDataManager.json");
        AddUserConfig("Plant3DDataManager.user.json");
        AddUserConfig("PIDConnectorHelper.json");
        AddUserConfig("PIDConnectorHelper.user.json");
        AddUserConfig("Plant3DRevisionManager.json");
        AddUserConfig("Plant3DRevisionManager.user.json");
        AddUserConfig("Plant3DUtilities.user.json");

        ApplySelectedConfigEditState(null);
    }

    /// <summary>
    /// Every user entry sits directly in the roaming application data folder for ApplicationName.
    /// </summary>
    private void AddUserConfig(string fileName) =>
        UserConfigList.Items.Add(CreateConfigFileInfo(
            fileName, Path.Combine(GetUserConfigFolder(), fileName), ConfigFileGroup.User));

    /// <summary>
    /// Exists and IsReadOnly are captured once, when the list loads. They go stale if the file
    /// changes while the window is open, which is why IsConfigReadOnly checks the disk again.
    /// </summary>
    private static ConfigFileInfo CreateConfigFileInfo(string name, string fullPath, ConfigFileGroup group) =>
        new()
        {
            Name = name,
            FullPath = fullPath,
            Group = group,
            Exists = File.Exists(fullPath),
            IsReadOnly = IsPathReadOnly(fullPath)
        };

    /// <summary>
    /// Keeps a single selection across the two lists by clearing the other list when an item is
    /// picked. A null result from GetSelectedConfig leaves the detail panel as it is.
    /// </summary>
    private void ConfigList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (sender == ProjectConfigList && ProjectConfigList.SelectedItem != null)
            UserConfigList.SelectedItem = null;
        else if (sender == UserConfigList && UserConfigList.SelectedItem != null)
            ProjectConfigList.SelectedItem = null;

        var info = GetSelectedConfig();
        if (info == null) return;

        ApplySelectedConfigEditState(info);
    }


    private void ToggleConfigHelp_Click(object sender, RoutedEventArgs e)
    {
        ConfigHelpPanel.Visibility = ConfigHelpPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Remembers the selected path, rebuilds the lists and reselects by path. The rebuilt lists
    /// hold new ConfigFileInfo objects, so the old item reference cannot be reused.
    /// </summary>
    private void RefreshConfigs_Click(object sender, RoutedEventArgs e)
    {
        var selectedPath = GetSelectedConfig()?.FullPath;
        LoadConfigList();
        if (selectedPath != null) SelectConfig(selectedPath);
    }

    // ── Views Storage ─────────────────────────────────────────────────
    private void LoadViewsStorageFolder()
    {
        // Shows the views folder and whether it came from the pointer file, then refreshes the
        // shared admin display, which reads a separate pointer.
        var location = GetCurrentViewsLocation();
        ViewsFolderText.Text = location.Folder;
        ViewsFolderStatusText.Text = location.IsDefault ? "(default location)" : "(custom location)";
        LoadSharedAdminFolder();
    }

    /// <summary>
    /// Fills the four block name boxes from the personal configuration and describes both
    /// configuration paths and the shared template folders. The status line joins two to four
    /// sentences. They give the personal file state and the shared file state, plus, only when the
    /// shared file exists, each category's template count or catalog error.
    /// </summary>
    private void LoadTemplateConfiguration()
    {
        var config = DrawingFrameTemplateConfigStore.LoadUser();
        PidPrimaryBlockBox.Text = config.DrawingFrameTemplates.PnId.PrimaryBlockName;
        PidSecondaryBlockBox.Text = config.DrawingFrameTemplates.PnId.SecondaryBlockName;
        OrthoPrimaryBlockBox.Text = config.DrawingFrameTemplates.Ortho.PrimaryBlockName;
        OrthoSecondaryBlockBox.Text = config.DrawingFrameTemplates.Ortho.SecondaryBlockName;
        TemplateUserConfigPathText.Text = DrawingFrameTemplateConfigStore.UserConfigPath;

        var sharedRoot = DrawingFrameTemplateConfigStore.TryGetSharedRoot();
        var sharedPath = DrawingFrameTemplateConfigStore.SharedConfigPath;
        TemplateSharedConfigPathText.Text = sharedPath ?? "Shared Admin Folder is not configured.";
        TemplateFoldersText.Text = sharedRoot == null
            ? "Shared Admin Folder is not configured."
            : "P&ID:  " + Path.Combine(sharedRoot, "Templates", "PID") + "\n" +
              "Ortho:  " + Path.Combine(sharedRoot, "Templates", "Ortho");

        var status = new List<string>();
        status.Add(File.Exists(DrawingFrameTemplateConfigStore.UserConfigPath)
            ? "Personal configuration is ready for editing/export."
            : "Personal configuration has not been saved yet.");
        status.Add(sharedPath != null && File.Exists(sharedPath)
            ? "Shared configuration found. The ribbon reads this file."
            : "Shared configuration not found. Copy the personal JSON to the shared Admin folder when it is ready.");
        if (sharedPath != null && File.Exists(sharedPath))
        {
            var pnIdTemplates = DrawingFrameTemplateConfigStore.GetSharedCatalog(PlantDrawingCategory.PnId);
            var orthoTemplates = DrawingFrameTemplateConfigStore.GetSharedCatalog(PlantDrawingCategory.Ortho);
            // Counts use the n0 format, so 1200 templates show as 1,200 under an English culture.
            status.Add(pnIdTemplates.IsAvailable
                ? $"P&ID: {pnIdTemplates.Templates.Count:n0} template(s)."
                : "P&ID: " + pnIdTemplates.Error);
            status.Add(orthoTemplates.IsAvailable
                ? $"Ortho: {orthoTemplates.Templates.Count:n0} template(s)."
                : "Ortho: " + orthoTemplates.Error);
        }
        TemplateConfigStatusText.Text = string.Join(" ", status);
    }

    /// <summary>
    /// Builds the whole configuration from the four boxes, trimming each value and turning null
    /// text into an empty string.
    /// </summary>
    private void SaveTemplateConfig_Click(object sender, RoutedEventArgs e)
    {
        var config = new Plant3DUtilitiesConfig
        {
            DrawingFrameTemplates = new DrawingFrameTemplatesConfig
            {
                PnId = new DrawingFrameTemplateScopeConfig
                {
                    PrimaryBlockName = PidPrimaryBlockBox.Text?.Trim() ?? "",
                    SecondaryBlockName = PidSecondaryBlockBox.Text?.Trim() ?? ""
                },
                Ortho = new DrawingFrameTemplateScopeConfig
                {
                    PrimaryBlockName = OrthoPrimaryBlockBox.Text?.Trim() ?? "",
                    SecondaryBlockName = OrthoSecondaryBlockBox.Text?.Trim() ?? ""
                }
            }
        };

        // Saving is refused when neither scope yields any block names.
        if (config.DrawingFrameTemplates.PnId.BlockNames().Count == 0 &&
            config.DrawingFrameTemplates.Ortho.BlockNames().Count == 0)
        {
            MessageBox.Show("Configure at least one primary block name before saving.",
                "Drawing Frame Templates", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // After saving, the template view, the config list and the ribbon are refreshed, so
            // each shows the newly written file.
            DrawingFrameTemplateConfigStore.SaveUser(config);
            LoadTemplateConfiguration();
            LoadConfigList();
            RefreshToolkitRibbon();
            MessageBox.Show(
                "Personal configuration saved to:\n" + DrawingFrameTemplateConfigStore.UserConfigPath +
                "\n\nCopy this file to the shared Admin folder as Plant3DUtilities.json when it is ready for users.",
                "Drawing Frame Templates", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save the personal configuration:\n" + ex.Message,
                "Drawing Frame Templates", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ReloadTemplateConfig_Click(object sender, RoutedEventArgs e)
    {
        LoadTemplateConfiguration();
        LoadConfigList();
        RefreshToolkitRibbon();
    }

    private void OpenTemplateUserFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenFolder(DrawingFrameTemplateConfigStore.UserConfigFolder);
    }

    /// <summary>
    /// Lists the block choices in a chosen DWG and lets the user pick one in BlockPickerDialog. The
    /// block name goes into the box named by the clicked button's Tag; a Tag matching none of the
    /// four cases leaves every box unchanged.
    /// </summary>
    private void PickTemplateBlock_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a drawing-frame template DWG",
            Filter = "AutoCAD drawings (*.dwg)|*.dwg"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var choices = BlockRedefinitionService.ListBlocks(dialog.FileName);
            if (choices.Count == 0)
            {
                MessageBox.Show(this, "No block references were found in the selected template.",
                    "Drawing Frame Templates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Cancelling the picker, or closing it with no choice, leaves the boxes untouched.
            var picker = new BlockPickerDialog(Path.GetFileName(dialog.FileName), choices) { Owner = this };
            if (picker.ShowDialog() != true || picker.SelectedChoice == null) return;

            switch ((sender as FrameworkElement)?.Tag?.ToString() ?? "")
            {
                case "PidPrimary":   PidPrimaryBlockBox.Text = picker.SelectedChoice.BlockName; break;
                case "PidSecondary": PidSecondaryBlockBox.Text = picker.SelectedChoice.BlockName; break;
                case "OrthoPrimary": OrthoPrimaryBlockBox.Text = picker.SelectedChoice.BlockName; break;
                case "OrthoSecondary": OrthoSecondaryBlockBox.Text = picker.SelectedChoice.BlockName; break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not read blocks from the selected DWG:\n" + ex.Message,
                "Drawing Frame Templates", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The shared admin pointer sits next to the other pointer files in the user config folder.
    /// </summary>
    private string GetSharedAdminLocationPath() =>
        Path.Combine(GetUserConfigFolder(), SharedAdminLocationFileName);

    /// <summary>
    /// Reads the shared admin pointer. The folder value is expanded for environment variables and
    /// made absolute, so a stored "%USERPROFILE%\Share" resolves under the current user. A missing
    /// file, a blank folder or any read or parse error yields an empty folder marked default,
    /// meaning not configured.
    /// </summary>
    private ViewsStorageLocationState GetCurrentSharedAdminLocation()
    {
        try
        {
            var locationPath = GetSharedAdminLocationPath();
            if (File.Exists(locationPath))
            {
                var location = JsonSerializer.Deserialize<ViewsStorageLocation>(File.ReadAllText(locationPath));
                if (!string.IsNullOrWhiteSpace(location?.Folder))
                    return new ViewsStorageLocationState(Path.GetFullPath(Environment.ExpandEnvironmentVariables(location.Folder)), false);
            }
        }
        catch { }

        return new ViewsStorageLocationState("", true);
    }

    /// <summary>
    /// For a configured folder, lists where each section reads from and resolves the project's
    /// shared identity. Any identity status outside the three named cases is shown as "project
    /// folder not created".
    /// </summary>
    private void LoadSharedAdminFolder()
    {
        var location = GetCurrentSharedAdminLocation();
        if (location.IsDefault)
        {
            SharedAdminFolderText.Text = "";
            SharedAdminStatusText.Text = "(not configured — local AppData only)";
            SharedAdminSubfoldersText.Text = "";
        }
        else
        {
            SharedAdminFolderText.Text = location.Folder;
            SharedAdminStatusText.Text = "(shared admin folder)";
            var resolution = ConfigManager.GetSharedProjectResolution(_doc, location.Folder);
            var identityStatus = resolution.IdentityStatus switch
            {
                SharedProjectIdentityStatus.Verified => "verified",
                SharedProjectIdentityStatus.MarkerMissing => "identity marker missing",
                SharedProjectIdentityStatus.NameCollision => "name collision — project ID suffix used",
                _ => "project folder not created"
            };
            SharedAdminSubfoldersText.Text =
                $"Admin views:  {location.Folder}\n" +
                $"Admin configs:  {Path.Combine(location.Folder, AdminConfigsSubfolder)}\\<Feature>.json\n" +
                $"P&ID templates:  {Path.Combine(location.Folder, "Templates", "PID")}\n" +
                $"Ortho templates:  {Path.Combine(location.Folder, "Templates", "Ortho")}\n" +
                $"Active project:  {resolution.Identity.ProjectName}\n" +
                $"Project identity:  {resolution.Identity.IdentityKind} / {resolution.Identity.ShortId}… ({identityStatus})\n" +
                $"Data Bridge:  {resolution.ConfigPath}";
        }
    }

    private bool IsDefaultDataBridgePath() =>
        string.Equals(GetDataBridgeConfigPath(), GetDefaultDataBridgeConfigPath(), StringComparison.OrdinalIgnoreCase);

    private string GetViewsStorageLocationPath() =>
        Path.Combine(GetUserConfigFolder(), ViewsStorageLocationFileName);

    /// <summary>
    /// Default views folder, used whenever no usable pointer exists.
    /// </summary>
    private string GetDefaultViewsFolder() =>
        Path.Combine(GetUserConfigFolder(), "SavedViews");

    private string GetCurrentViewsFolder() => GetCurrentViewsLocation().Folder;

    /// <summary>
    /// Same pointer pattern as the shared admin folder, but a missing or unreadable pointer falls
    /// back to SavedViews in the user config folder instead of an empty path.
    /// </summary>
    private ViewsStorageLocationState GetCurrentViewsLocation()
    {
        try
        {
            var locationPath = GetViewsStorageLocationPath();
            if (File.Exists(locationPath))
            {
                var location = JsonSerializer.Deserialize<ViewsStorageLocation>(File.ReadAllText(locationPath));
                if (!string.IsNullOrWhiteSpace(location?.Folder))
                    return new ViewsStorageLocationState(Path.GetFullPath(Environment.ExpandEnvironmentVariables(location.Folder)), false);
            }
        }
        catch { }

        return new ViewsStorageLocationState(GetDefaultViewsFolder(), true);
    }

    /// <summary>
    /// If reading the folder throws, the folder box is cleared and the error goes to the status
    /// line. The default test compares paths ignoring case.
    /// </summary>
    private void LoadCableTrayLibraryFolder()
    {
        try
        {
            var folder = _cableTrayLibrary.Folder;
            CableTrayLibraryFolderText.Text = folder;
            CableTrayLibraryStatusText.Text =
                string.Equals(folder, _cableTrayLibrary.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                    ? "Using the default location."
                    : "Using a custom location.";
        }
        catch (Exception ex)
        {
            CableTrayLibraryFolderText.Text = "";
            CableTrayLibraryStatusText.Text = "Could not read library location: " + ex.Message;
        }
    }

    private void OpenCableTrayLibraryFolder_Click(object sender, RoutedEventArgs e)
    {
        try { OpenFolder(_cableTrayLibrary.Folder); }
        catch (Exception ex) { ShowCableTrayLibraryLocationError(ex); }
    }

    /// <summary>
    /// Saving goes through the library object. The display reloads only on success; errors go to a
    /// message box.
    /// </summary>
    private void ChooseCableTrayLibraryLocation_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose CableTray and Support library folder",
            InitialDirectory = Directory.Exists(CableTrayLibraryFolderText.Text)
                ? CableTrayLibraryFolderText.Text
                : ""
        };
        if (!dialog.ShowDialog(this).GetValueOrDefault()) return;

        try
        {
            _cableTrayLibrary.Save(dialog.FolderName);
            LoadCableTrayLibraryFolder();
        }
        catch (Exception ex)
        {
            ShowCableTrayLibraryLocationError(ex);
        }
    }

    /// <summary>
    /// Resets through the library object and reloads the display so the default folder shows.
    /// </summary>
    private void ResetCableTrayLibraryLocation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _cableTrayLibrary.Reset();
            LoadCableTrayLibraryFolder();
        }
        catch (Exception ex)
        {
            ShowCableTrayLibraryLocationError(ex);
        }
    }

    private void ShowCableTrayLibraryLocationError(Exception ex) =>
        MessageBox.Show(
            this,
            "Could not change or open the CableTray and Support library location:\n" + ex.Message,
            "CableTray and Support Library",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

    private void OpenViewsFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenFolder(GetCurrentViewsFolder());
    }

    /// <summary>
    /// The chosen folder is made absolute and created if needed before the pointer is written. The
    /// pointer then names a folder that exists at the moment it is saved.
    /// </summary>
    private void ChooseViewsLocation_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose views storage folder",
            InitialDirectory = GetCurrentViewsFolder()
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var folder = Path.GetFullPath(dialog.FolderName);
            Directory.CreateDirectory(folder);

            var locationPath = GetViewsStorageLocationPath();
            Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
            var location = new ViewsStorageLocation { Folder = folder };
            File.WriteAllText(locationPath, JsonSerializer.Serialize(location, new JsonSerializerOptions { WriteIndented = true }));

            LoadViewsStorageFolder();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not set views storage folder:\n" + ex.Message,
                "Views Storage Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Deleting the pointer file is what restores the default. Nothing in either folder is moved or
    /// deleted.
    /// </summary>
    private void ResetViewsLocation_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Reset views storage folder to the default location?\n\nViews in the current folder are not moved.",
            "Reset Views Location",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            var locationPath = GetViewsStorageLocationPath();
            if (File.Exists(locationPath))
                File.Delete(locationPath);

            LoadViewsStorageFolder();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not reset views storage folder:\n" + ex.Message,
                "Views Storage Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens nothing when the shared admin folder is not configured, because its folder is empty
    /// then.
    /// </summary>
    private void OpenSharedAdminFolder_Click(object sender, RoutedEventArgs e)
    {
        var location = GetCurrentSharedAdminLocation();
        if (!string.IsNullOrEmpty(location.Folder))
            OpenFolder(location.Folder);
    }

    /// <summary>
    /// Copies the project identity fields as CRLF-separated lines. Errors from the identity lookup
    /// or the clipboard are reported as a warning rather than thrown.
    /// </summary>
    private void CopyProjectIdentity_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var identity = ConfigManager.GetProjectIdentity(_doc);
            Clipboard.SetText(
                $"Project: {identity.ProjectName}\r\n" +
                $"Identity kind: {identity.IdentityKind}\r\n" +
                $"Identity value: {identity.IdentityValue}\r\n" +
                $"ServerProjectId: {identity.ServerProjectId}\r\n" +
                $"LocalProjectId: {identity.LocalProjectId}\r\n" +
                $"ProjectFolderPath: {identity.ProjectFolderPath}");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not copy project identity:\n" + ex.Message,
                "Copy Project Identity", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Requires a configured shared admin folder. SetCustomConfigRoot returns the project's Data
    /// Bridge config path, which is selected in the reloaded list so its location is shown.
    /// </summary>
    private void CreateSharedProjectFolder_Click(object sender, RoutedEventArgs e)
    {
        var location = GetCurrentSharedAdminLocation();
        if (location.IsDefault || string.IsNullOrWhiteSpace(location.Folder))
        {
            MessageBox.Show("Set the Shared Admin Folder before creating this project's shared folder.",
                "Shared Project Folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var configPath = ConfigManager.SetCustomConfigRoot(_doc, location.Folder);
            LoadSharedAdminFolder();
            LoadConfigList();
            SelectConfig(configPath);
            MessageBox.Show(
                "The shared project folder and identity marker are ready.\n\n" +
                "Data Bridge configuration path:\n" + configPath +
                "\n\nNo existing configuration files were copied or migrated.",
                "Shared Project Folder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not create the shared project folder:\n" + ex.Message,
                "Shared Project Folder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Applies a new shared admin folder in a fixed order. It writes the three location pointers,
    /// creates the Admin and template subfolders, points each of five features at
    /// Admin\&lt;Feature&gt;.json, and then sets the project's config root. The config, views and
    /// external link sections are reloaded afterwards because their displayed paths can change with
    /// the shared admin folder.
    /// </summary>
    private void ChooseSharedAdminLocation_Click(object sender, RoutedEventArgs e)
    {
        var current = GetCurrentSharedAdminLocation();
        var dialog = new OpenFolderDialog
        {
            Title = "Choose shared admin folder",
            InitialDirectory = Directory.Exists(current.Folder) ? current.Folder : ""
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var folder = Path.GetFullPath(dialog.FolderName);
            Directory.CreateDirectory(folder);

            WriteLocationPointer(GetSharedAdminLocationPath(), folder);
            WriteLocationPointer(GetSharedViewsStorageLocationPath(), folder);
            WriteLocationPointer(GetSharedConfigLocationPath(), folder);

            var adminConfigsFolder = Path.Combine(folder, AdminConfigsSubfolder);
            Directory.CreateDirectory(adminConfigsFolder);
            Directory.CreateDirectory(Path.Combine(folder, "Templates", "PID"));
            Directory.CreateDirectory(Path.Combine(folder, "Templates", "Ortho"));

            // Each feature pointer may name a file that does not exist yet; only the pointer is
            // written here.
            WriteFeatureLocationPointer("AssigntagExtended.location.json", adminConfigsFolder, "AssigntagExtended.json");
            WriteFeatureLocationPointer("Plant3DQuickEdit.location.json", adminConfigsFolder, "Plant3DQuickEdit.json");
            WriteFeatureLocationPointer("Plant3DDataManager.location.json", adminConfigsFolder, "Plant3DDataManager.json");
            WriteFeatureLocationPointer("PIDConnectorHelper.location.json", adminConfigsFolder, "PIDConnectorHelper.json");
            WriteFeatureLocationPointer("Plant3DRevisionManager.location.json", adminConfigsFolder, "Plant3DRevisionManager.json");

            var configPath = ConfigManager.SetCustomConfigRoot(_doc, folder);
            LoadConfigList();
            LoadViewsStorageFolder();
            LoadExternalLinkSettings();
            SelectConfig(configPath);

            var resolution = ConfigManager.GetSharedProjectResolution(_doc, folder);
            MessageBox.Show(
                "Shared admin folder set to:\n" + folder +
                "\n\nEach section reads from:\n" +
                "  Admin views:  " + folder + "\n" +
                "  Admin configs:  " + adminConfigsFolder + "\\<Feature>.json\n" +
                "  Active project:  " + resolution.Identity.ProjectName + "\n" +
                $"  Project identity:  {resolution.Identity.IdentityKind} / {resolution.Identity.ShortId}…\n" +
                "  Data Bridge:  " + resolution.ConfigPath +
                "\n\nUser edits are saved separately to each user's personal config.",
                "Shared Admin Folder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not set shared admin folder:\n" + ex.Message,
                "Shared Admin Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Removes the three location pointers and the five feature pointers and keeps a local Data
    /// Bridge copy. It then clears the project's custom config path and reloads each affected
    /// section.
    /// </summary>
    private void ResetSharedAdminLocation_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Reset the shared admin folder?\n\nAdmin views, admin configs and Data Bridge all revert to local AppData. Files on the network are not deleted — the plugin just stops reading them.",
            "Reset Shared Admin Folder",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            TryDeleteFile(GetSharedAdminLocationPath());
            TryDeleteFile(GetSharedViewsStorageLocationPath());
            TryDeleteFile(GetSharedConfigLocationPath());
            DeleteFeatureLocationPointer("AssigntagExtended.location.json");
            DeleteFeatureLocationPointer("Plant3DQuickEdit.location.json");
            DeleteFeatureLocationPointer("Plant3DDataManager.location.json");
            DeleteFeatureLocationPointer("PIDConnectorHelper.location.json");
            DeleteFeatureLocationPointer("Plant3DRevisionManager.location.json");

            // The effective path is read before ClearCustomConfigPath runs. The copy happens only
            // when no local file exists and the effective file does, so an existing local
            // configuration is never overwritten.
            var currentConfigPath = GetDataBridgeConfigPath();
            var localConfigPath = GetDefaultDataBridgeConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(localConfigPath)!);
            if (!File.Exists(localConfigPath) && File.Exists(currentConfigPath))
                File.Copy(currentConfigPath, localConfigPath);

            ConfigManager.ClearCustomConfigPath(_doc);
            LoadConfigList();
            LoadViewsStorageFolder();
            LoadExternalLinkSettings();
            SelectConfig(localConfigPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not reset shared admin folder:\n" + ex.Message,
                "Shared Admin Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes a ViewsStorageLocation JSON object holding the folder, the same shape that
    /// GetCurrentViewsLocation and GetCurrentSharedAdminLocation read. The parent folder is created
    /// first.
    /// </summary>
    private void WriteLocationPointer(string locationPath, string folder)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
        var location = new ViewsStorageLocation { Folder = folder };
        File.WriteAllText(locationPath, JsonSerializer.Serialize(location, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Deletes only when the file is present, so resetting an already-reset location does not fail
    /// on a missing file.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Path of the pointer file used to store the shared admin folder for views.
    /// </summary>
    private string GetSharedViewsStorageLocationPath() =>
        Path.Combine(GetUserConfigFolder(), SharedViewsStorageLocationFileName);

    private string GetSharedConfigLocationPath() =>
        Path.Combine(GetUserConfigFolder(), SharedConfigLocationFileName);

    /// <summary>
    /// Writes a feature pointer holding the full path of the feature's config file inside the
    /// shared folder, for example Admin\Plant3DQuickEdit.json under the chosen root.
    /// </summary>
    private void WriteFeatureLocationPointer(string pointerFileName, string sharedFolder, string configFileName)
    {
        var pointerPath = Path.Combine(GetUserConfigFolder(), pointerFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(pointerPath)!);
        var configPath = Path.Combine(sharedFolder, configFileName);
        var pointer = new FeatureConfigLocation { ConfigPath = configPath };
        File.WriteAllText(pointerPath, JsonSerializer.Serialize(pointer, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void DeleteFeatureLocationPointer(string pointerFileName)
    {
        var pointerPath = Path.Combine(GetUserConfigFolder(), pointerFileName);
        if (File.Exists(pointerPath))
            File.Delete(pointerPath);
    }

    /// <summary>
    /// Copies the effective Data Bridge path; clipboard failures become a warning.
    /// </summary>
    private void CopyDataBridgePath_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(GetDataBridgeConfigPath());
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not copy path to clipboard:\n" + ex.Message,
                "Copy Path", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the activation dialog with the current validation result. Only a confirmed dialog
    /// reloads the overview and refreshes the ribbon.
    /// </summary>
    private void InstallLicenseKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ActivateLicenseDialog(ValidateLicense())
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
            return;

        LoadOverview();
        RefreshToolkitRibbon();
    }

    /// <summary>
    /// After confirmation, runs the async deactivation on a pool thread and blocks for its result,
    /// which keeps the awaited continuations off the UI thread's synchronization context while it
    /// waits. On success, the cached license state in both this process's guard and the toolkit is
    /// dropped before the overview reloads, so the new state is read fresh.
    /// </summary>
    private void DeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Deactivate this machine?\n\nYou can activate the license on another machine afterwards.",
                "Deactivate License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var (ok, message) = Task.Run(() => CreateLicenseService().DeactivateAsync()).GetAwaiter().GetResult();
        MessageBox.Show(
            message,
            "Deactivate License",
            MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

        if (!ok) return;

        InvalidateToolkitLicenseCaches();
        LoadOverview();
        RefreshToolkitRibbon();
    }

    /// <summary>
    /// Opens the purchase address from the licensing options through the shell. Any failure,
    /// including loading the options, falls back to a message box.
    /// </summary>
    private void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = LicensingOptions.Load().GetBuyUri().AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch
        {
            MessageBox.Show(
                "The purchase page could not be opened. Visit garmevia.com to buy GarmeVia.",
                "Buy GarmeVia",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private static void InvalidateToolkitLicenseCaches()
    {
        try
        {
            // Access tier may have tightened since the cached full license —
            // derived GarmeVia.dll copies must not serve the old tier.
            FeatureLicenseGuard.InvalidateMemoryCache();

            // Same reflection lookup as the validation path; a missing type or method makes the
            // invoke a no-op.
            var rkType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("GarmeVia.ToolkitLicense", false))
                .FirstOrDefault(t => t is not null);
            var invalidate = rkType?.GetMethod("InvalidateMemoryCaches", BindingFlags.Public | BindingFlags.Static);
            invalidate?.Invoke(null, null);
        }
        catch
        {
            // GarmeVia.dll not loaded — nothing to invalidate.
        }
    }

    /// <summary>
    /// Hands a directly validated result to the toolkit's cache through reflection. Failures are
    /// ignored, so validation still returns its result.
    /// </summary>
    private static void CacheToolkitLicenseResult(LicenseValidationResult result)
    {
        try
        {
            var rkType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("GarmeVia.ToolkitLicense", false))
                .FirstOrDefault(t => t is not null);
            var cache = rkType?.GetMethod("CacheValidationResult", BindingFlags.Public | BindingFlags.Static);
            cache?.Invoke(null, [result]);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens the folder containing the selected file. OpenFolder climbs to the nearest existing
    /// parent when that folder does not exist.
    /// </summary>
    private void OpenConfigFolder_Click(object sender, RoutedEventArgs e)
    {
        var info = GetSelectedConfig();
        if (info == null) return;
        OpenFolder(Path.GetDirectoryName(info.FullPath) ?? info.FullPath);
    }

    /// <summary>
    /// An existing file is shown in Explorer with the file selected. Otherwise its folder, or the
    /// nearest existing parent, is opened.
    /// </summary>
    private void OpenConfigFile_Click(object sender, RoutedEventArgs e)
    {
        var info = GetSelectedConfig();
        if (info == null) return;

        if (File.Exists(info.FullPath))
            OpenExplorer($"/select,\"{info.FullPath}\"");
        else
            OpenFolder(Path.GetDirectoryName(info.FullPath) ?? info.FullPath);
    }

    /// <summary>
    /// Copies an existing selected file to a path the user chooses, creating the target folder and
    /// overwriting any file already there.
    /// </summary>
    private void ExportConfig_Click(object sender, RoutedEventArgs e)
    {
        var info = GetSelectedConfig();
        if (info == null || !File.Exists(info.FullPath)) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Configuration Copy",
            FileName = Path.GetFileName(info.FullPath),
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            var target = Path.GetFullPath(dialog.FileName);
            var targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(targetDir))
                Directory.CreateDirectory(targetDir);

            File.Copy(info.FullPath, target, overwrite: true);
            MessageBox.Show("Configuration exported to:\n" + target,
                "Export Configuration", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not export configuration:\n" + ex.Message,
                "Export Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces the selected config with a chosen file. Read-only targets are refused up front and
    /// the source must parse as JSON. An existing target needs confirmation and is backed up before
    /// the copy, while a missing target is created with no prompt or backup. Afterwards the list is
    /// rebuilt and the target reselected, so its new existence state shows.
    /// </summary>
    private void ImportConfig_Click(object sender, RoutedEventArgs e)
    {
        var info = GetSelectedConfig();
        if (info == null) return;
        if (IsConfigReadOnly(info))
        {
            MessageBox.Show("This configuration file is read-only and cannot be replaced here.",
                "Import Configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Configuration",
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // Validation runs before any folder is created or any file is touched, so malformed
            // JSON aborts with nothing changed.
            ValidateJsonFile(dialog.FileName);

            var target = info.FullPath;
            var targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(targetDir))
                Directory.CreateDirectory(targetDir);

            var backupPath = "";
            if (File.Exists(target))
            {
                var confirm = MessageBox.Show(
                    "Replace this configuration?\n\n" + target + "\n\nA backup copy will be created first.",
                    "Import Configuration",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes) return;

                backupPath = CreateBackup(target);
            }

            File.Copy(dialog.FileName, target, overwrite: true);
            LoadConfigList();
            SelectConfig(target);

            var message = string.IsNullOrWhiteSpace(backupPath)
                ? "Configuration imported to:\n" + target
                : "Configuration imported to:\n" + target +
                  "\n\nBackup created:\n" + backupPath;

            MessageBox.Show(message, "Import Configuration",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not import configuration:\n" + ex.Message,
                "Import Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Opens the drawing register settings, then refreshes the ribbon once they return.
    /// </summary>
    private void OpenDrawingNames_Click(object sender, RoutedEventArgs e)
    {
        Plant3DDrawingRegister.Commands.ShowSettings();
        RefreshToolkitRibbon();
    }

    /// <summary>
    /// Only records the request and closes; this window does not open the revision configuration
    /// itself.
    /// </summary>
    private void ConfigureRevisions_Click(object sender, RoutedEventArgs e)
    {
        RevisionAction = RevisionSettingsAction.Configure;
        Close();
    }

    /// <summary>
    /// Runs the drawing list configuration, then reloads the status line so a newly saved
    /// configuration is counted.
    /// </summary>
    private void ConfigureDrawingLists_Click(object sender, RoutedEventArgs e)
    {
        Plant3DDrawingList.Commands.Configure();
        LoadDrawingListConfiguration();
        RefreshToolkitRibbon();
    }

    /// <summary>
    /// Only records the request and closes, like ConfigureRevisions_Click.
    /// </summary>
    private void OpenXRecordInspector_Click(object sender, RoutedEventArgs e)
    {
        OpenXRecordInspectorRequested = true;
        Close();
    }

    /// <summary>
    /// Returns the project list selection when present, then the user list selection, otherwise
    /// null.
    /// </summary>
    private SettingsWindow.ConfigFileInfo? GetSelectedConfig() =>
        ProjectConfigList.SelectedItem as SettingsWindow.ConfigFileInfo
        ?? UserConfigList.SelectedItem as SettingsWindow.ConfigFileInfo;

    /// <summary>
    /// With no selection, the placeholder is shown and every file action is disabled. With a
    /// selection, open and export need the file to exist, while import needs only that it is not
    /// read-only, so a missing file can be created by import.
    /// </summary>
    private void ApplySelectedConfigEditState(ConfigFileInfo? info)
    {
        var hasSelection = info != null;
        ConfigDetailPlaceholder.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        ConfigDetailPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        OpenConfigFolderButton.IsEnabled = hasSelection;

        if (info == null)
        {
            OpenConfigFileButton.IsEnabled = false;
            ExportConfigButton.IsEnabled = false;
            ImportConfigButton.IsEnabled = false;
            ConfigLocationText.Text = "";
            ConfigFolderText.Text = "";
            return;
        }

        OpenConfigFileButton.IsEnabled = info.Exists;
        ExportConfigButton.IsEnabled = info.Exists;
        ImportConfigButton.IsEnabled = !IsConfigReadOnly(info);
        ConfigLocationText.Text = info.FullPath;
        ConfigFolderText.Text = Path.GetDirectoryName(info.FullPath) ?? "";
    }

    /// <summary>
    /// Parsing throws on malformed JSON, and that is the whole check. Any well-formed document,
    /// including a bare number or string, is accepted.
    /// </summary>
    private static void ValidateJsonFile(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        _ = document.RootElement.ValueKind;
    }

    /// <summary>
    /// The backup sits next to the file with a local timestamp: a.json becomes
    /// a.json.yyyyMMdd-HHmmss.bak with the current time filled in. Overwrite is off, so a second
    /// backup of the same file within the same second throws and the import stops before anything
    /// is replaced.
    /// </summary>
    private static string CreateBackup(string path)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var backupPath = $"{path}.{stamp}.bak";
        File.Copy(path, backupPath, overwrite: false);
        return backupPath;
    }

    private static bool IsConfigReadOnly(ConfigFileInfo info) =>
        info.IsReadOnly || IsPathReadOnly(info.FullPath);

    /// <summary>
    /// Missing files and errors reading attributes both count as writable.
    /// </summary>
    private static bool IsPathReadOnly(string path)
    {
        try
        {
            return File.Exists(path)
                   && (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Selects the first item whose path matches ignoring case, searching the project list before
    /// the user list. No match leaves the selection unchanged.
    /// </summary>
    private void SelectConfig(string path)
    {
        foreach (ConfigFileInfo item in ProjectConfigList.Items)
        {
            if (!string.Equals(item.FullPath, path, StringComparison.OrdinalIgnoreCase)) continue;
            ProjectConfigList.SelectedItem = item;
            return;
        }

        foreach (ConfigFileInfo item in UserConfigList.Items)
        {
            if (!string.Equals(item.FullPath, path, StringComparison.OrdinalIgnoreCase)) continue;
            UserConfigList.SelectedItem = item;
            return;
        }
    }

    /// <summary>
    /// Roaming application data plus ApplicationName; every pointer file and user config in this
    /// window lives here.
    /// </summary>
    private string GetUserConfigFolder() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ApplicationName);

    /// <summary>
    /// Custom plugin files live under the project folder's Related Files\Custom plugins.
    /// </summary>
    private string GetProjectCustomPluginPath(string fileName) =>
        Path.Combine(ConfigManager.GetProjectFolder(_doc), "Related Files", "Custom plugins", fileName);

    private string GetDefaultDataBridgeConfigPath() =>
        ConfigManager.GetDefaultConfigPath(_doc);

    private string GetDataBridgeConfigPath() =>
        ConfigManager.GetEffectiveConfigPath(_doc);

    /// <summary>
    /// Walks up from the given path to the nearest existing folder and opens that. For C:\A\B\C
    /// where only C:\A exists, C:\A opens. When no ancestor exists, GetDirectoryName eventually
    /// returns null, the candidate becomes empty and nothing opens.
    /// </summary>
    private static void OpenFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return;

        var candidate = folder;
        while (!string.IsNullOrEmpty(candidate) && !Directory.Exists(candidate))
            candidate = Path.GetDirectoryName(candidate) ?? "";

        if (!string.IsNullOrEmpty(candidate))
            OpenExplorer($"\"{candidate}\"");
    }

    /// <summary>
    /// Errors starting Explorer are shown to the user instead of propagated, so callers need no
    /// handling of their own.
    /// </summary>
    private static void OpenExplorer(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open location:\n" + ex.Message,
                "Open Location", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Refresh the GarmeVia ribbon so license tier changes take effect immediately.</summary>
    private static void RefreshToolkitRibbon()
    {
        try
        {
            // Searches all loaded assemblies for the ribbon setup type and calls its static
            // RefreshState with no arguments. A missing type or method makes this a no-op.
            var setupType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("GarmeVia.Ribbon.RibbonSetup", throwOnError: false))
                .FirstOrDefault(type => type is not null);
            var refresh = setupType?.GetMethod("RefreshState", BindingFlags.Public | BindingFlags.Static);
            refresh?.Invoke(null, null);
        }
        catch
        {
            // Toolkit not installed in this session — nothing to refresh.
        }
    }

    // ── Supporting types ──────────────────────────────────────────────
    private sealed record ViewsStorageLocationState(string Folder, bool IsDefault);

    /// <summary>
    /// Serialized into each feature pointer file as a single ConfigPath property.
    /// </summary>
    private sealed class FeatureConfigLocation
    {
        public string ConfigPath { get; set; } = "";
    }

    private enum ConfigFileGroup { Project, User }

    /// <summary>
    /// Row model for both config lists; Group records which list a row belongs to.
    /// </summary>
    private class ConfigFileInfo
    {
        public ConfigFileGroup Group { get; set; }
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool Exists { get; set; }
        public bool IsReadOnly { get; set; }
    }

    /// <summary>
    /// Shape of the shared admin, shared views, shared config and views pointer files. Folder may
    /// contain environment variables, which are expanded when read.
    /// </summary>
    private sealed class ViewsStorageLocation
    {
        public string Folder { get; set; } = "";
    }

    /// <summary>
    /// Opens the link target with its default handler through the shell and marks the event
    /// handled, so the hyperlink does not try to navigate itself.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
