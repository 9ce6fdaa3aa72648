// Stand-in for the CAD host's API: overrules (Autodesk.AutoCAD.Runtime.Overrule), the drawable overrule and
// drawing context of Autodesk.AutoCAD.GraphicsInterface. The stand-in's display (StandInDisplay) draws an
// object as the host does: its traits and geometry each pass through the registered drawable overrules.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class Overrule : RXObject
    {
        private static readonly List<KeyValuePair<RXClass, Overrule>> Registered = new List<KeyValuePair<RXClass, Overrule>>();

        /// <summary>Whether registered overrules run at all.</summary>
        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead)
        {
            lock (Registered)
            {
                if (Registered.Any(r => r.Key == targetClass && ReferenceEquals(r.Value, overrule)))
                    throw new Exception(ErrorStatus.DuplicateKey, "The overrule is already registered for " + targetClass.Name + ".");
                var entry = new KeyValuePair<RXClass, Overrule>(targetClass, overrule);
                if (addAtHead) Registered.Insert(0, entry); else Registered.Add(entry);
            }
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            lock (Registered) Registered.RemoveAll(r => r.Key == targetClass && ReferenceEquals(r.Value, overrule));
        }

        /// <summary>With a custom filter the overrule runs only for objects its IsApplicable accepts.</summary>
        public void SetCustomFilter() => HasCustomFilter = true;

        internal bool HasCustomFilter { get; private set; }

        public virtual bool IsApplicable(RXObject overruledSubject) => true;

        /// <summary>The overrules of that kind that apply to the object, head first; none while overruling is off.</summary>
        internal static List<T> Applicable<T>(RXObject subject) where T : Overrule
        {
            if (!Overruling) return new List<T>();
            List<KeyValuePair<RXClass, Overrule>> registered;
            lock (Registered) registered = Registered.ToList();
            var cls = subject.GetRXClass();
            return registered.Where(r => r.Value is T && cls.IsDerivedFrom(r.Key)).Select(r => (T)r.Value).Distinct()
                .Where(o => !o.HasCustomFilter || o.IsApplicable(subject)).ToList();
        }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>
    /// Overrides how objects are drawn. Each base method passes on to the next applicable overrule,
    /// and the last one to the object's own method.
    /// </summary>
    public class DrawableOverrule : Runtime.Overrule
    {
        public virtual int SetAttributes(Drawable drawable, DrawableTraits traits)
        {
            var next = Next(drawable);
            return next != null ? next.SetAttributes(drawable, traits) : drawable.SetAttributes(traits);
        }

        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            var next = Next(drawable);
            return next != null ? next.WorldDraw(drawable, wd) : drawable.WorldDraw(wd);
        }

        public virtual void ViewportDraw(Drawable drawable, ViewportDraw vd)
        {
            var next = Next(drawable);
            if (next != null) next.ViewportDraw(drawable, vd); else drawable.ViewportDraw(vd);
        }

        private DrawableOverrule? Next(Drawable drawable)
        {
            var chain = Applicable<DrawableOverrule>(drawable);
            int index = chain.IndexOf(this);
            return index >= 0 && index + 1 < chain.Count ? chain[index + 1] : null;
        }
    }

    /// <summary>The traits a drawable sets for itself (SetAttributes).</summary>
    public class DrawableTraits : SubEntityTraits { }

    /// <summary>What the drawing is for.</summary>
    public class Context
    {
        /// <summary>True while the graphics are generated for a plot.</summary>
        public bool IsPlotGeneration { get; internal set; }
    }

    /// <summary>
    /// Stand-in only: the host's display. Draw answers "what would the host draw for this object":
    /// its traits (SetAttributes) and geometry (WorldDraw), each through the registered drawable
    /// overrules, recorded in a WorldDraw.
    /// </summary>
    public static class StandInDisplay
    {
        public static WorldDraw Draw(Drawable drawable, bool plotGeneration = false)
        {
            var wd = new WorldDraw();
            wd.Context.IsPlotGeneration = plotGeneration;
            Render(drawable, wd);
            return wd;
        }

        /// <summary>A drawable drawn inside another (Geometry.Draw): its own traits while it draws, the outer ones after.</summary>
        internal static void DrawNested(Drawable drawable, WorldDraw wd)
        {
            var traits = wd.SubEntityTraits;
            var (color, transparency, lineWeight, layer, fill) = (traits.TrueColor, traits.Transparency, traits.LineWeight, traits.LayerId, traits.FillType);
            try { Render(drawable, wd); }
            finally { traits.TrueColor = color; traits.Transparency = transparency; traits.LineWeight = lineWeight; traits.LayerId = layer; traits.FillType = fill; }
        }

        private static bool Render(Drawable drawable, WorldDraw wd)
        {
            var chain = Runtime.Overrule.Applicable<DrawableOverrule>(drawable);
            var traits = (DrawableTraits)wd.SubEntityTraits;
            if (chain.Count > 0) chain[0].SetAttributes(drawable, traits); else drawable.SetAttributes(traits);
            return chain.Count > 0 ? chain[0].WorldDraw(drawable, wd) : drawable.WorldDraw(wd);
        }
    }
}
