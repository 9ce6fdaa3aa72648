/*
 * Hands a browser component request over to the drawing in two phases. Queue validates the JSON
 * request, stores it with the active document in static fields and sends the internal command to
 * that document. When the command runs, Run takes the stored request, checks the license again and
 * confirms the same drawing is still active, then shows the review window built by
 * BrowserComponentReview. On acceptance it either compares the installed script with the request
 * before queuing verification, or deploys the script and may queue a test. Only one request can be
 * pending, and Run clears it before any check.
 */
using System;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DToolkit.UI;

namespace Plant3DScriptStudio.Core;

public static class BrowserComponentImport
{
    /// <summary>
    /// Used both as the command registration in Commands and as the string Queue sends, so the two
    /// always agree.
    /// </summary>
    public const string CommandName = "GARMEVIA_COMPONENT_IMPORT_INTERNAL";
    /// <summary>
    /// Set only by Queue and cleared by Run or by a failed send; while it is non-null, Queue
    /// refuses new requests.
    /// </summary>
    static StudioRequest? _pending;
    static Document? _pendingDocument;

    /// <summary>
    /// Each rejected check throws with a user-facing message, so nothing is stored unless every
    /// check passes; the returned object only reports queuing, not the final result.
    /// </summary>
    public static object Queue(string json)
    {
        if (!Commands.CheckLicense()) throw new InvalidOperationException("A valid GarmeVia license is required.");
        if (_pending is not null) throw new InvalidOperationException("Review the pending component in Plant first.");
        var request = StudioRequest.Parse(json, out var error);
        if (request is null) throw new ArgumentException(error);
        if (request.Type is not ("plant.deploy" or "plant.test" or "plant.verify"))
            throw new ArgumentException("Unsupported component action.");
        // Applies the same name rule as Deploy plus the CPV_ ban, so a bad name fails before
        // review.
        if (!CustomScriptDeployer.IsValidScriptName(request.Script) || request.Script.StartsWith("CPV_", StringComparison.Ordinal))
            throw new ArgumentException("Invalid Plant script name.");
        // This 40,000-character cap is far below Deploy's own 1,048,576 limit.
        if (request.Source == null || request.Source.Length > 40000)
            throw new ArgumentException("Component source must be supplied and at most 40,000 characters.");
        if (request.ParamDefinition == null || !ParamDefinition.IsValid(request.ParamDefinition))
            throw new ArgumentException("Invalid component parameter definition.");
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("Open a Plant 3D drawing first.");
        _pending = request;
        _pendingDocument = doc;
        // The trailing space acts as Enter. If sending throws, both fields are cleared so later
        // requests are not blocked.
        try { doc.SendStringToExecute(CommandName + " ", true, false, false); }
        catch { _pending = null; _pendingDocument = null; throw; }
        return new { ok = true, message = "Request queued. Review and accept it in Plant 3D. Final deployment/test results appear in the Plant command line." };
    }

