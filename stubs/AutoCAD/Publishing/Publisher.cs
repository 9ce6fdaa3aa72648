// Stand-in for the CAD host's API: Autodesk.AutoCAD.Publishing, the Publish notifications
// (Application.Publisher). The host stand-in's PUBLISH command (PublishCommand) raises them.
using System;
using Autodesk.AutoCAD.PlottingServices;

namespace Autodesk.AutoCAD.Publishing
{
    public class PublishEventArgs : EventArgs
    {
        public PublishEventArgs(string dwfFileName) { DwfFileName = dwfFileName; }
        public string DwfFileName { get; }
    }
    public delegate void PublishEventHandler(object sender, PublishEventArgs e);

    public class AboutToBeginPublishingEventArgs : EventArgs
    {
        public AboutToBeginPublishingEventArgs(DsdData dsdData) { DsdData = dsdData; }
        public DsdData DsdData { get; }
    }
    public delegate void AboutToBeginPublishingEventHandler(object sender, AboutToBeginPublishingEventArgs e);

    public sealed class Publisher
    {
        internal Publisher() { }
        public event AboutToBeginPublishingEventHandler? AboutToBeginPublishing;
        public event PublishEventHandler? EndPublish;
        public event PublishEventHandler? CancelledOrFailedPublishing;

        internal void RaiseAboutToBeginPublishing(DsdData data) => AboutToBeginPublishing?.Invoke(this, new AboutToBeginPublishingEventArgs(data));
        internal void RaiseEndPublish(string file) => EndPublish?.Invoke(this, new PublishEventArgs(file));
        internal void RaiseCancelledOrFailedPublishing(string file) => CancelledOrFailedPublishing?.Invoke(this, new PublishEventArgs(file));
    }
}
