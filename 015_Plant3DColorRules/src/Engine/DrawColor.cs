/*
 * Turns a RuleColor into ready-to-draw forms: an ACI index, or an RGB value kept both as
 * EntityColor for sub-entity traits and as Color for entities. ApplyTo writes the matching one
 * onto either target.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Plant3DColorRules.Models;

namespace Plant3DColorRules.Engine
{
    internal sealed class DrawColor
    {
        private DrawColor(RuleColor source)
        {
            Source = source.Clone();
            if (source.Kind == RuleColorKind.Rgb)
            {
                IsAci = false;
                TrueColor = new EntityColor(source.R, source.G, source.B);
                Color = Color.FromRgb(source.R, source.G, source.B);
            }
            else
            {
                IsAci = true;
                // An index outside 1 to 255, such as 0 or 256, falls back to 7.
                Aci = source.Aci is >= 1 and <= 255 ? source.Aci : (short)7;
                TrueColor = new EntityColor(ColorMethod.ByAci, Aci);
                Color = Color.FromColorIndex(ColorMethod.ByAci, Aci);
            }
        }

        public RuleColor Source { get; }
        public bool IsAci { get; }
        public short Aci { get; }
        public EntityColor TrueColor { get; }
        public Color Color { get; }

        public static DrawColor From(RuleColor color) => new DrawColor(color);

        public void ApplyTo(SubEntityTraits traits)
        {
            // ACI colors set the traits' index; RGB colors set the true color.
            if (IsAci) traits.Color = Aci;
            else traits.TrueColor = TrueColor;
        }

        public void ApplyTo(Entity piece)
        {
            if (IsAci) piece.ColorIndex = Aci;
            else piece.Color = Color;
        }
    }
}
