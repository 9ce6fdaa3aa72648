/*
 * This file defines the JSON messages exchanged with the Script Studio page. StudioRequest.Parse
 * reads an inbound envelope and leaves missing or wrongly typed fields null. PreviewGeometry pulls
 * the optional bounding box and volume out of a request. StudioReply serializes outbound replies.
 * ParamDefinition checks Name=Value lists and extracts the parameter text from a typed test
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Plant3DScriptStudio.Core
{
    /// <summary>
    /// An inbound message from the Script Studio page, parsed out of the JSON
    /// envelope Studio.postMessage() sends.
    /// </summary>
    internal sealed class StudioRequest
    {
        /// <summary>
        /// Type becomes empty when "type" is missing or is not a string.
        /// </summary>
        public string Type { get; init; } = "";
        public string Script { get; init; }
        public string Source { get; init; }
        public Dictionary<string, string> Thumbnails { get; init; }
        public string TestCommand { get; init; }
        public string ParamDefinition { get; init; }
        public PreviewGeometry Preview { get; init; }

        /// <summary>Returns null and sets <paramref name="error"/> on malformed input.</summary>
        public static StudioRequest Parse(string json, out string error)
        {
            error = "";
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A message wrapped in a JSON string gets unwrapped.
                if (root.ValueKind == JsonValueKind.String)
                    return Parse(root.GetString() ?? "", out error);
                if (root.ValueKind != JsonValueKind.Object)
                {
                    error = "Message is not a JSON object.";
                    return null;
                }
                return new StudioRequest
                {
                    Type = GetString(root, "type") ?? "",
                    Script = GetString(root, "script"),
                    Source = GetString(root, "source"),
                    Thumbnails = root.TryGetProperty("thumbnails", out var t)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(t.GetRawText())
                        : null,
                    TestCommand = GetString(root, "testCommand"),
                    ParamDefinition = GetString(root, "paramDefinition"),
                    Preview = root.TryGetProperty("preview", out var p)
                        && p.ValueKind == JsonValueKind.Object
                        ? PreviewGeometry.From(p) : null
                };
            }
            catch (JsonException ex)
            {
                error = "Message is not valid JSON: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Non-string values such as numbers give null; they are not converted.
        /// </summary>
        private static string GetString(JsonElement obj, string name)
            => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
    }

    /// <summary>
    /// Optional visual check data sent with a verification request.
    /// </summary>
    internal sealed class PreviewGeometry
    {
        public double[] BboxMin { get; init; }
        public double[] BboxMax { get; init; }
        /// <summary>
        /// Null when "volume" is missing or is not a number.
        /// </summary>
        public double? Volume { get; init; }

        public static PreviewGeometry From(JsonElement obj)
        {
            return new PreviewGeometry
            {
                BboxMin = Vector(obj, "bboxMin"),
                BboxMax = Vector(obj, "bboxMax"),
                Volume = obj.TryGetProperty("volume", out var ev) &&
                    ev.ValueKind == JsonValueKind.Number
                        ? ev.GetDouble() : (double?)null
            };
        }

        /// <summary>
        /// The result is exactly three numbers or null, so [1,2] and [1,"2",3] both give null.
        /// </summary>
        private static double[] Vector(JsonElement obj, string name)
        {
            if (!obj.TryGetProperty(name, out var v) ||
                v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 3)
                return null;
            double[] result = new double[3];
            int index = 0;
            foreach (var item in v.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Number)
                    return null;
                result[index++] = item.GetDouble();
            }
            return result;
        }
    }

    /// <summary>
    /// A reply to the Script Studio page. bboxMin/bboxMax/volume are always
    /// written, as explicit JSON null when absent, so receivers never see a
    /// missing property.
    /// </summary>
    internal sealed class StudioReply
    {
        public const string Status = "plant.status";
        public const string TestResult = "plant.testResult";
        public const string VerifyResult = "plant.verifyResult";
        public string Type { get; init; } = Status;
        public bool Ok { get; init; }
        public string Script { get; init; }
        public string Message { get; init; } = "";
        public double[] BboxMin { get; init; }
        public double[] BboxMax { get; init; }
        public double? Volume { get; init; }
        public bool? Match { get; init; }
        public string Path { get; init; }

        /// <summary>
        /// bboxMin, bboxMax and volume are always added, serialized as JSON null when unset, while
        /// script, match and path appear only when set.
        /// </summary>
        public string ToJson()
        {
            var fields = new Dictionary<string, object>
            {
                ["type"] = Type,
                ["ok"] = Ok,
                ["message"] = Message,
                ["bboxMin"] = BboxMin,
                ["bboxMax"] = BboxMax,
                ["volume"] = Volume
            };
            if (Script != null) fields["script"] = Script;
            if (Match.HasValue) fields["match"] = Match.Value;
            if (Path != null) fields["path"] = Path;
            return JsonSerializer.Serialize(fields);
        }
    }

    /// <summary>
    /// Handling of Plant's comma-separated Name=Value parameter definitions.
    /// </summary>
    internal static class ParamDefinition
    {
        /// <summary>
        /// A name is a letter or underscore followed by up to 63 word characters. A value has up to
        /// 256 characters, none of them a comma, backslash, quote, parenthesis, semicolon, tab or
        /// line break.
        /// </summary>
        private static readonly Regex PairRegex =
            new Regex(@"^[A-Za-z_][A-Za-z0-9_]{0,63}=[^,\\""()\r\n\t;]{0,256}$",
                RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches the whole command, such as (TESTACPSCRIPT1 "Pipe" "A=1,B=2"), without regard to
        /// case. The params group cannot contain quotes or backslashes.
        /// </summary>
        private static readonly Regex TestCommandRegex =
            new Regex(
                @"^\(\s*TESTACPSCRIPT1\s+""(?<name>[A-Za-z_][A-Za-z0-9_]{0,63})""\s+""(?<params>[^""\\]*)""\s*\)$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Null is invalid, blank is valid, and more than 4096 trimmed characters is invalid.
        /// Otherwise every comma piece must match on its own, so "A=1,,B=2" and a trailing comma
        /// fail on their empty piece.
        /// </summary>
        public static bool IsValid(string definition)
        {
            if (definition == null) return false;
            string defs = definition.Trim();
            if (defs.Length == 0) return true;
            if (defs.Length > 4096) return false;
            return defs.Split(',').All(pair => PairRegex.IsMatch(pair.Trim()));
        }

        /// <summary>
        /// Empty pieces and surrounding whitespace are dropped, so " A=1 , ,B=2 " becomes
        /// "A=1,B=2".
        /// </summary>
        public static string Normalize(string definition)
            => string.Join(",", definition.Trim().Split(
                new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0));

        /// <summary>
        /// The regex ignores case, but the script name is compared ordinally, so "pipe" does not
        /// match scriptName "Pipe". The returned parameter text is not checked here.
        /// </summary>
        public static string FromTestCommand(string testCommand, string scriptName)
        {
            if (string.IsNullOrWhiteSpace(testCommand)) return null;
            var match = TestCommandRegex.Match(testCommand.Trim());
            if (!match.Success) return null;
            if (!string.Equals(match.Groups["name"].Value, scriptName,
                StringComparison.Ordinal)) return null;
            return match.Groups["params"].Value;
        }
    }

}
