/*
 * A loaded data source's validation data: its rows, the field, family and class names, and
 * case-insensitive lookups from class to family and from field to display name.
 */
using System;
using System.Collections.Generic;
using Plant3DDataBridge.DataAccess;

namespace Plant3DDataValidator.Models
{
    public sealed class ValidationDataSet
    {
        public ValidatorSourceOption Source { get; set; } = new();
        public List<ValidationRow> Rows { get; } = new();
        public List<string> Fields { get; } = new();
        public List<string> Families { get; } = new();
        public List<string> Classes { get; } = new();
        /// <summary>
        /// Keys are matched case-insensitively.
        /// </summary>
        public Dictionary<string, string> ClassFamilies { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> FieldDisplayNames { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Kept out of JSON serialization, so a saved and reloaded set has no proof object.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ODataReadProof? ODataProof { get; set; }

        public bool IsMetadataOnly { get; set; }
    }
}
