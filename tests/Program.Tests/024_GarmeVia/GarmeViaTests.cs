/*
 * Runs the add-in the way the host loads it and checks its commands, the licence gate, the debug
 * and licence commands, UCS modelling and the browser connection. Each test builds a new
 * CommandHost from the Plugin assembly, queues typed answers through HostIO and reads back
 * everything written, collected in a StringBuilder under a lock. The constructor points
 * XDG_DATA_HOME at a fresh temp folder, clears HostIO and the sent strings, and takes or creates
 * the active document. Dispose undoes this: it terminates the host, stops the browser server,
 * turns diagnostics off, closes the documents, restores the variable and deletes the folder.
 * Browser tests send raw HTTP over a loopback socket on a worker thread, while the test thread
 * raises Idle until the answer arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.PlantInstance;
using GarmeVia;
using GarmeVia.Modeling;
using Host;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.AddIn;

/// <summary>
/// The add-in as the host loads it: its start, its command registration, the licence gate in front
/// of every licensed command, diagnostics, the licence commands, UCS modelling and the browser
/// connection. No test makes a valid licence; local app data (the pairing key) goes to a test folder.
/// </summary>
public sealed class GarmeViaTests : IDisposable
{
    private readonly StringBuilder _output = new();
    /// <summary>
    /// The GUID in "N" format is 32 hex digits without dashes, so each test instance gets its own
    /// folder and its own pairing key file.
    /// </summary>
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "gv-024-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so Dispose can put it back. If the variable was unset this is null, and setting null
    /// removes the variable again.
    /// </summary>
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly Document _doc;
    /// <summary>
    /// Stays null until Host() is called, so Dispose terminates a host only in tests that made one.
    /// </summary>
    private CommandHost? _host;

    public GarmeViaTests()
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // Drops any input left queued by an earlier test before the writer is replaced.
        HostIO.Reset();
        // Output from any thread is appended under the same lock that Output and Run use for
        // reading and clearing.
        HostIO.Write = s => { lock (_output) _output.Append(s); };
        Document.SentStrings.Clear();
        PlantApplication.OpenProject(null);
        // Reuses the active document if there is one and otherwise creates one; ModelSpaceCount
        // and the UCS test work on this document.
        _doc = CoreApp.DocumentManager.MdiActiveDocument ?? CoreApp.DocumentManager.NewForHost();
    }

    public void Dispose()
    {
        // The host is terminated first, while its documents are still open; the closing steps
        // follow after it.
        _host?.Terminate();
        BrowserBridgeServer.Stop();
        ToolkitDiagnostics.SetEnabled(false);
        CoreApp.DocumentManager.CloseAllForHost();
        HostIO.Reset();
        HostIO.Write = s => Console.Write(s);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        // A failed delete does not fail the test. DirectoryNotFoundException derives from
        // IOException, so a folder that was never created is covered too.
        try { Directory.Delete(_dataHome, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Takes a copy under the lock so that a write in progress is not read half done.
    /// </summary>
    private string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Loads every command of the Plugin assembly into a new host and keeps it in _host so that Run
    /// and Dispose can reach it.
    /// </summary>
    private CommandHost Host()
    {
        _host = new CommandHost();
        _host.Load(typeof(Plugin).Assembly);
        return _host;
    }

    /// <summary>
    /// Requires Host() to have been called first. Clearing the buffer before Execute means the
    /// result holds only this command's output. An empty answer in input stands for Enter.
    /// </summary>
    private string Run(string command, params string[] input)
    {
        HostIO.Reset(input);
        lock (_output) _output.Clear();
        _host!.Execute(command);
        return Output;
    }

    /// <summary>
    /// Counts every entity in model space in a read-only transaction; tests compare the count
    /// before and after a command to show it added nothing.
    /// </summary>
    private int ModelSpaceCount()
    {
        using var tr = _doc.Database.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_doc.Database), OpenMode.ForRead);
        return ms.Cast<ObjectId>().Count();
    }

    /// <summary>
    /// Returns the GlobalName of each CommandMethod attribute on public and non-public, static and
    /// instance methods. A method with several attributes adds one name for each.
    /// </summary>
    private static string[] Names(Type type) => type
        .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
        .SelectMany(method => method.GetCustomAttributes<CommandMethodAttribute>())
        .Select(attribute => attribute.GlobalName)
        .ToArray();

    [Fact]
    public void Host_starts_the_add_in_and_registers_every_command_with_024s_handler_first()
    {
        // Single() throws if the assembly declares no extension application, or more than one.
        var declared = typeof(Plugin).Assembly.GetCustomAttributes<ExtensionApplicationAttribute>().Single();
        Assert.Equal(typeof(Plugin), declared.Type);

        var host = Host();

        // Every name of ToolkitCommands is 024's, also where a part declares the same name.
        string[] toolkit = Names(typeof(ToolkitCommands));
        // The lower bound ensures Names found the commands, because an empty array would let the
        // loop below pass without checking anything.
        Assert.True(toolkit.Length > 140);
        // Where another class declares the same global name, the registered handler must still
        // come from ToolkitCommands.
        foreach (var name in toolkit)
            Assert.Equal(typeof(ToolkitCommands), host.Commands[name].DeclaringType);
        // These classes only have to have their names registered; a name that is shared with
        // ToolkitCommands counts however it was resolved.
        foreach (var type in new[] { typeof(GarmeVia.Commands), typeof(UcsModelingCommands), typeof(UcsShortcutCommands), typeof(UpdateCheck) })
            foreach (var name in Names(type))
                Assert.True(host.Commands.ContainsKey(name), name);
        // Names the ribbon sends that only the parts' own command classes declare.
        foreach (var name in new[] { "P3DBRIDGE_LOOKUP", "P3DBRIDGE_DATASOURCES", "GARMEVIA_CABLETRAY_SUPPORT",
                     "GARMEVIA_CABLETRAY_SUPPORT_EDIT", "GARMEVIA_CABLETRAY_SUPPORT_DELETE", "WM_WELDSETTINGS" })
            Assert.True(host.Commands.ContainsKey(name), name);
    }

    [Fact]
    public void An_unlicensed_command_ends_at_the_licence_message_and_changes_nothing()
    {
        Host();
        // Taken before the command so that the end check can show the drawing is unchanged.
        int before = ModelSpaceCount();

        // Two points and a closing Enter are queued. Because the gate stops the command first, all
        // three stay in the queue, which HasQueued then confirms.
        string output = Run("RKUCS3DPOLY", "0,0,0", "10,0,0", "");
        Assert.Contains("GarmeVia license required", output);
        Assert.Equal(before, ModelSpaceCount());
        // The typed points were never asked for.
        Assert.True(HostIO.HasQueued);

        // A module command stops at ToolkitModules' gate: no module starts.
        output = Run("ATX_ASSIGN");
        Assert.Contains("GarmeVia license required", output);
        Assert.Contains("GarmeVia is not licensed.", output);
        // After the refusal the startup services still report that they cannot initialize.
        Assert.False(ToolkitModules.TryInitializeStartupServices());

        // The transparent rotation helpers are licensed too.
        Assert.Contains("GarmeVia license required", Run("RKUCS_X"));
    }

    [Fact]
    public void Debug_command_toggles_on_enter_and_reports_the_state()
    {
        Host();
        // Each empty answer (Enter) flips the state: off to on here and on to off three lines
        // down. The "Status" answer only reports the state and does not change it.
        Assert.Contains("GarmeVia debug: ON", Run("GARMEVIA_DEBUG", ""));
        Assert.True(ToolkitDiagnostics.Enabled);
        Assert.Contains("GarmeVia debug: ON", Run("GARMEVIA_DEBUG", "Status"));
        Assert.Contains("GarmeVia debug: OFF", Run("GARMEVIA_DEBUG", ""));
        Assert.False(ToolkitDiagnostics.Enabled);
        // Cancel leaves it as it is, and says nothing.
        Assert.DoesNotContain("GarmeVia debug: ", Run("GARMEVIA_DEBUG", "*cancel*"));
        Assert.False(ToolkitDiagnostics.Enabled);
    }

    [Fact]
    public void Licence_status_and_machine_id_answer_without_a_licence()
    {
        Host();
        // Without a licence the status command still answers: INVALID, followed by a Reason line.
        string status = Run("RKLICENSE_STATUS");
        Assert.Contains("GarmeVia license status: INVALID", status);
        Assert.Contains("Reason:", status);

        // Trimming removes the "\r" of CRLF output and blank lines are dropped. The fingerprint
        // must be the line right after its heading and equal ToolkitLicense.MachineId.
        string[] lines = Run("RKLICENSE_MACHINEID").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        int at = Array.IndexOf(lines, "GarmeVia machine fingerprint:");
        Assert.True(at >= 0 && at + 1 < lines.Length);
        Assert.Equal(ToolkitLicense.MachineId, lines[at + 1]);
    }

    /// <summary>
    /// The work behind RKUCS3DPOLY's licence check: typed points through the jig, the working plane
    /// turned by a keyword, Undo, and the user's UCS given back at the end.
    /// </summary>
    [Fact]
    public void Ucs_polyline_builds_a_3d_polyline_from_typed_points_on_a_turning_plane()
    {
        // A UCS moved by (1,2,3) rather than the world UCS, so that the end check shows the user's
        // own UCS was given back and not just reset.
        var ucs = Matrix3d.Displacement(new Vector3d(1, 2, 3));
        _doc.Editor.CurrentUserCoordinateSystem = ucs;
        // Five answers for up to five rounds: three new points, a repeat of the third point, and
        // Enter. Enter ends input with status None, which breaks the loop in its fifth round.
        HostIO.Reset(new[] { "10,0,0", "10,5,0", "10,5,7", "10,5,7", "" });

        var first = Point3d.Origin;
        Point3d[] vertices;
        // Opening the session takes over the document's UCS. Disposing it at the end of the block
        // restores the UCS and UCSFOLLOW and clears Active, as the checks after the block show.
        using (var session = new UcsModelingSession(_doc, first))
        {
            // While this session is open, a second construction throws.
            Assert.Throws<InvalidOperationException>(() => new UcsModelingSession(_doc, first));
            var draft = new UcsPolylineDraft(session.InitialFrame, UcsModelingSession.P(first));
            var jig = new UcsPolylineJig(session, draft);
            // Routes a rotation both to the session's frame and to the draft, so the two keep the
            // same orientation. The session.Rotate call in the loop reaches the draft through this
            // callback, as the later check of draft.Frame.Y shows.
            session.RotateDraft = (axis, negative) => { session.SetFrame(draft.Frame.Rotate(axis, negative), false); draft.Rotate(axis, negative); };
            for (int i = 0; i < 5; i++)
            {
                // Each round resets the jig's input, and then Drag consumes one queued answer.
                jig.BeginInput();
                _doc.Editor.Drag(jig);
                if (jig.InputStatus == PromptStatus.None) break;
                Assert.Equal(PromptStatus.OK, jig.InputStatus);
                // The session frame only follows the draft when Accept takes the point. Round four
                // repeats the third point, so Accept refuses it and nothing moves.
                if (draft.Accept(jig.Pointer)) session.SetFrame(draft.Frame);
                // The plane turns about X after the second point: its Y becomes the old Z.
                if (i == 1) session.Rotate('X', false);
            }
            // The repeated point was refused.
            Assert.Equal(4, draft.Points.Count);
            // After the quarter turn about X, the frame's Y axis is the old Z axis (0,0,1).
            Assert.Equal(new ModelingPoint(0, 0, 1), draft.Frame.Y);
            // Undo drops the last accepted point (10,5,7) and moves the frame origin back to the
            // previous point (10,5,0).
            Assert.True(draft.Undo());
            vertices = draft.Points.Select(UcsModelingSession.P).ToArray();
            Assert.Equal(new Point3d(10, 5, 0), UcsModelingSession.P(draft.Frame.Origin));
        }

        // Three vertices remain. The legs are 10 long and 5 long, so the polyline is 15 long,
        // compared to 9 decimal places.
        Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 5, 0) }, vertices);
        var polyline = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(vertices), false);
        Assert.Equal(15, polyline.Length, 9);
        // The user's coordinate system and UCSFOLLOW are back.
        Assert.Equal(ucs, _doc.Editor.CurrentUserCoordinateSystem);
        // The session also restores UCSFOLLOW, here to 0.
        Assert.Equal(0, Convert.ToInt32(CoreApp.GetSystemVariable("UCSFOLLOW")));
        Assert.Null(UcsModelingSession.Active);
    }

    [Fact]
    public void Quarter_turns_keep_the_frame_orthonormal_and_four_make_a_full_turn()
    {
        // World-aligned unit axes at origin (1,2,3).
        var frame = new ModelingFrame(new ModelingPoint(1, 2, 3), new ModelingPoint(1, 0, 0), new ModelingPoint(0, 1, 0), new ModelingPoint(0, 0, 1));
        // A quarter turn about Z sends X to (0,1,0) and Y to (-1,0,0). Z stays equal to X × Y, so
        // the frame remains right-handed.
        var turned = frame.Rotate('Z');
        Assert.Equal(new ModelingPoint(0, 1, 0), turned.X);
        Assert.Equal(new ModelingPoint(-1, 0, 0), turned.Y);
        Assert.Equal(turned.Z, turned.X.Cross(turned.Y));
        // Four positive quarter turns give the starting frame back, and so does a turn followed by
        // its negative turn. An unknown axis letter such as 'Q' throws.
        Assert.Equal(frame, frame.Rotate('Y').Rotate('Y').Rotate('Y').Rotate('Y'));
        Assert.Equal(frame, frame.Rotate('X').Rotate('X', negative: true));
        Assert.Throws<ArgumentOutOfRangeException>(() => frame.Rotate('Q'));
        // ToWorld followed by ToLocal must give the original local point back.
        Assert.Equal(new ModelingPoint(2, 3, 4), frame.ToLocal(frame.ToWorld(new ModelingPoint(2, 3, 4))));
    }

    /// <summary>
    /// A request as the browser sends it, over a plain blocking socket on a worker thread: the
    /// answer is read up to its Content-Length, then the connection is closed.
    /// </summary>
    private static Task<(HttpStatusCode Status, string Body)> Post(string path, string body, string? key) => Task.Run(() =>
    {
        // The 30-second receive timeout makes a silent server fail the read instead of blocking
        // the worker thread forever.
        using var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, BrowserBridgeServer.Port);
        tcp.ReceiveTimeout = 30000;
        var stream = tcp.GetStream();
        byte[] content = Encoding.UTF8.GetBytes(body);
        // The head is built by hand. The key header is added only when key is not null, which is
        // how the unpaired case is sent. Content-Length is the UTF-8 byte count of the body, not
        // its character count.
        string head = $"POST /{path} HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\n" +
            $"Content-Length: {content.Length}\r\nConnection: close\r\n" +
            (key == null ? "" : $"{BrowserBridgeServer.KeyHeader}: {key}\r\n") + "\r\n";
        // The ASCII head and the UTF-8 body are sent in a single write.
        byte[] request = Encoding.ASCII.GetBytes(head).Concat(content).ToArray();
        stream.Write(request, 0, request.Length);

        var answer = new List<byte>();
        // Reads one byte at a time up to the blank line that ends the headers, so no body bytes
        // are taken from the stream before the length is known.
        while (!Encoding.ASCII.GetString(answer.ToArray()).Contains("\r\n\r\n"))
        {
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("The connection closed before the answer.");
            answer.Add((byte)b);
        }
        string[] lines = Encoding.ASCII.GetString(answer.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
        // The match ignores case. "Content-Length:" is 15 characters, so Substring(15) keeps only
        // the number. If the header is missing, the length is 0 and the body is empty.
        int length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            .Select(l => int.Parse(l.Substring(15).Trim())).FirstOrDefault();
        var data = new byte[length];
        // Read may return fewer bytes than asked for, so the loop runs until the whole declared
        // length has arrived.
        for (int read = 0; read < length; )
        {
            int n = stream.Read(data, read, length - read);
            if (n <= 0) throw new IOException("The connection closed before the answer.");
            read += n;
        }
        // The status is the second token of the status line; for example "HTTP/1.1 401
        // Unauthorized" gives 401.
        return ((HttpStatusCode)int.Parse(lines[0].Split(' ')[1]), Encoding.UTF8.GetString(data));
    });

    /// <summary>The test thread is the host's UI thread: it raises Idle until the answer is in.</summary>
    private static (HttpStatusCode Status, string Body) Answer(Task<(HttpStatusCode, string)> call)
    {
        // Waits at most 20 seconds, raising Idle and sleeping 5 ms in each round.
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!call.IsCompleted && DateTime.UtcNow < end)
        {
            CoreApp.RaiseIdle();
            Thread.Sleep(5);
        }
        // If the deadline passed, the test fails with a message here instead of blocking on
        // Result.
        Assert.True(call.IsCompleted, "no answer from the browser connection");
        return call.Result;
    }

    [Fact]
    public void Browser_connection_refuses_a_request_without_the_key_and_an_unlicensed_navigation()
    {
        // Start is called twice; the second call must leave the server running.
        BrowserBridgeServer.Start();
        BrowserBridgeServer.Start();
        Assert.True(BrowserBridgeServer.IsRunning);
        Assert.StartsWith("http://127.0.0.1:", BrowserBridgeServer.Endpoint);
        const string navigate = "{\"targetScope\":\"PnId\",\"tag\":\"P-101\"}";

        // With no key header the answer is 401 with NOT_PAIRED in the body; a wrong key also gets
        // 401.
        var refused = Answer(Post("navigate", navigate, null));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
        Assert.Contains("NOT_PAIRED", refused.Body);
        Assert.Equal(HttpStatusCode.Unauthorized, Answer(Post("navigate", navigate, "0123")).Status);

        // A keyed request is not navigated without a licence: refused as the component import is.
        var handed = Answer(Post("navigate", navigate, BrowserPairing.Key));
        Assert.Equal(HttpStatusCode.Conflict, handed.Status);
        Assert.Contains("license is required", handed.Body);
        Assert.DoesNotContain("success", handed.Body);

        // Malformed arguments, and the component import's licence check, come back as errors.
        Assert.Equal(HttpStatusCode.BadRequest, Answer(Post("navigate", "{not json", BrowserPairing.Key)).Status);
        var component = Answer(Post("component", "{}", BrowserPairing.Key));
        Assert.Equal(HttpStatusCode.Conflict, component.Status);
        Assert.Contains("license", component.Body);
        Assert.Equal(HttpStatusCode.NotFound, Answer(Post("other", "{}", BrowserPairing.Key)).Status);

        // Stop, then Start again, must bring the server back up.
        BrowserBridgeServer.Stop();
        Assert.False(BrowserBridgeServer.IsRunning);
        BrowserBridgeServer.Start();
        Assert.True(BrowserBridgeServer.IsRunning);
    }

    [Fact]
    public void Browser_reset_command_makes_a_new_key_and_the_old_one_is_refused()
    {
        Host();
        // The key is read before the reset, so the old and new keys can be compared.
        string oldKey = BrowserPairing.Key;
        string shown = Run("GARMEVIA_BROWSER_RESET");
        string newKey = BrowserPairing.Key;

        Assert.NotEqual(oldKey, newKey);
        Assert.Contains("Browser connection key: " + newKey, shown);
        // The new key is stored as the whole content of GarmeVia/browser-connection.key under the
        // test's data folder.
        Assert.Equal(newKey, File.ReadAllText(Path.Combine(_dataHome, "GarmeVia", "browser-connection.key")));
        Assert.True(BrowserBridgeServer.IsRunning);
        // After the reset the server is still running: the old key is refused with 401, and the
        // new key gets 200 for a ping with an empty body.
        Assert.Equal(HttpStatusCode.Unauthorized, Answer(Post("ping", "", oldKey)).Status);
        Assert.Equal(HttpStatusCode.OK, Answer(Post("ping", "", newKey)).Status);
        Assert.Contains("Browser connection key: " + newKey, Run("GARMEVIA_BROWSER_PAIR"));
    }

    [Fact]
    public void The_start_s_menu_clean_up_runs_and_only_a_garmevia_clipper_menu_in_its_support_folder_is_retired()
    {
        // The clean-up the start schedules runs on the first idle tick and finds no retired menu here.
        ClipperShortcutSetup.Schedule();
        // This idle tick runs the clean-up that Schedule queued.
        CoreApp.RaiseIdle();
        Assert.DoesNotContain("Could not remove", _output.ToString());

        string folder = Path.Combine(_dataHome, "Support", "GarmeVia");
        // Only Clipper.cuix directly in the given support folder, with "GarmeVia_ClipperShortcuts"
        // as the third argument, counts as retired. The same file outside the folder, a different
        // file name, or a different third argument do not.
        Assert.True(ClipperShortcutPolicy.IsRetiredMenu(Path.Combine(folder, "Clipper.cuix"), folder, "GarmeVia_ClipperShortcuts"));
        Assert.False(ClipperShortcutPolicy.IsRetiredMenu(Path.Combine(_dataHome, "Support", "Clipper.cuix"), folder, "GarmeVia_ClipperShortcuts"));
        Assert.False(ClipperShortcutPolicy.IsRetiredMenu(Path.Combine(folder, "Tools.cuix"), folder, "GarmeVia_Tools"));
        Assert.False(ClipperShortcutPolicy.IsRetiredMenu(Path.Combine(folder, "Clipper.cuix"), folder, "UserClipper"));
    }
}
