/*
 * Reads and writes the overview layout of a project as one indented JSON file: layout mode, point
 * positions, pinned paths, comments and detail pane width. Load never throws and never returns
 * null: a blank folder, a missing file, null JSON or parse errors all give a default snapshot.
 * Save creates the folder and lets IO exceptions reach the caller, while Delete ignores failures.
 * WPF Point values go through a private converter that writes them as {"X": .., "Y": ..} objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace PIDConnectorHelper.Core
{
    public sealed class OverviewLayoutSnapshot
    {
        /// <summary>
        /// The defaults here, such as the "DrawingNumber" mode and a pane width of 420, are also
        /// what Load returns when no usable file exists.
        /// </summary>
        public string LayoutMode { get; set; } = "DrawingNumber";
        public Dictionary<string, Point> Positions { get; set; } =
            new Dictionary<string, Point>(StringComparer.OrdinalIgnoreCase);
        public List<string> PinnedPaths { get; set; } = new List<string>();
        public Dictionary<string, string> Comments { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public double DetailPaneWidth { get; set; } = 420;
    }

    public static class OverviewLayoutStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// The converter is added in the static constructor so it is registered before the options
        /// are first used; System.Text.Json does not allow changing options after that.
        /// </summary>
        static OverviewLayoutStore()
        {
            JsonOptions.Converters.Add(new PointJsonConverter());
        }

        public static OverviewLayoutSnapshot Load(string projectFolder)
        {
            string path = LayoutPath(projectFolder);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return new OverviewLayoutSnapshot();

            try
            {
                var snapshot = JsonSerializer.Deserialize<OverviewLayoutSnapshot>(
                    File.ReadAllText(path), JsonOptions);
                return snapshot ?? new OverviewLayoutSnapshot();
            }
            catch
            {
                return new OverviewLayoutSnapshot();
            }
        }

        /// <summary>
        /// Unlike Load and Delete, Save does not catch errors, so directory or write failures reach
        /// the caller.
        /// </summary>
        public static void Save(string projectFolder, OverviewLayoutSnapshot snapshot)
        {
            string path = LayoutPath(projectFolder);
            if (string.IsNullOrWhiteSpace(path)) return;

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(path, JsonSerializer.Serialize(snapshot, JsonOptions));
        }

        public static void Delete(string projectFolder)
        {
            string path = LayoutPath(projectFolder);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

            try { File.Delete(path); }
            catch { /* ignore - this is only a cache/layout file */ }
        }

        public static string LayoutPath(string projectFolder)
        {
            // An empty string tells Load, Save and Delete that there is nothing to do.
            if (string.IsNullOrWhiteSpace(projectFolder)) return "";
            return Path.Combine(
                projectFolder,
                "Related Files",
                "Custom plugins",
                "PIDConnectorHelper",
                "PIDConnectorHelper.overview-layout.json");
        }

        private sealed class PointJsonConverter : JsonConverter<Point>
        {
            public override Point Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Any token other than an object, such as null or a number, reads as (0,0).
                if (reader.TokenType != JsonTokenType.StartObject) return default(Point);

                double x = 0;
                double y = 0;
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndObject)
                        return new Point(x, y);
                    if (reader.TokenType != JsonTokenType.PropertyName)
                        continue;

                    // After the property name, the reader moves to its value. Unknown properties
                    // are skipped with Skip so nested values do not break the loop, and a missing
                    // X or Y stays 0. Example: {"x":3,"Y":4,"Z":{}} reads as (3,4).
                    string name = reader.GetString();
                    if (!reader.Read()) break;
                    if (string.Equals(name, "X", StringComparison.OrdinalIgnoreCase))
                        x = reader.GetDouble();
                    else if (string.Equals(name, "Y", StringComparison.OrdinalIgnoreCase))
                        y = reader.GetDouble();
                    else
                        reader.Skip();
                }
                return new Point(x, y);
            }

            public override void Write(Utf8JsonWriter writer, Point value, JsonSerializerOptions options)
            {
                writer.WriteStartObject();
                writer.WriteNumber("X", value.X);
                writer.WriteNumber("Y", value.Y);
                writer.WriteEndObject();
            }
        }
    }
}
