/*
 * Reads and writes a project's list of named overview views as one JSON array in the plugin's
 * folder. Each view holds a filter, an open-only flag, a viewport offset, a zoom, hidden row
 * paths, positions and layout and label modes. Load returns an empty list for a blank folder, a
 * missing file, null JSON or a parse error. Save replaces the whole file with the list it is
 * given, so removing a view means saving the list without it. Point values use the same {"X", "Y"}
 * object converter as the layout store, kept as this class's own copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace PIDConnectorHelper.Core
{
    public sealed class OverviewView
    {
        public string Name { get; set; } = "";
        public string Filter { get; set; } = "";
        /// <summary>
        /// A view's properties start as an empty name and filter, OpenOnly false, zero offsets,
        /// zoom 1.0 and the "DrawingNumber"/"MaxSize" modes; a JSON view that omits a property
        /// keeps that default.
        /// </summary>
        public bool OpenOnly { get; set; }
        public double ViewportX { get; set; }
        public double ViewportY { get; set; }

        /// <summary>
        /// Row paths the user removed in this view.
        /// </summary>
        public List<string> HiddenPaths { get; set; } = new List<string>();

        public Dictionary<string, Point> Positions { get; set; } =
            new Dictionary<string, Point>(StringComparer.OrdinalIgnoreCase);
        public string LayoutMode { get; set; } = "DrawingNumber";
        public string LabelMode { get; set; } = "MaxSize";
        public double Zoom { get; set; } = 1.0;
    }

    public static class OverviewViewStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Registered in the static constructor so the converter is in place before the options are
        /// first used, after which they cannot be changed.
        /// </summary>
        static OverviewViewStore()
        {
            JsonOptions.Converters.Add(new PointJsonConverter());
        }

        public static List<OverviewView> Load(string projectFolder)
        {
            string path = ViewsPath(projectFolder);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return new List<OverviewView>();

            try
            {
                var list = JsonSerializer.Deserialize<List<OverviewView>>(
                    File.ReadAllText(path), JsonOptions);
                return list ?? new List<OverviewView>();
            }
            catch
            {
                return new List<OverviewView>();
            }
        }

        /// <summary>
        /// Directory or write errors are not caught here and reach the caller.
        /// </summary>
        public static void Save(string projectFolder, IReadOnlyList<OverviewView> views)
        {
            string path = ViewsPath(projectFolder);
            if (string.IsNullOrWhiteSpace(path)) return;

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(path, JsonSerializer.Serialize(views, JsonOptions));
        }

        public static string ViewsPath(string projectFolder)
        {
            // A blank folder yields "", which makes Load return an empty list and Save do nothing.
            if (string.IsNullOrWhiteSpace(projectFolder)) return "";
            return Path.Combine(new[]
            {
                projectFolder,
                "Related Files",
                "Custom plugins",
                "PIDConnectorHelper",
                "PIDConnectorHelper.overview-views.json"
            });
        }

        private sealed class PointJsonConverter : JsonConverter<Point>
        {
            public override Point Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Any token other than an object reads as (0,0).
                if (reader.TokenType != JsonTokenType.StartObject) return default(Point);

                double x = 0;
                double y = 0;
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndObject)
                        return new Point(x, y);
                    if (reader.TokenType != JsonTokenType.PropertyName)
                        continue;

                    // After the property name, the reader moves to its value; X and Y are matched
                    // ignoring case, other properties are skipped, and a missing coordinate stays
                    // 0.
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
                // Writes the X and Y names with exactly the capitalisation that Read matches.
                writer.WriteStartObject();
                writer.WriteNumber("X", value.X);
                writer.WriteNumber("Y", value.Y);
                writer.WriteEndObject();
            }
        }
    }
}