    public static void Run()
    {
        // Both fields are read and cleared first, so a request is consumed once even when the
        // license, a drawing change or a cancelled review stops it.
        var request = _pending;
        var checkedDocument = _pendingDocument;
        _pending = null;
        _pendingDocument = null;
        if (request is null || !Commands.CheckLicense()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        // Reference equality with the document captured in Queue, so switching drawings between
        // queuing and running cancels instead of acting on another drawing.
        if (!ReferenceEquals(doc, checkedDocument))
        {
            doc.Editor.WriteMessage("\nComponent request cancelled: the active drawing changed before review.");
            return;
        }
        var settings = ScriptStudioSettingsStore.Load();
        var operation = request.Type == "plant.test" ? "Install and test in the active drawing" : request.Type == "plant.verify" ? "Verify the installed script" : "Install script";
        var target = CustomScriptDeployer.GetDeployedPath(request.Script, settings);
        var window = BrowserComponentReview.Create(operation, request.Script, Path.GetFileName(doc.Name), request.Source, target);
        // ShowModalWindow returns a nullable bool, and only an explicit true continues; the
        // license is checked a third time after the dialog closes.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, window, false) != true || !Commands.CheckLicense()) return;
        if (!ReferenceEquals(doc, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument))
        {
            doc.Editor.WriteMessage("\nComponent action cancelled: the active drawing changed.");
            return;
        }
        if (request.Type == "plant.verify")
        {
            if (target == null || !File.Exists(target))
            {
                Report(ScriptStudioOperations.Fail("plant.verifyResult", request.Script, "Install and register the script before verification."));
                return;
            }
            // Line endings are unified and both ends trimmed before an ordinal compare, so CRLF or
            // surrounding whitespace differences alone do not block verification.
            if (!string.Equals(File.ReadAllText(target).Replace("\r\n", "\n").Trim(), request.Source.Replace("\r\n", "\n").Trim(), StringComparison.Ordinal))
            {
                Report(ScriptStudioOperations.Fail("plant.verifyResult", request.Script, "The installed source differs from the web component. Install and register this version before verification."));
                return;
            }
            ScriptStudioOperations.QueueVerify(new PendingVerify(request.Script, request.ParamDefinition!, request.Preview!, doc, Report));
            return;
        }
        // Deploy reports the errors it catches as a failed result, and its message is printed
        // either way.
        var result = CustomScriptDeployer.Deploy(request.Script, request.Source, settings, request.Thumbnails);
        doc.Editor.WriteMessage("\nComponent Studio: " + result.Message);
        // A test is queued only after a successful deploy, using the written file path and the
        // normalized parameter definition.
        if (result.Ok && request.Type == "plant.test")
            ScriptStudioOperations.QueueTest(new PendingTest(request.Script, ParamDefinition.Normalize(request.ParamDefinition!), result.Path!, doc, Report));
        // Writes to the captured document's editor, so replies from a queued verify or test reach
        // the drawing that was reviewed.
        void Report(StudioReply reply) => doc.Editor.WriteMessage("\nComponent Studio: " + reply.Message);
    }
}

/// <summary>
/// Builds the review dialog in code: buttons docked at the bottom and a scrollable stack holding
/// the summary, the read-only source and the target note.
/// </summary>
static class BrowserComponentReview
{
    public static Window Create(string operation, string script, string drawing, string sourceText, string? target)
    {
        var window = new Window
        {
            Title = "GarmeVia — Component Studio", Width = 760, Height = 640, MinWidth = 520, MinHeight = 480,
            SizeToContent = SizeToContent.Manual, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanResize
        };
        ToolkitWindowTheme.Attach(window);
        var root = new System.Windows.Controls.DockPanel { Margin = new Thickness(20), LastChildFill = true };
        var actions = new System.Windows.Controls.WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var cancel = new System.Windows.Controls.Button { Name = "CancelReview", Content = "Cancel", IsCancel = true, MinWidth = 85, Margin = new Thickness(0, 0, 8, 0) };
        var accept = new System.Windows.Controls.Button { Name = "AcceptReview", Content = operation, IsDefault = true, Padding = new Thickness(12, 6, 12, 6) };
        // IsCancel lets Esc cancel and IsDefault lets Enter accept; setting DialogResult also
        // closes the modal window.
        cancel.Click += delegate { window.DialogResult = false; };
        accept.Click += delegate { window.DialogResult = true; };
        actions.Children.Add(cancel);
        actions.Children.Add(accept);
        System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(actions);
        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = $"{operation}\nScript: {script}\nDrawing: {drawing}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = $"Review the source below, then choose “{operation}” to continue.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        content.Children.Add(new System.Windows.Controls.TextBox {
            Name = "ReviewSource", Text = sourceText, IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12, Height = 240, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        });
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = $"Target: {target ?? "Plant content CustomScripts folder"}\nAn existing different script is backed up before replacement. Test inserts geometry into the drawing; verification uses a side database.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        // Horizontal scrolling is disabled so the text blocks wrap to the window width; the source
        // box keeps its own scroll bars.
        root.Children.Add(new System.Windows.Controls.ScrollViewer { Content = content, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled });
        window.Content = root;
        return window;
    }
}
