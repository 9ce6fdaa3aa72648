/*
 * Builds and checks drawing file names from an ordered list of naming segments set up per drawing
 * type. TryCreate takes either the explicit segment list or one parsed from a legacy
 * "{Counter}"/"{Date:fmt}" template string, validates it, and keeps clones of the segments plus
 * the counter width. Render walks those segments in order, filling in the counter, date, project
 * values and user inputs, and checks Windows file-name rules before appending ".dwg".
 * CreateCounterRegex walks the same segments to build an anchored regex whose "counter" group
 * pulls the number out of existing file names, so the two switches must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Plant3DDrawingRegister.Config;

namespace Plant3DDrawingRegister.Core
{
	public sealed class DrawingNamePattern
	{
		/// <summary>
		/// Matches "{Counter}" or "{Date:format}" in any casing; the arg group keeps its leading
		/// colon, so "{Date:yyMM}" yields arg ":yyMM".
		/// </summary>
		private static readonly Regex LegacyTokenRegex = new Regex(@"\{(?<name>Counter|Date)(?<arg>:[^}]+)?\}",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private readonly IReadOnlyList<DrawingNameSegment> _segments;
		/// <summary>
		/// Counter width from the config: the zero-padding length in Render and the minimum digit
		/// count of the counter group in CreateCounterRegex.
		/// </summary>
		private readonly int _width;

		/// <summary>
		/// Private, so instances come only from TryCreate after validation has passed.
		/// </summary>
		private DrawingNamePattern(IReadOnlyList<DrawingNameSegment> segments, int width)
		{
			_segments = segments;
			_width = width;
		}

		public IReadOnlyList<DrawingNameSegment> Segments => _segments;

		public bool HasCounter => _segments.Any(segment => segment.Type == DrawingNameSegmentType.Counter);

		/// <summary>
		/// Free-text and choice segments in template order; Render looks up their values in the
		/// inputs dictionary by segment Id.
		/// </summary>
		public IEnumerable<DrawingNameSegment> UserInputSegments =>
			_segments.Where(segment => segment.Type == DrawingNameSegmentType.FreeText
				|| segment.Type == DrawingNameSegmentType.Choice);

		/// <summary>
		/// Reports problems through error and a false result instead of throwing. Counter width,
		/// start and step are checked only when the template has a Counter segment. Any exception
		/// from ValidateSegments becomes the error text.
		/// </summary>
		public static bool TryCreate(DrawingTypeConfig config, out DrawingNamePattern pattern, out string error)
		{
			pattern = null;
			error = "";
			var effective = GetEffectiveSegments(config);
			if (effective.Count == 0)
			{
				error = "Add at least one naming segment.";
				return false;
			}
			if (effective.Count(segment => segment.Type == DrawingNameSegmentType.Counter) > 1)
			{
				error = "The template may contain at most one Counter segment.";
				return false;
			}
			var hasCounter = effective.Any(segment => segment.Type == DrawingNameSegmentType.Counter);
			if (hasCounter && (config.CounterWidth < 1 || config.CounterWidth > 12))
			{
				error = "Counter width must be between 1 and 12.";
				return false;
			}
			if (hasCounter && (config.CounterStart < 0 || config.CounterStep < 1))
			{
				error = "Counter start must be zero or greater and step must be at least 1.";
				return false;
			}
			try
			{
				// ValidateSegments writes generated IDs onto the effective segment objects, which
				// are config.Segments itself when that list is non-empty, before Clone is called.
				ValidateSegments(effective);
				pattern = new DrawingNamePattern(effective.Select(segment => segment.Clone()).ToList(), config.CounterWidth);
				return true;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}

		public string Render(long counter, string relativeFolder, DateTime date,
			IReadOnlyDictionary<string, string> inputs = null, PlantProjectContext project = null)
		{
			var rendered = new StringBuilder();
			foreach (var segment in _segments)
			{
				switch (segment.Type)
				{
					case DrawingNameSegmentType.Fixed:
					case DrawingNameSegmentType.Separator:
						rendered.Append(segment.Value);
						break;
					case DrawingNameSegmentType.Counter:
						// A format of width zeros pads the counter. Width 4 with counter 7 gives
						// "0007", while 12345 stays "12345" because the custom format never
						// truncates.
						rendered.Append(counter.ToString(new string('0', _width), CultureInfo.InvariantCulture));
						break;
					case DrawingNameSegmentType.Date:
						rendered.Append(date.ToString(segment.DateFormat, CultureInfo.InvariantCulture));
						break;
					case DrawingNameSegmentType.ProjectLookup:
						rendered.Append(ResolveLookup(segment, project));
						break;
					case DrawingNameSegmentType.FreeText:
						rendered.Append(ResolveFreeText(segment, inputs));
						break;
					case DrawingNameSegmentType.Choice:
						rendered.Append(ResolveChoice(segment, inputs));
						break;
					default:
						throw new InvalidOperationException($"Unsupported segment type '{segment.Type}'.");
				}
			}
			// The result is trimmed, and a trailing ".dwg" from a literal segment is removed so
			// the extension is not doubled. The checks below, including the 240-character limit,
			// therefore apply to the name without its extension.
			var fullFileName = rendered.ToString().Trim();
			if (fullFileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
				fullFileName = fullFileName.Substring(0, fullFileName.Length - 4);
			if (string.IsNullOrWhiteSpace(fullFileName))
				throw new InvalidOperationException("The naming template produced an empty file name.");
			if (fullFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				throw new InvalidOperationException($"The generated file name '{fullFileName}' contains invalid characters.");
			if (fullFileName.EndsWith(".", StringComparison.Ordinal) || fullFileName.Length > 240)
				throw new InvalidOperationException("The generated file name ends with a period or is longer than 240 characters.");
			if (IsReservedWindowsName(fullFileName))
				throw new InvalidOperationException($"The generated file name '{fullFileName}' is reserved by Windows.");
			return fullFileName + ".dwg";
		}

		/// <summary>
		/// Matches whole names built from the current template, with date and project values taken
		/// from the arguments. Free-text and choice parts accept any allowed value, so existing
		/// drawings match whatever the user typed.
		/// </summary>
		public Regex CreateCounterRegex(string relativeFolder, DateTime date, PlantProjectContext project = null)
		{
			var pattern = new StringBuilder("\\A");
			foreach (var segment in _segments)
			{
				switch (segment.Type)
				{
					case DrawingNameSegmentType.Fixed:
					case DrawingNameSegmentType.Separator:
						pattern.Append(Regex.Escape(segment.Value));
						break;
					case DrawingNameSegmentType.Counter:
						// At least _width digits and no upper bound, so numbers that outgrew the
						// padding still match. Width 3 gives (?<counter>\d{3,}).
						pattern.Append($@"(?<counter>\d{{{_width},}})");
						break;
					case DrawingNameSegmentType.Date:
						pattern.Append(DateRegex(segment.DateFormat));
						break;
					case DrawingNameSegmentType.ProjectLookup:
						pattern.Append(Regex.Escape(ResolveLookup(segment, project)));
						break;
					case DrawingNameSegmentType.FreeText:
						var inputExpression = NormalizeEmbeddedRegex(segment.ValidationRegex);
						// With no validation regex, this accepts 1 to MaxLength characters other
						// than backslash, slash and :*?"<>|. MaxLength 10 gives a quantifier of
						// {1,10}.
						if (string.IsNullOrWhiteSpace(inputExpression))
							inputExpression = $@"[^\\/:*?""<>|]{{1,{segment.MaxLength}}}";
						// An optional segment makes its whole group optional, matching names
						// rendered with that input left empty.
						pattern.Append(segment.Required
							? $"(?:{inputExpression})"
							: $"(?:{inputExpression})?");
						break;
					case DrawingNameSegmentType.Choice:
						// Values are escaped, so "A.1" and "B" give (?:A\.1|B).
						var alternatives = string.Join("|", segment.Choices.Select(choice => Regex.Escape(choice.Value)));
						pattern.Append(segment.Required ? $"(?:{alternatives})" : $"(?:{alternatives})?");
						break;
				}
			}
			// A template whose literal text already ends in ".dwg" has that suffix escaped into
			// the pattern; otherwise the extension is allowed but not required.
			var describedName = Describe(_segments);
			if (!describedName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
				pattern.Append(@"(?:\.dwg)?");
			pattern.Append(@"\z");
			// IgnoreCase lets names that differ from the template only in letter case still match
			// and yield a counter.
			return new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		/// <summary>
		/// The explicit segment list takes priority; the legacy Pattern string is parsed only when
		/// that list is null or empty.
		/// </summary>
		public static IReadOnlyList<DrawingNameSegment> GetEffectiveSegments(DrawingTypeConfig config)
		{
			return config.Segments != null && config.Segments.Count > 0
				? config.Segments
				: FromLegacyPattern(config.Pattern);
		}

		/// <summary>
		/// Literal text between tokens is split into Separator and Fixed segments.
		/// "P-{Counter}_{Date:yyMM}" becomes Fixed "P", Separator "-", Counter, Separator "_", Date
		/// "yyMM". A blank or null pattern gives an empty list, which TryCreate rejects.
		/// </summary>
		public static List<DrawingNameSegment> FromLegacyPattern(string pattern)
		{
			var raw = pattern?.Trim() ?? "";
			if (raw.Length == 0) return new List<DrawingNameSegment>();
			var result = new List<DrawingNameSegment>();
			var position = 0;
			foreach (Match match in LegacyTokenRegex.Matches(raw))
			{
				AddLiteralSegments(result, raw.Substring(position, match.Index - position));
				var name = match.Groups["name"].Value;
				var argument = match.Groups["arg"].Value;
				if (name.Equals("Counter", StringComparison.OrdinalIgnoreCase))
				{
					result.Add(new DrawingNameSegment
					{
						Type = DrawingNameSegmentType.Counter,
						Label = "Drawing number"
					});
				}
				else if (name.Equals("Date", StringComparison.OrdinalIgnoreCase))
				{
					// A "{Date}" token with no argument falls back to "yyyyMMdd"; any argument on
					// a Counter token is ignored.
					result.Add(new DrawingNameSegment
					{
						Type = DrawingNameSegmentType.Date,
						DateFormat = argument.StartsWith(":", StringComparison.Ordinal)
							? argument.Substring(1)
							: "yyyyMMdd"
					});
				}
				position = match.Index + match.Length;
			}
			AddLiteralSegments(result, raw.Substring(position));
			return result;
		}

		/// <summary>
		/// Text form of the template, with input, choice, project, date and counter parts as brace
		/// placeholders; CreateCounterRegex also uses it to test for a literal ".dwg" ending.
		/// </summary>
		public static string Describe(IEnumerable<DrawingNameSegment> segments)
		{
			return string.Concat(segments.Select(segment =>
			{
				switch (segment.Type)
				{
					case DrawingNameSegmentType.Fixed:
					case DrawingNameSegmentType.Separator:
						return segment.Value;
					case DrawingNameSegmentType.FreeText:
						return "{Input:" + segment.Label + "}";
					case DrawingNameSegmentType.Choice:
						return "{Choice:" + segment.Label + "}";
					case DrawingNameSegmentType.ProjectLookup:
						return $"{{Project:{segment.LookupSource}}}";
					case DrawingNameSegmentType.Date:
						return "{Date:" + segment.DateFormat + "}";
					case DrawingNameSegmentType.Counter:
						return "{Counter}";
					default:
						return "";
				}
			}));
		}

		/// <summary>
		/// One-line label for a segment list, with the chosen lookup shown by its display name.
		/// </summary>
		public static string SegmentSummary(DrawingNameSegment segment)
		{
			switch (segment.Type)
			{
				case DrawingNameSegmentType.Fixed: return "Fixed · " + segment.Value;
				case DrawingNameSegmentType.Separator: return "Separator · " + segment.Value;
				case DrawingNameSegmentType.FreeText: return "Free text · " + segment.Label;
				case DrawingNameSegmentType.Choice: return $"Choice · {segment.Label} ({segment.Choices.Count} values)";
				case DrawingNameSegmentType.ProjectLookup: return "Project lookup · " + ProjectLookupDisplayName(segment.LookupSource);
				case DrawingNameSegmentType.Date: return "Date · " + segment.DateFormat;
				case DrawingNameSegmentType.Counter: return "Counter";
				default: return segment.Type.ToString();
			}
		}

		/// <summary>
		/// Missing IDs get a new GUID in "N" form (32 hex digits). Duplicates are compared
		/// case-insensitively because the IDs key the inputs dictionary.
		/// </summary>
		private static void ValidateSegments(IReadOnlyList<DrawingNameSegment> segments)
		{
			var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var segment in segments)
			{
				if (string.IsNullOrWhiteSpace(segment.Id))
					segment.Id = Guid.NewGuid().ToString("N");
				if (!usedIds.Add(segment.Id))
					throw new InvalidOperationException("Every segment must have a unique internal ID.");
				switch (segment.Type)
				{
					case DrawingNameSegmentType.Fixed:
					case DrawingNameSegmentType.Separator:
						if (string.IsNullOrEmpty(segment.Value))
							throw new InvalidOperationException($"{segment.Type} cannot be empty.");
						if (segment.Value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
							throw new InvalidOperationException($"{segment.Type} contains a character that is invalid in a file name.");
						break;
					case DrawingNameSegmentType.FreeText:
						RequireLabel(segment);
						if (segment.MaxLength < 1 || segment.MaxLength > 100)
							throw new InvalidOperationException($"'{segment.Label}' maximum length must be between 1 and 100.");
						if (!string.IsNullOrWhiteSpace(segment.ValidationRegex))
						{
							// The group name "counter" is reserved because this regex is embedded
							// next to the counter group that CreateCounterRegex reads.
							if (Regex.IsMatch(segment.ValidationRegex, @"\(\?<counter>", RegexOptions.IgnoreCase))
								throw new InvalidOperationException($"'{segment.Label}' regex may not define the reserved group name 'counter'.");
							// Built only so that invalid regex syntax throws here, and TryCreate
							// reports the message, instead of failing later during rendering.
							var _ = new Regex(@"\A(?:" + NormalizeEmbeddedRegex(segment.ValidationRegex) + @")\z");
						}
						break;
					case DrawingNameSegmentType.Choice:
						RequireLabel(segment);
						if (segment.Choices.Count == 0)
							throw new InvalidOperationException($"Choice '{segment.Label}' needs at least one value.");
						if (segment.Choices.Any(choice => string.IsNullOrWhiteSpace(choice.DisplayName)))
							throw new InvalidOperationException($"Choice '{segment.Label}' contains an empty description.");
						if (segment.Choices.Any(choice => string.IsNullOrWhiteSpace(choice.Value)))
							throw new InvalidOperationException($"Choice '{segment.Label}' contains an empty value.");
						if (segment.Choices.Any(choice => choice.Value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
							throw new InvalidOperationException($"Choice '{segment.Label}' contains an invalid file-name character.");
						if (segment.Choices.Select(choice => choice.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count()
							!= segment.Choices.Count)
						{
							throw new InvalidOperationException($"Choice '{segment.Label}' contains duplicate values.");
						}
						// Descriptions are compared with the current culture's rules, while values
						// use ordinal comparison, as in ResolveChoice.
						if (segment.Choices.Select(choice => choice.DisplayName).Distinct(StringComparer.CurrentCultureIgnoreCase).Count()
							!= segment.Choices.Count)
						{
							throw new InvalidOperationException($"Choice '{segment.Label}' contains duplicate descriptions.");
						}
						break;
					case DrawingNameSegmentType.Date:
						if (string.IsNullOrWhiteSpace(segment.DateFormat))
							throw new InvalidOperationException("Date format cannot be empty.");
						// Formats that produce names, such as "MMM" or "ddd", yield letters and
						// are rejected; only today's output is tested.
						if (DateTime.Today.ToString(segment.DateFormat, CultureInfo.InvariantCulture).Any(char.IsLetter))
							throw new InvalidOperationException("Date formats must produce digits and separators only.");
						break;
				}
			}
		}

		private static string ResolveFreeText(DrawingNameSegment segment, IReadOnlyDictionary<string, string> inputs)
		{
			// A missing input counts as empty, and the value is trimmed before the length and
			// format checks. An optional field left empty renders nothing.
			var value = (inputs != null && inputs.TryGetValue(segment.Id, out var supplied) ? supplied : "").Trim();
			if (segment.Required && value.Length == 0)
				throw new InvalidOperationException($"Enter {segment.Label}.");
			if (value.Length > segment.MaxLength)
				throw new InvalidOperationException($"{segment.Label} may contain at most {segment.MaxLength} characters.");
			// The format check runs only on non-empty values, using the same normalization and
			// anchors as ValidateSegments.
			if (!string.IsNullOrWhiteSpace(segment.ValidationRegex) && value.Length > 0 &&
				!Regex.IsMatch(value, @"\A(?:" + NormalizeEmbeddedRegex(segment.ValidationRegex) + @")\z",
					RegexOptions.CultureInvariant))
			{
				throw new InvalidOperationException($"{segment.Label} does not match the configured format.");
			}
			return value;
		}

		private static string ResolveChoice(DrawingNameSegment segment, IReadOnlyDictionary<string, string> inputs)
		{
			// The value is not trimmed and is matched case-insensitively, so it is returned as
			// supplied: configured "AB" with input "ab" renders "ab".
			var value = inputs != null && inputs.TryGetValue(segment.Id, out var supplied) ? supplied : "";
			if (segment.Required && string.IsNullOrWhiteSpace(value))
				throw new InvalidOperationException($"Select {segment.Label}.");
			if (value.Length > 0 && !segment.Choices.Any(choice =>
				string.Equals(choice.Value, value, StringComparison.OrdinalIgnoreCase)))
			{
				throw new InvalidOperationException($"The selected value for {segment.Label} is not configured.");
			}
			return value;
		}

		/// <summary>
		/// Project Name throws only when no project is given, while Description and Number must
		/// also be non-blank.
		/// </summary>
		private static string ResolveLookup(DrawingNameSegment segment, PlantProjectContext project)
		{
			switch (segment.LookupSource)
			{
				case ProjectLookupSource.ProjectName:
					return project?.ProjectName
						?? throw new InvalidOperationException("Project Name lookup requires an active Plant project.");
				case ProjectLookupSource.ProjectDescription:
					return RequireProjectValue(project?.ProjectDescription, "Project Description");
				case ProjectLookupSource.ProjectNumber:
					return RequireProjectValue(project?.ProjectNumber, "Project Number");
				default:
					throw new InvalidOperationException($"Unsupported project lookup '{segment.LookupSource}'.");
			}
		}

		private static string RequireProjectValue(string value, string displayName)
		{
			if (string.IsNullOrWhiteSpace(value))
				throw new InvalidOperationException($"{displayName} is empty in Plant 3D Project Setup.");
			return value;
		}

		private static string ProjectLookupDisplayName(ProjectLookupSource source)
		{
			switch (source)
			{
				case ProjectLookupSource.ProjectName: return "Project Name";
				case ProjectLookupSource.ProjectDescription: return "Project Description";
				case ProjectLookupSource.ProjectNumber: return "Project Number";
				default: return source.ToString();
			}
		}

		private static void RequireLabel(DrawingNameSegment segment)
		{
			if (string.IsNullOrWhiteSpace(segment.Label))
				throw new InvalidOperationException($"{segment.Type} needs a user-facing label.");
		}

		/// <summary>
		/// Removes a leading ^ and a trailing $ because callers wrap the expression in \A(?:...)\z
		/// themselves. "^[A-Z]{2}$" becomes "[A-Z]{2}"; a trailing escaped "\$" is kept.
		/// </summary>
		private static string NormalizeEmbeddedRegex(string value)
		{
			var result = value.Trim();
			if (result.StartsWith("^", StringComparison.Ordinal)) result = result.Substring(1);
			if (result.EndsWith("$", StringComparison.Ordinal) && !result.EndsWith(@"\$", StringComparison.Ordinal))
				result = result.Substring(0, result.Length - 1);
			return result;
		}

		private static string DateRegex(string format)
		{
			// Two sample dates, one with two-digit and one with one-digit day and month, give the
			// longest and shortest length of each digit run, so a format such as "yyyyMMdd"
			// becomes \d{8,8} and single-digit specifiers like "d" or "M" accept one or two digits.
			var sample = new DateTime(2001, 12, 23).ToString(format, CultureInfo.InvariantCulture);
			var shortRuns = Regex.Matches(new DateTime(2001, 1, 2).ToString(format, CultureInfo.InvariantCulture), @"\d+");
			var runIndex = 0;
			var pattern = new StringBuilder();
			foreach (Match part in Regex.Matches(sample, @"\d+|\D"))
			{
				if (!char.IsDigit(part.Value[0]))
				{
					pattern.Append(Regex.Escape(part.Value));
					continue;
				}
				// For "d.M.yyyy" the long sample gives digit runs of 2, 2 and 4 and the short one
				// gives 1, 1 and 4, producing \d{1,2}\.\d{1,2}\.\d{4,4}. Runs missing from the
				// short sample keep their exact length.
				var shortest = runIndex < shortRuns.Count ? Math.Min(shortRuns[runIndex].Length, part.Length) : part.Length;
				runIndex++;
				pattern.Append($@"\d{{{shortest},{part.Length}}}");
			}
			return pattern.ToString();
		}

		private static void AddLiteralSegments(List<DrawingNameSegment> target, string literal)
		{
			// Splits text into runs of separator characters (-, _, period, space) and runs of
			// anything else: "AB-_CD" gives Fixed "AB", Separator "-_", Fixed "CD". An empty
			// literal adds nothing.
			foreach (Match chunk in Regex.Matches(literal, @"[-_. ]+|[^-_. ]+"))
			{
				target.Add(new DrawingNameSegment
				{
					Type = Regex.IsMatch(chunk.Value, @"\A[-_. ]+\z")
						? DrawingNameSegmentType.Separator
						: DrawingNameSegmentType.Fixed,
					Value = chunk.Value
				});
			}
		}

		/// <summary>
		/// Drops any extension and trailing spaces or periods before comparing, so "NUL.txt" and
		/// "COM1 " both count as reserved device names.
		/// </summary>
		private static bool IsReservedWindowsName(string name)
		{
			var bare = Path.GetFileNameWithoutExtension(name).TrimEnd(' ', '.');
			return Regex.IsMatch(bare, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z",
				RegexOptions.IgnoreCase);
		}
	}
}
