// Stand-in for the CAD host's API: Autodesk.AutoCAD.PlottingServices.PlotReactorManager, the plot
// notifications. The stand-in host does not plot; RaiseBeginPlot/RaiseEndPlot stand for a plot run.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.PlottingServices
{
    public class BeginPlotEventArgs : EventArgs { }
    public class EndPlotEventArgs : EventArgs { }
    public delegate void BeginPlotEventHandler(object sender, BeginPlotEventArgs e);
    public delegate void EndPlotEventHandler(object sender, EndPlotEventArgs e);

    public class PlotReactorManager : IDisposable
    {
        private static readonly List<WeakReference<PlotReactorManager>> Managers = new List<WeakReference<PlotReactorManager>>();

        public PlotReactorManager() { lock (Managers) Managers.Add(new WeakReference<PlotReactorManager>(this)); }

        public event BeginPlotEventHandler? BeginPlot;
        public event EndPlotEventHandler? EndPlot;

        public void Dispose() { lock (Managers) Managers.RemoveAll(w => !w.TryGetTarget(out var m) || ReferenceEquals(m, this)); }

        // Stand-in hooks for the host program and tests: a plot starts / ends.
        public static void RaiseBeginPlot() { foreach (var m in Live()) m.BeginPlot?.Invoke(m, new BeginPlotEventArgs()); }
        public static void RaiseEndPlot() { foreach (var m in Live()) m.EndPlot?.Invoke(m, new EndPlotEventArgs()); }

        private static List<PlotReactorManager> Live()
        {
            var result = new List<PlotReactorManager>();
            lock (Managers) foreach (var w in Managers) if (w.TryGetTarget(out var m)) result.Add(m);
            return result;
        }
    }
}
