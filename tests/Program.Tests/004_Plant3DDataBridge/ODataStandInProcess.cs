/*
 * Runs a test OData server as a child process that serves a JSON file. On standard output the
 * server writes its service root first, then one QUERY line for each request. A background thread
 * collects those query strings while tests read copies of them, and Dispose ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Program.Tests.DataBridge;

/// <summary>Runs the OData stand-in server (stubs/OData) as a process of its own for a test.</summary>
internal sealed class ODataStandInProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _queries = new();

    public ODataStandInProcess(string jsonFile)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ODataStandIn.exe");
        // Under Mono the executable is started through the mono command, with its path as the
        // first argument.
        var onMono = Type.GetType("Mono.Runtime") != null;
        _process = Process.Start(new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? "\"" + exe + "\" " : "") + "\"" + jsonFile + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        })!;
        // The first line written is the service root, and no line at all means the process ended
        // without starting.
        ServiceRoot = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The OData stand-in did not start.");
        // The reader is a background thread so it cannot keep the test host alive, and it stops
        // when the output stream closes.
        new System.Threading.Thread(() =>
        {
            string? line;
            while ((line = _process.StandardOutput.ReadLine()) != null)
                if (line.StartsWith("QUERY ", StringComparison.Ordinal))
                    lock (_queries) _queries.Add(line.Substring(6));
        }) { IsBackground = true }.Start();
    }

    public string ServiceRoot { get; }

    /// <summary>The query strings the server received so far.</summary>
    public List<string> Queries { get { lock (_queries) return new List<string>(_queries); } }

    /// <summary>
    /// Standard input is closed first, ignoring the IOException of an already closed pipe, and a
    /// process still running after five seconds is killed.
    /// </summary>
    public void Dispose()
    {
        try { _process.StandardInput.Close(); } catch (IOException) { }
        if (!_process.WaitForExit(5000)) _process.Kill();
        _process.Dispose();
    }
}
