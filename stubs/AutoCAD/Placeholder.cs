namespace Autodesk.AutoCAD.Runtime { }
