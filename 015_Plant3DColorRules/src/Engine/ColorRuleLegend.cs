/*
 * Immutable data holders for a color-rule legend. Each ColorLegendItem pairs a label and value
 * with a RuleColor, a count and an optional list of values. ColorRuleLegend groups those items
 * with totals for colored objects, objects carrying the property, and drawings.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DColorRules.Models;

namespace Plant3DColorRules.Engine
{
    public sealed class ColorLegendItem
    {
        public ColorLegendItem(ColorLegendKind kind, string label, string value, RuleColor color,
            int count, IReadOnlyList<string> values = null)
        {
            Kind = kind;
            Label = label;
            Value = value;
            Color = color;
            Count = count;
            // A null values argument becomes an empty array, so Values is never null.
            Values = values ?? Array.Empty<string>();
        }

        public ColorLegendKind Kind { get; }
        public string Label { get; }
        public string Value { get; }
        public RuleColor Color { get; }
        public int Count { get; }
        public IReadOnlyList<string> Values { get; }
    }

    public sealed class ColorRuleLegend
    {
        /// <summary>
        /// Shared instance with blank names, no items and zero totals, for which IsEmpty is true.
        /// </summary>
        public static readonly ColorRuleLegend Empty = new ColorRuleLegend(
            "", "", Array.Empty<ColorLegendItem>(), 0, 0, 0);

        public ColorRuleLegend(string setName, string propertyName, IReadOnlyList<ColorLegendItem> items,
            int coloredObjects, int objectsWithProperty, int drawings)
        {
            SetName = setName;
            PropertyName = propertyName;
            Items = items;
            ColoredObjects = coloredObjects;
            ObjectsWithProperty = objectsWithProperty;
            Drawings = drawings;
        }

        public string SetName { get; }
        public string PropertyName { get; }
        public IReadOnlyList<ColorLegendItem> Items { get; }
        public int ColoredObjects { get; }
        public int ObjectsWithProperty { get; }
        public int Drawings { get; }
        /// <summary>
        /// Depends only on the item count and not on the totals, so a legend with zero counts but
        /// some items is not empty.
        /// </summary>
        public bool IsEmpty => Items.Count == 0;
    }
}
