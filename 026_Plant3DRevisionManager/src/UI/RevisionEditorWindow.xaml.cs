/*
 * Edits a copy of one revision record in a dialog whose input controls are generated from the
 * configured field list. The constructor clones the record, fills empty date fields with today's
 * date for new revisions, builds one labelled row per field and remembers each editor by field id.
 * Save_Click reads every editor back in field order and stops at the first missing required value
 * or invalid starting revision. Otherwise it writes the values into the copy and closes with
 * DialogResult true, after which the caller reads Revision. Dates are stored as yyyy-MM-dd text
 * and booleans as bool.ToString output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Plant3DRevisionManager.Core;

namespace Plant3DRevisionManager.UI;

public partial class RevisionEditorWindow : Window
{
	private readonly RevisionProjectConfig _config;
	private readonly bool _allowStartRevision;
	/// <summary>
	/// Keyed by field id, ignoring case. BuildFields fills it and Save_Click indexes it for every
	/// configured field, so each field id must have an editor here.
	/// </summary>
	private readonly Dictionary<string, FrameworkElement> _editors = new(StringComparer.OrdinalIgnoreCase);

	public RevisionRecord Revision { get; }

	public RevisionEditorWindow(RevisionProjectConfig config, RevisionRecord revision, bool isNew, bool syncOnSave = false, bool allowStartRevision = false)
	{
		InitializeComponent();
		_config = config;
		// A starting revision can be chosen only for a new record and only when the caller allows
		// it; otherwise the system field stays read-only.
		_allowStartRevision = isNew && allowStartRevision;
		// Edits go to a clone, so cancelling leaves the caller's record unchanged.
		Revision = revision.Clone();
		if (isNew)
		{
			// Invariant yyyy-MM-dd is the same format CreateEditor parses and ReadValue writes
			// back.
			string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			foreach (RevisionFieldDefinition field in config.Fields.Where(field => field.Type == RevisionFieldType.Date))
			{
				if (string.IsNullOrWhiteSpace(Revision.GetValue(field.Id)))
				{
					Revision.SetValue(field.Id, today);
				}
			}
		}

		Title = isNew ? "Add Revision Note" : "Edit Revision Note";
		HeaderText.Text = (isNew ? "Add revision " : "Edit revision ") + Revision.RevisionCode;
		SaveButton.Content = syncOnSave ? "Add & Sync" : (isNew ? "Add" : "Save");
		SaveHint.Text = syncOnSave
				? "Add & Sync saves this revision to the DWG and updates every configured title block."
				: "Changes are applied to the drawing when you choose Save & Sync in Revision Manager.";
		if (_allowStartRevision)
		{
			SaveHint.Text = (config.NumberingScheme == RevisionNumberingScheme.Alphabetic
					? "Choose the first revision, for example A or B. "
					: "Choose the first revision, for example 1 or 2. ") + SaveHint.Text;
		}
		BuildFields();
		Loaded += (_, _) =>
		{
			// Focus is set after Loaded, when the control can take it, and only if a field with id
			// "description" exists.
			if (_editors.TryGetValue("description", out FrameworkElement? description))
			{
				description.Focus();
			}
		};
	}

	private void BuildFields()
	{
		foreach (RevisionFieldDefinition field in _config.Fields)
		{
			Grid row = new() { Margin = new Thickness(0, 0, 0, 10) };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(155) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.Children.Add(new TextBlock
			{
				Text = field.Label + (field.Required ? " *" : ""),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 12, 0)
			});
			FrameworkElement editor = CreateEditor(field);
			Grid.SetColumn(editor, 1);
			row.Children.Add(editor);
			FieldsPanel.Children.Add(row);
			_editors[field.Id] = editor;
		}
	}

	private FrameworkElement CreateEditor(RevisionFieldDefinition field)
	{
		string value = Revision.GetValue(field.Id);
		if (field.Type == RevisionFieldType.Boolean)
		{
			return new CheckBox
			{
				IsChecked = bool.TryParse(value, out bool boolValue) && boolValue,
				VerticalAlignment = VerticalAlignment.Center
			};
		}
		if (field.Type == RevisionFieldType.Date)
		{
			return new DatePicker
			{
				Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag),
				SelectedDate = DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
						DateTimeStyles.None, out DateTime date) ? date : null,
				SelectedDateFormat = DatePickerFormat.Short,
				MinHeight = 28,
				ToolTip = "Choose a date from the calendar or type a date."
			};
		}
		return new TextBox
		{
			Text = value,
			IsReadOnly = field.IsSystem && !_allowStartRevision,
			IsTabStop = !field.IsSystem || _allowStartRevision,
			MaxLength = Math.Max(1, field.MaxLength),
			MinHeight = 28,
			VerticalContentAlignment = VerticalAlignment.Center,
			TextWrapping = field.IsSystem ? TextWrapping.NoWrap : TextWrapping.Wrap,
			AcceptsReturn = !field.IsSystem && field.MaxLength > 160
		};
	}

	private void Save_Click(object sender, RoutedEventArgs e)
	{
		foreach (RevisionFieldDefinition field in _config.Fields)
		{
			string value = ReadValue(field, _editors[field.Id]);
			if (field.Required && string.IsNullOrWhiteSpace(value))
			{
				MessageBox.Show(this, field.Label + " is required.", "Revision", MessageBoxButton.OK, MessageBoxImage.Warning);
				_editors[field.Id].Focus();
				return;
			}
			if (field.IsSystem && _allowStartRevision)
			{
				// int.MaxValue is rejected so that start + 1 still fits in an int for the
				// following revision.
				if (!RevisionNumbering.TryParse(value, _config.NumberingScheme, out int startSequence) || startSequence == int.MaxValue)
				{
					string startingExamples = _config.NumberingScheme == RevisionNumberingScheme.Alphabetic ? "A or B" : "1 or 2";
					MessageBox.Show(this, "Enter a valid starting revision, for example " + startingExamples + ", with room for a following revision.",
							"Revision", MessageBoxButton.OK, MessageBoxImage.Warning);
					_editors[field.Id].Focus();
					return;
				}
				// Both Sequence and the stored code come from the parsed number, so the typed text
				// is replaced by the scheme's formatted form.
				Revision.Sequence = startSequence;
				value = RevisionNumbering.Format(startSequence, _config.NumberingScheme);
			}
			// Fields before a failing one have already been written into the clone, but the caller
			// reads Revision only after a true result.
			Revision.SetValue(field.Id, value);
		}
		// Setting DialogResult closes the dialog and makes ShowDialog return true.
		Revision.ModifiedUtc = DateTime.UtcNow;
		DialogResult = true;
	}

	private static string ReadValue(RevisionFieldDefinition field, FrameworkElement editor)
	{
		// An editor of any other type reads as "".
		return editor switch
		{
			TextBox textBox => textBox.Text.Trim(),
			DatePicker datePicker => datePicker.SelectedDate is DateTime date
					? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
					: "",
			CheckBox checkBox => (checkBox.IsChecked ?? false).ToString(),
			_ => ""
		};
	}
}
