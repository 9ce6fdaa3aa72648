using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DClipper.Core;

/// <summary>
/// Regenerates drawings once the host is idle, so a clip change is redrawn after the command that made
/// it. Requests for one drawing are merged; a drawing that is not active waits until it is.
/// </summary>
internal static class ClipRegenScheduler
{
    private static readonly HashSet<Document> Pending = new();
    private static bool _hooked;

    public static void Request(Document? document)
    {
        if (document is null)
            return;
        lock (Pending)
        {
            Pending.Add(document);
            if (_hooked)
                return;
            _hooked = true;
        }
        Application.Idle += OnIdle;
    }

    /// <summary>Drops a pending request, for a drawing that is closing.</summary>
    public static void Forget(Document document)
    {
        lock (Pending)
            Pending.Remove(document);
    }

    public static void Shutdown()
    {
        Application.Idle -= OnIdle;
        lock (Pending)
        {
            Pending.Clear();
            _hooked = false;
        }
    }

    private static void OnIdle(object sender, EventArgs e)
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        // Only the active drawing can be regenerated, and not while a command runs in it.
        if (document is null || !string.IsNullOrEmpty(document.CommandInProgress))
            return;
        bool regen, done;
        lock (Pending)
        {
            regen = Pending.Remove(document);
            done = Pending.Count == 0;
            if (done)
                _hooked = false;
        }
        if (done)
            Application.Idle -= OnIdle;
        if (regen && !document.Database.IsDisposed)
            document.Editor.Regen();
    }
}
