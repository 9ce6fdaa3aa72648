using System;
using Autodesk.AutoCAD.ApplicationServices;

namespace Plant3DScriptStudio.Core
{
    /// <summary>
    /// A visual check waiting for the main-thread verifier command.
    /// </summary>
    internal sealed record PendingVerify(
        string Script,
        string ParamDefinition,
        PreviewGeometry Preview,
        Document Document,
        Action<StudioReply> Reply);
}
