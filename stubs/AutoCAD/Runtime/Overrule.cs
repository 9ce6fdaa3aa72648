// Stand-in for the CAD host's API: Overrule (Autodesk.AutoCAD.Runtime) and DrawableOverrule (GraphicsInterface).
// Overrules are kept per RX class; the stand-in's graphics (GraphicsSystem.View snapshots) consult them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class Overrule : RXObject
    {
        private static readonly List<(RXClass Class, Overrule Overrule)> Registered = new List<(RXClass, Overrule)>();
        private bool _customFilter;

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead)
        {
            lock (Registered)
            {
                if (addAtHead) Registered.Insert(0, (targetClass, overrule));
                else Registered.Add((targetClass, overrule));
            }
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            lock (Registered) Registered.RemoveAll(r => r.Class == targetClass && ReferenceEquals(r.Overrule, overrule));
        }

        protected void SetCustomFilter() => _customFilter = true;
        public virtual bool IsApplicable(RXObject overruledSubject) => true;

        /// <summary>Stand-in: the overrules that apply to a subject while overruling is on.</summary>
        internal static IEnumerable<Overrule> ApplicableTo(RXObject subject)
        {
            if (!Overruling) return Enumerable.Empty<Overrule>();
            List<(RXClass Class, Overrule Overrule)> registered;
            lock (Registered) registered = Registered.ToList();
            return registered.Where(r => r.Class.Type.IsInstanceOfType(subject) && (!r.Overrule._customFilter || r.Overrule.IsApplicable(subject)))
                .Select(r => r.Overrule).ToList();
        }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class DrawableOverrule : Runtime.Overrule
    {
        /// <summary>The default draws the subject itself.</summary>
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) { wd.SubjectDrawn = true; return drawable.WorldDraw(wd); }
        public virtual void ViewportDraw(Drawable drawable, ViewportDraw vd) { vd.SubjectDrawn = true; drawable.ViewportDraw(vd); }
    }
}
