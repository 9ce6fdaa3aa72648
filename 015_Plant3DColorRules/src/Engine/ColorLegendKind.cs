namespace Plant3DColorRules.Engine
{
    /// <summary>What a legend row stands for.</summary>
    public enum ColorLegendKind
    {
        /// <summary>A listed value with its own color.</summary>
        Value,
        /// <summary>Objects whose value is empty, in the empty-values color.</summary>
        EmptyValues,
        /// <summary>Objects with a value that is not listed, in the other-values color.</summary>
        OtherValues,
        /// <summary>Plant objects the set leaves in their own colors.</summary>
        Uncolored,
        /// <summary>Objects that are not Plant objects, when the set colors them too.</summary>
        NonPlant
    }
}
