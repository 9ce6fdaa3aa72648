using System;
using Autodesk.AutoCAD.ApplicationServices;

namespace Plant3DScriptStudio.Core
{
    /// <summary>
    /// A deployed script waiting for the main-thread test command.
    /// </summary>
    internal sealed record PendingTest(
        string Script,
        string ParamDefinition,
        string DeployedPath,
        Document Document,
        Action<StudioReply> Reply);
}
