// Stand-in for the CAD host's API: SystemObjects.DynamicLinker (loading of host modules) and LispDataType.
// The stand-in loads no native code: a module counts as loaded once its file is found.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    public sealed class DynamicLinker
    {
        private readonly List<string> _loaded = new List<string>();

        public StringCollection GetLoadedModules()
        {
            var modules = new StringCollection();
            lock (_loaded) foreach (var module in _loaded) modules.Add(module);
            return modules;
        }

        /// <summary>Finds the module file (as given, or in the host's folder); throws when there is none.</summary>
        public bool LoadModule(string fileName, bool printIt, bool asCommand)
        {
            var path = File.Exists(fileName) ? Path.GetFullPath(fileName) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(fileName));
            if (!File.Exists(path)) throw new Exception(ErrorStatus.FileNotFound, "Cannot find module " + fileName);
            lock (_loaded) if (!_loaded.Contains(path)) _loaded.Add(path);
            return true;
        }
    }

    public enum LispDataType
    {
        None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005, ObjectId = 5006, SelectionSet = 5007,
        Orientation = 5008, Point3d = 5009, Int32 = 5010, Void = 5014, ListBegin = 5016, ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021,
    }
}
