// Stand-in for the CAD host: the host's own commands that the add-in starts with SendStringToExecute
// (PUBLISH; SAVEALL, which saves every open named drawing that is not read-only to its file). The host
// stand-in program runs them when no add-in command has the name.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.StandIn
{
    public static class HostCommands
    {
        private static readonly Dictionary<string, Action<Document>> Commands = new Dictionary<string, Action<Document>>(StringComparer.OrdinalIgnoreCase)
        {
            ["PUBLISH"] = Publishing.PublishCommand.Run,
            ["SAVEALL"] = _ => { foreach (var d in ApplicationServices.Core.Application.DocumentManager) if (d.IsNamedDrawing && !d.IsReadOnly) d.Database.SaveAs(d.Name, DatabaseServices.DwgVersion.Current); },
        };

        public static bool TryGet(string name, out Action<Document>? command) => Commands.TryGetValue(name, out command);
    }
}
