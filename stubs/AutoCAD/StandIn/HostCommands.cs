// Stand-in for the CAD host: the host's own commands that the add-in starts with SendStringToExecute
// (PUBLISH). The host stand-in program runs them when no add-in command has the name.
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
        };

        public static bool TryGet(string name, out Action<Document>? command) => Commands.TryGetValue(name, out command);
    }
}
