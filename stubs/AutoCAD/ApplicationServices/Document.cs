// Stand-in for the CAD host's API: Document, DocumentCollection, DocumentLock and their events; the host program drives them through the *ForHost/Raise* hooks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>
    /// Imitates the host's document manager. DocumentCollection creates, activates and closes
    /// Document objects and raises their events in order. Document counts its locks, tracks the
    /// command in progress, and splits command strings it is sent into lines queued on HostIO. The
    /// host program drives all of this through the ForHost and Raise methods.
    /// </summary>
    public enum DocumentLockMode { NotLocked = 0, Write = 1, ProtectedAutoWrite = 2, Read = 4, ExclusiveWrite = 8, AutoWrite = 10 }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public class DocumentDestroyedEventArgs : EventArgs
    {
        public DocumentDestroyedEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);
    public class DocumentBeginCloseEventArgs : EventArgs { public void Veto() => Vetoed = true; internal bool Vetoed { get; private set; } }
    public delegate void DocumentBeginCloseEventHandler(object sender, DocumentBeginCloseEventArgs e);
    public class DocumentLockModeChangedEventArgs : EventArgs
    {
        public DocumentLockModeChangedEventArgs(Document document, DocumentLockMode mode, string command) { Document = document; CurrentMode = mode; GlobalCommandName = command; }
        public Document Document { get; }
        public DocumentLockMode CurrentMode { get; }
        public string GlobalCommandName { get; }
        /// <summary>
        /// Veto does nothing in this stub, so a handler cannot stop the lock change, unlike the
        /// host, where Veto cancels it.
        /// </summary>
        public void Veto() { }
    }
    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);

    public sealed class DocumentLock : IDisposable
    {
        private readonly Document _doc;
        internal DocumentLock(Document doc) { _doc = doc; doc.LockCount++; }
        public bool IsDisposed { get; private set; }
        public void Dispose() { if (IsDisposed) return; IsDisposed = true; _doc.LockCount--; }
    }

    public sealed class DocumentWindow
    {
        public string Text { get; set; } = "";
        public bool Visible { get; set; } = true;
        /// <summary>
        /// Handle is always zero here, and Focus and Close do nothing, whereas the host's window
        /// has a real handle and can be focused or closed.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(1280, 800);
        public System.Drawing.Point Location { get; set; }
        public void Focus() { }
        public void Close() { }
    }

    public sealed class Document : IDisposable
    {
        internal Document(Database db, string name, bool readOnly)
        {
            Database = db; Name = name; IsReadOnly = readOnly; Editor = new Editor(() => Database);
        }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public bool IsReadOnly { get; }
        public bool IsActive => ReferenceEquals(Core.Application.DocumentManager.MdiActiveDocument, this);
        public bool IsDisposed { get; private set; }
        public bool IsNamedDrawing => Path.IsPathRooted(Name);
        public Hashtable UserData { get; } = new Hashtable();
        public DocumentWindow Window { get; } = new DocumentWindow();
        public string CommandInProgress { get; private set; } = "";
        /// <summary>
        /// includeMyLocks is ignored, and only Write or NotLocked is ever reported: Write while any
        /// DocumentLock is undisposed. The host reports the actual lock mode.
        /// </summary>
        public DocumentLockMode LockMode(bool includeMyLocks = true) => LockCount > 0 ? DocumentLockMode.Write : DocumentLockMode.NotLocked;
        internal int LockCount;
        public Autodesk.AutoCAD.DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        /// <summary>
        /// Both give null in this stub, unlike the host, which returns the COM document object.
        /// </summary>
        public object? AcadDocument => null;
        public object? GetAcadDocument() => null;

        public DocumentLock LockDocument() => new DocumentLock(this);
        /// <summary>
        /// The mode, command names and promptIfFails are ignored, so the lock always succeeds and
        /// only raises LockCount.
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) => new DocumentLock(this);

        public static List<string> SentStrings { get; } = new List<string>();
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            lock (SentStrings) SentStrings.Add(command);
            var text = command.Replace("\x1b", "").Replace("\x03", "").Replace("\r\n", "\n").Replace('\r', '\n');
            if (text.EndsWith(" ")) text = text.TrimEnd(' ') + "\n";
            var parts = text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i == parts.Length - 1 && parts[i].Length == 0) break;
                HostIO.Enqueue(parts[i]);
            }
        }

        public event CommandEventHandler? CommandWillStart;
        public event CommandEventHandler? CommandEnded;
        public event CommandEventHandler? CommandCancelled;
        public event CommandEventHandler? CommandFailed;
        public event CommandEventHandler? UnknownCommand;
        public event EventHandler? LispWillStart;
        public event EventHandler? LispEnded;
        public event EventHandler? LispCancelled;
        public event DocumentBeginCloseEventHandler? BeginDocumentClose;
        public event EventHandler? CloseWillStart;
        public event EventHandler? CloseAborted;
        public event EventHandler? ImpliedSelectionChanged;

        public void RaiseCommandWillStart(string name) { CommandInProgress = name; CommandWillStart?.Invoke(this, new CommandEventArgs(name)); }
        public void RaiseCommandEnded(string name) { CommandInProgress = ""; CommandEnded?.Invoke(this, new CommandEventArgs(name)); }
        public void RaiseCommandCancelled(string name) { CommandInProgress = ""; CommandCancelled?.Invoke(this, new CommandEventArgs(name)); }
        public void RaiseCommandFailed(string name) { CommandInProgress = ""; CommandFailed?.Invoke(this, new CommandEventArgs(name)); }
        public void RaiseUnknownCommand(string name) => UnknownCommand?.Invoke(this, new CommandEventArgs(name));
        public void RaiseLispCancelled() => LispCancelled?.Invoke(this, EventArgs.Empty);
        public void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
        internal bool RaiseBeginDocumentClose()
        {
            var e = new DocumentBeginCloseEventArgs(); BeginDocumentClose?.Invoke(this, e); CloseWillStart?.Invoke(this, EventArgs.Empty); return !e.Vetoed;
        }

        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this, false, null);
        public void CloseAndSave(string fileName) => Core.Application.DocumentManager.Close(this, true, fileName);
        public void Dispose() { IsDisposed = true; }
        internal void MarkDisposed() { IsDisposed = true; }
        public override string ToString() => Name;        private GraphicsSystem.Manager? _graphicsManager;
        public GraphicsSystem.Manager GraphicsManager => _graphicsManager ??= new GraphicsSystem.Manager(this);
    }

    public static class DocumentExtension
    {
        public static void CloseAndDiscard(Document doc) => doc.CloseAndDiscard();
        public static void CloseAndSave(Document doc, string fileName) => doc.CloseAndSave(fileName);
    }

    public delegate void ExecuteInApplicationContextCallback(object userData);

    public sealed class DocumentCollection : IEnumerable<Document>, IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        private Document? _active;
        private int _untitled;
        internal DocumentCollection() { }

        public Document MdiActiveDocument
        {
            get => _active!;
            set { if (value != null && _docs.Contains(value)) Activate(value); }
        }
        public Document CurrentDocument => _active!;
        public int Count => _docs.Count;
        public bool IsApplicationContext { get; internal set; } = false;
        public bool DocumentActivationEnabled { get; set; } = true;
        public Document? GetDocument(Database db) => _docs.FirstOrDefault(d => ReferenceEquals(d.Database, db));
        public IEnumerator<Document> GetEnumerator() => _docs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public event DocumentCollectionEventHandler? DocumentActivated;
        public event DocumentCollectionEventHandler? DocumentCreated;
        public event DocumentCollectionEventHandler? DocumentCreateStarted;
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;
        public event DocumentDestroyedEventHandler? DocumentDestroyed;
        public event DocumentCollectionEventHandler? DocumentBecameCurrent;
        public event DocumentCollectionEventHandler? DocumentToBeActivated;
        public event DocumentCollectionEventHandler? DocumentToBeDeactivated;
        public event DocumentLockModeChangedEventHandler? DocumentLockModeChanged;
        public event EventHandler? DocumentActivationChanged;

        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data)
        {
            var was = IsApplicationContext; IsApplicationContext = true;
            try { callback(data); } finally { IsApplicationContext = was; }
        }
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data)
        {
            var was = IsApplicationContext; IsApplicationContext = false;
            try { return callback(data); } finally { IsApplicationContext = was; }
        }

        private Document AddDocument(Database db, string name, bool readOnly)
        {
            var doc = new Document(db, name, readOnly);
            DocumentCreateStarted?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            Activate(doc);
            return doc;
        }
        private void Activate(Document doc)
        {
            if (ReferenceEquals(_active, doc)) return;
            if (_active != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(_active));
            DocumentToBeActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _active = doc; HostApplicationServices.WorkingDatabase = doc.Database;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentActivationChanged?.Invoke(this, EventArgs.Empty);
        }

        // Stand-in hooks for the host program and tests.
        public Document NewForHost() => NewForHost(null);
        public Document NewForHost(string? templatePath)
        {
            var db = new Database(templatePath == null || !File.Exists(templatePath), true);
            if (templatePath != null && File.Exists(templatePath)) db.ReadDwgFile(templatePath, FileOpenMode.OpenForReadAndAllShare, true, "");
            return AddDocument(db, "Drawing" + (++_untitled) + ".dwg", false);
        }
        public Document OpenForHost(string path, bool readOnly = false)
        {
            var full = Path.GetFullPath(path);
            var existing = _docs.FirstOrDefault(d => string.Equals(Path.GetFullPath(d.Name), full, StringComparison.OrdinalIgnoreCase));
            if (existing != null) { Activate(existing); return existing; }
            var db = new Database(false, true);
            db.ReadDwgFile(full, FileOpenMode.OpenForReadAndAllShare, true, "");
            return AddDocument(db, full, readOnly);
        }
        public void ActivateForHost(Document doc) => Activate(doc);
        public void RaiseDocumentLockModeChanged(Document doc, DocumentLockMode mode, string command) => DocumentLockModeChanged?.Invoke(this, new DocumentLockModeChangedEventArgs(doc, mode, command));
        public void CloseAllForHost() { foreach (var d in _docs.ToList()) Close(d, false, null); }

        /// <summary>
        /// The password is ignored. A missing file throws FileNotFound, and a path that is already
        /// open only reactivates that document instead of opening it again.
        /// </summary>
        internal Document Open(string fileName, bool forReadOnly, string? password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "File not found: " + fileName);
            return OpenForHost(fileName, forReadOnly);
        }
        internal Document Add(string? templateFileName) => NewForHost(templateFileName);
        internal void Close(Document doc, bool save, string? fileName)
        {
            if (!_docs.Contains(doc)) return;
            if (!doc.RaiseBeginDocumentClose()) return;
            if (save) doc.Database.SaveAs(fileName ?? doc.Name, DwgVersion.Current);
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc); doc.Database.Dispose(); doc.MarkDisposed();
            if (ReferenceEquals(_active, doc)) { _active = null; if (_docs.Count > 0) Activate(_docs[_docs.Count - 1]); }
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(doc.Name));
        }
        public void CloseAll() => CloseAllForHost();
        /// <summary>Opens a drawing (the same as the Open extension), for callers that do not import this namespace.</summary>
        public Document Open(string fileName, bool forReadOnly) => Open(fileName, forReadOnly, null);
    }

    public static class DocumentCollectionExtension
    {
        public static Document Open(this DocumentCollection collection, string fileName) => collection.Open(fileName, false, null);
        public static Document Open(this DocumentCollection collection, string fileName, bool forReadOnly) => collection.Open(fileName, forReadOnly, null);
        public static Document Open(this DocumentCollection collection, string fileName, bool forReadOnly, string? password) => collection.Open(fileName, forReadOnly, password);
        public static Document Add(this DocumentCollection collection, string? templateFileName) => collection.Add(templateFileName);
        public static void CloseAll(this DocumentCollection collection) => collection.CloseAllForHost();
    }
}
