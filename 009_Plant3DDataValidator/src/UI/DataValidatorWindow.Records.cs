/*
 * Declares small immutable record types nested in the window, each pairing a value with its
 * display text or context: a search field and value, an issue with a side for zooming, result
 * field choices, preview row limit choices and status filter choices. Each record has a
 * constructor and a matching Deconstruct, so instances can be built and taken apart like tuples.
 * StatusFilterOption also builds the status filter list from a set of issue kinds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Plant3DDataValidator.Models;

#nullable enable
namespace Plant3DDataValidator.UI;

public partial class DataValidatorWindow : UserControl
{
	/// <summary>
	/// Pairs a field name with the text to look for; being a record, two terms with the same field
	/// and value compare equal.
	/// </summary>
	private sealed record SearchTerm
	{
		public string Field { get; init; }

		public string Value { get; init; }

		public SearchTerm(string Field, string Value)
		{
			this.Field = Field;
			this.Value = Value;
		}

		public void Deconstruct(out string Field, out string Value)
		{
			Field = this.Field;
			Value = this.Value;
		}
	}

	/// <summary>
	/// The side is kept as free text, and nothing here limits which values it may hold.
	/// </summary>
	private sealed record ResultZoomTarget
	{
		public ValidationIssue Issue { get; init; }

		public string Side { get; init; }

		public ResultZoomTarget(ValidationIssue Issue, string Side)
		{
			this.Issue = Issue;
			this.Side = Side;
		}

		public void Deconstruct(out ValidationIssue Issue, out string Side)
		{
			Issue = this.Issue;
			Side = this.Side;
		}
	}

	public sealed record ResultFieldOption
	{
		public string Field { get; init; }

		public string Label { get; init; }

		public ResultFieldOption(string Field, string Label)
		{
			this.Field = Field;
			this.Label = Label;
		}

		public void Deconstruct(out string Field, out string Label)
		{
			Field = this.Field;
			Label = this.Label;
		}
	}

	/// <summary>
	/// As a readonly record struct it is copied by value and compared field by field, so equal
	/// limits and labels count as the same option.
	/// </summary>
	private readonly record struct PreviewRowLimitOption
	{
		public int Limit { get; init; }

		public string Label { get; init; }

		public PreviewRowLimitOption(int Limit, string Label)
		{
			this.Limit = Limit;
			this.Label = Label;
		}

		public void Deconstruct(out int Limit, out string Label)
		{
			Limit = this.Limit;
			Label = this.Label;
		}
	}

	private sealed partial record StatusFilterOption
	{
		public string Label { get; init; }

		public ValidationIssueKind? Kind { get; init; }

		public StatusFilterOption(string Label, ValidationIssueKind? Kind)
		{
			this.Label = Label;
			this.Kind = Kind;
		}

		/// <summary>
		/// The list always starts with "All statuses", whose Kind is null, then follows
		/// OrderedKinds order rather than input order. Repeated input kinds collapse in the
		/// HashSet, and a kind absent from OrderedKinds is never listed.
		/// </summary>
		public static IReadOnlyList<StatusFilterOption> CreateOptions(IEnumerable<ValidationIssueKind> availableKinds)
		{
			HashSet<ValidationIssueKind> kinds = availableKinds.ToHashSet();
			List<StatusFilterOption> options = new List<StatusFilterOption> { new StatusFilterOption("All statuses", null) };
			foreach (ValidationIssueKind kind in OrderedKinds)
			{
				if (kinds.Contains(kind))
				{
					options.Add(new StatusFilterOption(LabelFor(kind), kind));
				}
			}
			return options;
		}

		/// <summary>
		/// Any kind without its own label falls back to its enum name.
		/// </summary>
		private static string LabelFor(ValidationIssueKind kind)
		{
			return kind switch
			{
				ValidationIssueKind.Match => "Matches", 
				ValidationIssueKind.ValueMismatch => "Value mismatches", 
				ValidationIssueKind.MissingInA => "Missing in A", 
				ValidationIssueKind.MissingInB => "Missing in B", 
				ValidationIssueKind.MissingInC => "Missing in C", 
				ValidationIssueKind.DuplicateKeyInA => "Duplicate keys in A", 
				ValidationIssueKind.DuplicateKeyInB => "Duplicate keys in B", 
				ValidationIssueKind.DuplicateKeyInC => "Duplicate keys in C", 
				ValidationIssueKind.EmptyKey => "Empty keys", 
				ValidationIssueKind.Written => "Written changes", 
				ValidationIssueKind.WriteFailed => "Write failures", 
				_ => kind.ToString(), 
			};
		}
	}
}
