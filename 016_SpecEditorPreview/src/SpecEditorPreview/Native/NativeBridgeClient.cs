/*
 * Sends one preview request to a single running drawing-engine process over a named pipe and
 * returns its validated JSON result. It first finds the engine by process name and exact
 * executable path, then connects to a pipe whose name ends with that process ID. It writes the
 * request as one JSON line and reads until the first newline. Before returning, it checks the
 * reply's identities against the request, and it can report per-phase timings through a callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SpecEditorPreview.Protocol;

namespace SpecEditorPreview.Native;

/// <summary>
/// Each phase value is the gap between two readings of one stopwatch, so Connect, Response and
/// Deserialize plus lookup add up to roughly Total; ResponseCharacters counts UTF-16 chars, not
/// bytes.
/// </summary>
internal sealed record NativeReloadTiming(
    int EngineProcessId,
    double EngineLookupMilliseconds,
    double ConnectMilliseconds,
    double ResponseMilliseconds,
    double DeserializeMilliseconds,
    double TotalMilliseconds,
    int ResponseCharacters);

internal static class NativeBridgeClient
{
    /// <summary>
    /// Throws instead of returning a partial result when no engine or more than one is found, the
    /// connection or reply fails, or an identity check fails; a result with Success false skips the
    /// identity checks and is returned as received.
    /// </summary>
    public static async Task<NativePreviewResult> Reload(
        NativePreviewRequest request,
        CancellationToken cancellation,
        Action<NativeReloadTiming> measured = null)
    {
        Stopwatch timer = Stopwatch.StartNew();
        var engines = new List<int>();
        string acadPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Autodesk",
            "AutoCAD 2026",
            "acad.exe");
        // Only processes whose main module path equals the fixed Program Files path count,
        // compared case-insensitively. Processes whose module cannot be read are skipped rather
        // than assumed.
        foreach (Process candidate in Process.GetProcessesByName("acad"))
        {
            using (candidate)
            {
                try
                {
                    if (string.Equals(candidate.MainModule?.FileName, acadPath, StringComparison.OrdinalIgnoreCase))
                        engines.Add(candidate.Id);
                }
                catch
                {
                    // Another user or integrity context can deny module access; do not attach blindly.
                }
            }
        }
        if (engines.Count == 0)
            throw new InvalidOperationException("Start AutoCAD Plant 3D 2026 and NETLOAD the independent SpecEditorNativeBridge DLL. The native renderer is required; no substitute geometry will be shown.");
        // The pipe name is built from one process ID, so two matching engines would leave the
        // target ambiguous.
        if (engines.Count != 1)
            throw new InvalidOperationException("More than one AutoCAD 2026 process is running. Keep one rendering session open before reloading.");
        double lookupMilliseconds = timer.Elapsed.TotalMilliseconds;
        // The linked source ends the connect, write and read steps after 60 seconds total, or
        // earlier if the caller cancels. That surfaces as OperationCanceledException, not as a
        // message.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        using var pipe = new NamedPipeClientStream(
            ".",
            "GarmeVia.SpecPreview." + engines[0].ToString(),
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        try
        {
            // Only the 3-second connect timeout is turned into the "bridge not loaded" message;
            // other failures propagate unchanged.
            await pipe.ConnectAsync(3000, timeout.Token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("Plant 3D is running, but its preview bridge is not loaded. NETLOAD SpecEditorNativeBridge.dll, then Reload.");
        }
        double connectedAt = timer.Elapsed.TotalMilliseconds;
        // The encoding writes no byte-order mark, so the first request line starts directly with
        // JSON. AutoFlush pushes the line onto the pipe without an explicit flush, and leaveOpen
        // lets the pipe's own using dispose it.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
        {
            AutoFlush = true
        };
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), timeout.Token).ConfigureAwait(false);
        var response = new StringBuilder();
        var buffer = new char[4096];
        int count;
        // The reply ends at the first newline. Characters after a newline in the same 4096-char
        // chunk are discarded. A zero-length read before the newline means the server closed the
        // pipe.
        do
        {
            count = await reader.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
            if (count == 0)
                throw new IOException("The Plant renderer disconnected before completing the preview.");
            int newline = Array.IndexOf(buffer, '\n', 0, count);
            response.Append(buffer, 0, newline >= 0 ? newline : count);
            // The limit is 67,108,864 characters, checked after each append.
            if (response.Length > 64 * 1024 * 1024)
                throw new InvalidDataException("Native preview exceeds the 64 MB transfer limit.");
        }
        while (count > 0 && Array.IndexOf(buffer, '\n', 0, count) < 0);
        double responseAt = timer.Elapsed.TotalMilliseconds;
        var result = JsonSerializer.Deserialize<NativePreviewResult>(response.ToString())
                     ?? throw new InvalidDataException("Empty native renderer response.");
        // Compared even for failed results, so a stale reply is never shown.
        if (result.RequestId != request.RequestId)
            throw new InvalidDataException("The renderer returned a different request. Nothing was displayed.");
        if (result.Success)
        {
            if (!Guid.TryParse(result.PartSizeId, out Guid returnedPartSizeId)
                || returnedPartSizeId == Guid.Empty
                || string.IsNullOrWhiteSpace(result.SourceFingerprint))
                throw new InvalidDataException("The renderer did not return a verified saved-record identity and fingerprint.");
            if (!Guid.TryParse(result.FamilyId, out Guid returnedFamilyId) || returnedFamilyId == Guid.Empty)
                throw new InvalidDataException("The renderer did not return a verified saved catalog family identity.");
            if (request.MatchAcrossCatalogFamilies && string.IsNullOrWhiteSpace(result.PartType))
                throw new InvalidDataException("Catalog-wide matching did not return the actual saved component class. Load the updated bridge in a fresh Plant session.");
            // A blank requested PartSizeId skips this check; a non-blank one that is not a GUID
            // always fails it.
            if (!string.IsNullOrWhiteSpace(request.PartSizeId)
                && (!Guid.TryParse(request.PartSizeId, out Guid requestedPartSizeId) || returnedPartSizeId != requestedPartSizeId))
                throw new InvalidDataException("The returned part identity does not match the requested size. Nothing was displayed.");
            if (!string.IsNullOrWhiteSpace(request.FamilyId)
                && (!Guid.TryParse(request.FamilyId, out Guid requestedFamilyId) || returnedFamilyId != requestedFamilyId))
                throw new InvalidDataException("The renderer returned a different catalog family. Nothing was displayed.");
        }
        measured?.Invoke(new NativeReloadTiming(
            engines[0],
            lookupMilliseconds,
            connectedAt - lookupMilliseconds,
            responseAt - connectedAt,
            timer.Elapsed.TotalMilliseconds - responseAt,
            timer.Elapsed.TotalMilliseconds,
            response.Length));
        return result;
    }
}
