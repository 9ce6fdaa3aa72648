// Stand-in for the CAD host's API: Application (Core and the classic name), system variables, idle/quit events; no UI is shown.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
    public class SystemVariableChangingEventArgs : EventArgs
    {
        public SystemVariableChangingEventArgs(string name) { Name = name; }
        public string Name { get; }
    }
    public delegate void SystemVariableChangingEventHandler(object sender, SystemVariableChangingEventArgs e);

    public sealed class MainWindow
    {
        public IntPtr Handle => IntPtr.Zero;
        public string Text { get; set; } = "AutoCAD stand-in";
        public bool Visible { get; set; } = true;
        public System.Drawing.Point Location { get; set; }
        public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(1600, 900);
        public System.Drawing.Size DeviceIndependentSize => Size;
        public System.Drawing.Point DeviceIndependentLocation => Location;
        public System.Windows.Window? Window => null;
        public void Focus() { }
    }

    // Forwards to Core.Application, so that both names the add-in uses reach one state.
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window) => Core.Application.ShowModalWindow(owner, window);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition) => Core.Application.ShowModalWindow(owner, window, persistSizeAndPosition);
        public static void ShowModelessWindow(System.Windows.Window window) => Core.Application.ShowModelessWindow(window);
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window window) => Core.Application.ShowModelessWindow(owner, window);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => Core.Application.ShowModalDialog(form);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window? owner, System.Windows.Forms.Form form) => Core.Application.ShowModalDialog(owner, form);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window? owner, System.Windows.Forms.Form form, bool persistSizeAndPosition) => Core.Application.ShowModalDialog(owner, form, persistSizeAndPosition);
        public static void ShowModelessDialog(System.Windows.Forms.Form form) => Core.Application.ShowModelessDialog(form);
        public static MainWindow MainWindow => Core.Application.MainWindow;
        public static Version Version => Core.Application.Version;
        public static object? AcadApplication => Core.Application.AcadApplication;
        public static bool IsQuiescent => Core.Application.IsQuiescent;
        public static bool UnloadPartialMenu(string fileName) => Core.Application.LoadedMenus.Remove(fileName);
        public static void LoadPartialMenu(string fileName) => Core.Application.LoadPartialMenu(fileName);
        public static void AddMessageFilter(System.Windows.Forms.IMessageFilter filter) => Core.Application.AddMessageFilter(filter);
        public static void RemoveMessageFilter(System.Windows.Forms.IMessageFilter filter) => Core.Application.RemoveMessageFilter(filter);
        public static void UpdateScreen() { }
        public static void Quit() => Core.Application.Quit();
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static event EventHandler QuitWillStart { add => Core.Application.QuitWillStart += value; remove => Core.Application.QuitWillStart -= value; }
        public static event EventHandler BeginQuit { add => Core.Application.BeginQuit += value; remove => Core.Application.BeginQuit -= value; }
        public static event EventHandler QuitAborted { add => Core.Application.QuitAborted += value; remove => Core.Application.QuitAborted -= value; }
        public static event EventHandler EnterModal { add => Core.Application.EnterModal += value; remove => Core.Application.EnterModal -= value; }
        public static event EventHandler LeaveModal { add => Core.Application.LeaveModal += value; remove => Core.Application.LeaveModal -= value; }
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add => Core.Application.SystemVariableChanged += value; remove => Core.Application.SystemVariableChanged -= value; }
        public static event SystemVariableChangingEventHandler SystemVariableChanging { add => Core.Application.SystemVariableChanging += value; remove => Core.Application.SystemVariableChanging -= value; }
        public static event PreTranslateMessageEventHandler PreTranslateMessage { add => Core.Application.PreTranslateMessage += value; remove => Core.Application.PreTranslateMessage -= value; }
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? Invoke(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args) => Core.Application.Invoke(args);
        /// <summary>
        /// Drags data over the drawing window. The stand-in's drawing window is the only target:
        /// the drag enters it and is dropped there when the target accepts it, else it leaves.
        /// </summary>
        public static System.Windows.Forms.DragDropEffects DoDragDrop(System.Windows.Forms.Control dragSource, object data, System.Windows.Forms.DragDropEffects allowedEffects, Autodesk.AutoCAD.Windows.DropTarget target)
        {
            var e = new System.Windows.Forms.DragEventArgs(data as System.Windows.Forms.IDataObject ?? new System.Windows.Forms.DataObject(data), 0, 0, 0, allowedEffects, System.Windows.Forms.DragDropEffects.None);
            target.OnDragEnter(e);
            target.OnDragOver(e);
            if (e.Effect == System.Windows.Forms.DragDropEffects.None) { target.OnDragLeave(); return e.Effect; }
            target.OnDrop(e);
            return e.Effect;
        }
        private static readonly List<(Autodesk.AutoCAD.Runtime.RXClass Class, Autodesk.AutoCAD.Windows.ContextMenuExtension Menu)> ObjectContextMenus =
            new List<(Autodesk.AutoCAD.Runtime.RXClass, Autodesk.AutoCAD.Windows.ContextMenuExtension)>();
        public static void AddObjectContextMenuExtension(Autodesk.AutoCAD.Runtime.RXClass runtimeClass, Autodesk.AutoCAD.Windows.ContextMenuExtension menu)
        {
            if (runtimeClass == null || menu == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            ObjectContextMenus.Add((runtimeClass, menu));
        }
        public static void RemoveObjectContextMenuExtension(Autodesk.AutoCAD.Runtime.RXClass runtimeClass, Autodesk.AutoCAD.Windows.ContextMenuExtension menu) =>
            ObjectContextMenus.RemoveAll(entry => ReferenceEquals(entry.Class, runtimeClass) && ReferenceEquals(entry.Menu, menu));
        /// <summary>The same drag from a WPF palette (any drag source).</summary>
        public static System.Windows.Forms.DragDropEffects DoDragDrop(object dragSource, object data, System.Windows.Forms.DragDropEffects allowedEffects, Autodesk.AutoCAD.Windows.DropTarget target)
            => DoDragDrop((System.Windows.Forms.Control)null!, data, allowedEffects, target);
    }

    public class PreTranslateMessageEventArgs : EventArgs
    {
        public System.Windows.Interop.MSG Message { get; set; }
        public bool Handled { get; set; }
    }
    public delegate void PreTranslateMessageEventHandler(object sender, PreTranslateMessageEventArgs e);
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CMDECHO"] = (short)1, ["FILEDIA"] = (short)1, ["CMDDIA"] = (short)1, ["PICKFIRST"] = (short)1, ["TILEMODE"] = (short)1,
            ["CVPORT"] = (short)2, ["OSMODE"] = (short)4133, ["ORTHOMODE"] = (short)0, ["INSUNITS"] = (short)4, ["MEASUREMENT"] = (short)1,
            ["LUNITS"] = (short)2, ["LUPREC"] = (short)4, ["AUNITS"] = (short)0, ["ANGBASE"] = 0.0, ["ANGDIR"] = (short)0,
            ["COLORTHEME"] = (short)0, ["CLAYER"] = "0", ["CTAB"] = "Model", ["DWGNAME"] = "Drawing1.dwg", ["DWGPREFIX"] = "",
            ["DBMOD"] = (short)0, ["ACADVER"] = "25.0s (LMS Tech)", ["PROXYNOTICE"] = (short)1, ["NOMUTT"] = (short)0,
            ["SELECTIONPREVIEW"] = (short)3, ["LWDISPLAY"] = (short)0, ["TRANSPARENCYDISPLAY"] = (short)1, ["VIEWCTR"] = new Geometry.Point3d(0, 0, 0),
            ["PLANTWELDDISPLAY"] = (short)1, ["PLANTPROPMISMATCHDISPLAY"] = (short)1, ["VIEWSIZE"] = 100.0, ["SCREENSIZE"] = new Geometry.Point2d(1600, 900), ["LOCALE"] = "ENU", ["PRODUCT"] = "AutoCAD", ["SDI"] = (short)0,
            ["DEMANDLOAD"] = (short)3, ["SECURELOAD"] = (short)0, ["UCSORG"] = new Geometry.Point3d(0, 0, 0), ["WORLDUCS"] = (short)1,
            ["BACKGROUNDPLOT"] = (short)2, ["PLOTROTMODE"] = (short)2,
            ["PLANTINSULATIONDISPLAY"] = (short)1, ["PLANTINSULATIONLAYER"] = (short)0, ["PLANTINSULATIONTRANSPARENCY"] = (short)-1, ["PLANTINSULATIONCOLOR"] = (short)0,
            ["EXPERT"] = (short)0, ["QAFLAGS"] = (short)0, ["UNDOCTL"] = (short)5, ["CANNOSCALEVALUE"] = 1.0, ["PLINEWID"] = 0.0,
            ["UCSFOLLOW"] = (short)0,
            ["ROAMABLEROOTPREFIX"] = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HostStandIn", "R25.0", "enu") + System.IO.Path.DirectorySeparatorChar,
            // No main or enterprise customization file is loaded here: MENUNAME is empty, ENTERPRISEMENU ".".
            ["MENUNAME"] = "", ["ENTERPRISEMENU"] = ".",
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static MainWindow MainWindow { get; } = new MainWindow();
        public static Version Version { get; } = new Version(25, 0);
        public static object? AcadApplication => null;
        public static bool IsQuiescent => true;

        public static object GetSystemVariable(string name)
        {
            lock (Variables)
            {
                if (string.Equals(name, "DWGNAME", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument != null) return System.IO.Path.GetFileName(DocumentManager.MdiActiveDocument.Name);
                if (string.Equals(name, "DWGPREFIX", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument != null) { var d = System.IO.Path.GetDirectoryName(DocumentManager.MdiActiveDocument.Name); return string.IsNullOrEmpty(d) ? "" : d + System.IO.Path.DirectorySeparatorChar; }
                if (string.Equals(name, "TILEMODE", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument != null) return (short)(DocumentManager.MdiActiveDocument.Database.TileMode ? 1 : 0);
                if (Variables.TryGetValue(name, out var v)) return v;
                if (string.Equals(name, "CMDACTIVE", StringComparison.OrdinalIgnoreCase)) return (short)(string.IsNullOrEmpty(DocumentManager.MdiActiveDocument?.CommandInProgress) ? 0 : 1);
                if (string.Equals(name, "CPROFILE", StringComparison.OrdinalIgnoreCase)) return "<<Unnamed Profile>>";
            }
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable: " + name);
        }
        public static void SetSystemVariable(string name, object value)
        {
            SystemVariableChanging?.Invoke(null, new SystemVariableChangingEventArgs(name));
            bool changed;
            lock (Variables)
            {
                if (Variables.TryGetValue(name, out var old) && old != null && value != null && old.GetType() != value.GetType() && value is IConvertible && old is IConvertible)
                    value = Convert.ChangeType(value, old.GetType(), System.Globalization.CultureInfo.InvariantCulture);
                changed = !Equals(old, value); Variables[name] = value!;
            }
            if (string.Equals(name, "TILEMODE", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument != null) DocumentManager.MdiActiveDocument.Database.TileMode = Convert.ToInt32(value) != 0;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, changed));
        }
        public static bool TryGetSystemVariable(string name, out object? value) { lock (Variables) return Variables.TryGetValue(name, out value); }

        public static void ShowAlertDialog(string message) => HostIO.Write("** " + message + " **\n");
        private static bool? NoModalUi(object window) { HostIO.Write("[window " + window.GetType().Name + " not shown by the stand-in host]\n"); return false; }
        public static bool? ShowModalWindow(System.Windows.Window window) => NoModalUi(window);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window) => NoModalUi(window);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition) => NoModalUi(window);
        public static void ShowModelessWindow(System.Windows.Window window) => NoModalUi(window);
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window window) => NoModalUi(window);
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition) => NoModalUi(window);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) { if (ModalDialogHandler != null) return ModalDialogHandler(form); NoModalUi(form); return System.Windows.Forms.DialogResult.Cancel; }
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window? owner, System.Windows.Forms.Form form) => ShowModalDialog(form);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window? owner, System.Windows.Forms.Form form, bool persistSizeAndPosition) => ShowModalDialog(form);
        public static void ShowModelessDialog(System.Windows.Forms.Form form) => NoModalUi(form);
        public static List<string> LoadedMenus { get; } = new List<string>();
        public static void LoadPartialMenu(string fileName) => LoadedMenus.Add(fileName);
        public static void UnloadPartialMenu(string fileName) => LoadedMenus.Remove(fileName);
        public static void AddMessageFilter(System.Windows.Forms.IMessageFilter filter) { }
        public static void RemoveMessageFilter(System.Windows.Forms.IMessageFilter filter) { }
        public static void UpdateScreen() { }
        public static void Quit() { RaiseQuitWillStart(); RaiseBeginQuit(); }

        public static event EventHandler? Idle;
        public static event EventHandler? QuitWillStart;
        public static event EventHandler? BeginQuit;
        public static event EventHandler? QuitAborted;
        public static event EventHandler? EnterModal;
        public static event EventHandler? LeaveModal;
        public static event SystemVariableChangedEventHandler? SystemVariableChanged;
        public static event SystemVariableChangingEventHandler? SystemVariableChanging;
        public static event PreTranslateMessageEventHandler? PreTranslateMessage;

        // Stand-in hooks for the host program and tests.
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        public static void RaiseQuitWillStart() => QuitWillStart?.Invoke(null, EventArgs.Empty);
        public static void RaiseBeginQuit() => BeginQuit?.Invoke(null, EventArgs.Empty);

        // External (module-defined) LISP functions: the first item of the buffer names the function, the rest are its
        // arguments. The stand-in loads no modules, so the host program or a test defines them with DefineLispFunctionForHost.
        private static readonly Dictionary<string, Func<Autodesk.AutoCAD.DatabaseServices.ResultBuffer, Autodesk.AutoCAD.DatabaseServices.ResultBuffer?>> LispFunctions =
            new Dictionary<string, Func<Autodesk.AutoCAD.DatabaseServices.ResultBuffer, Autodesk.AutoCAD.DatabaseServices.ResultBuffer?>>(StringComparer.OrdinalIgnoreCase);
        public static Autodesk.AutoCAD.DatabaseServices.ResultBuffer? Invoke(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args)
        {
            var values = args?.AsArray() ?? Array.Empty<Autodesk.AutoCAD.DatabaseServices.TypedValue>();
            Func<Autodesk.AutoCAD.DatabaseServices.ResultBuffer, Autodesk.AutoCAD.DatabaseServices.ResultBuffer?>? function = null;
            if (values.Length == 0 || !(values[0].Value is string name) || !TryGetLispFunction(name, out function))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "acedInvoke failed: no such external function");
            var rest = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer();
            for (int i = 1; i < values.Length; i++) rest.Add(values[i]);
            return function!(rest);
        }
        private static bool TryGetLispFunction(string name, out Func<Autodesk.AutoCAD.DatabaseServices.ResultBuffer, Autodesk.AutoCAD.DatabaseServices.ResultBuffer?>? function)
        { lock (LispFunctions) return LispFunctions.TryGetValue(name, out function); }
        public static void DefineLispFunctionForHost(string name, Func<Autodesk.AutoCAD.DatabaseServices.ResultBuffer, Autodesk.AutoCAD.DatabaseServices.ResultBuffer?>? function)
        { lock (LispFunctions) { if (function == null) LispFunctions.Remove(name); else LispFunctions[name] = function; } }
        /// <summary>
        /// Stand-in only: when set, ShowModalDialog hands the Windows Forms dialog to it (a test shows
        /// and drives it, or the host shows it) and returns its answer; unset, no dialog is shown.
        /// </summary>
        public static Func<System.Windows.Forms.Form, System.Windows.Forms.DialogResult>? ModalDialogHandler { get; set; }
        /// <summary>The Publish notifications (raised by the host stand-in's PUBLISH command).</summary>
        public static Publishing.Publisher Publisher { get; } = new Publishing.Publisher();
    }
}
