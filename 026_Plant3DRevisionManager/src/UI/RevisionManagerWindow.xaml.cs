/*
 * Lists a project's revisions in a grid and lets the user add, edit and delete them on a cloned
 * RevisionDocumentData. The caller reads Data when Apply closes the window with DialogResult true.
 * Columns come from the configured fields. System fields show the revision code, and other fields
 * show formatted values held by RevisionGridRow. Every change goes through RevisionEditorWindow or
 * a confirmation box. RefreshRows then recomputes the next sequence, rebuilds the rows sorted by
 * sequence and restores the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Plant3DRevisionManager.Core;

namespace Plant3DRevisionManager.UI;

public partial class RevisionManagerWindow : Window
{
	private readonly RevisionProjectConfig _config;
	public RevisionDocumentData Data { get; }

	public RevisionManagerWindow(RevisionProjectConfig config, RevisionDocumentData data)
	{
		InitializeComponent();
		_config = config;
		// Works on a clone, so closing without Apply discards every change.
		Data = data.Clone();
		BuildColumns();
		RefreshRows();
	}

	private void BuildColumns()
	{
		RevisionGrid.Columns.Add(new DataGridTextColumn
		{
			Header = "Sequence",
			Binding = new System.Windows.Data.Binding(nameof(RevisionGridRow.Sequence)),
			Width = 82
		});
		foreach (RevisionFieldDefinition field in _config.Fields)
		{
			RevisionGrid.Columns.Add(new DataGridTextColumn
			{
				Header = field.Label,
				Binding = field.IsSystem
						? new System.Windows.Data.Binding(nameof(RevisionGridRow.RevisionCode))
						: new System.Windows.Data.Binding($"DisplayValues[{field.Id}]"),
				Width = field.Type == RevisionFieldType.Text
						? new DataGridLength(1, DataGridLengthUnitType.Star)
						: new DataGridLength(130)
			});
		}
	}

	private void RefreshRows(string? selectId = null)
	{
		// Recomputed from the current list on every refresh, so it stays in step after each add,
		// edit or delete.
		Data.NextSequence = RevisionNumbering.GetNextSequence(Data.Revisions);
		string next = RevisionNumbering.Format(Data.NextSequence, _config.NumberingScheme);
		NumberingText.Text = Data.Revisions.Count == 0
				? "Start revision: " + next + ". Choose a different start in Add."
				: "Next revision: " + next;
		List<RevisionGridRow> rows = Data.Revisions.OrderBy(item => item.Sequence)
				.Select(item => new RevisionGridRow(item, _config)).ToList();
		RevisionGrid.ItemsSource = rows;
		// Selects the row matching selectId, or else the last row, which has the highest sequence.
		// Nothing is selected when the list is empty.
		RevisionGrid.SelectedItem = rows.FirstOrDefault(row => row.Record.Id == selectId) ?? rows.LastOrDefault();
	}

	private void Add_Click(object sender, RoutedEventArgs e)
	{
		int next = RevisionNumbering.GetNextSequence(Data.Revisions);
		RevisionRecord draft = new() { Sequence = next, RevisionCode = RevisionNumbering.Format(next, _config.NumberingScheme) };
		// The draft carries the next sequence and its formatted code. A different start may be
		// chosen only while the list is empty.
		RevisionEditorWindow dialog = new(_config, draft, true, allowStartRevision: Data.Revisions.Count == 0)
		{
			Owner = this
		};
		if (dialog.ShowDialog() != true)
		{
			return;
		}
		Data.Revisions.Add(dialog.Revision);
		RefreshRows(dialog.Revision.Id);
	}

	private void Edit_Click(object sender, RoutedEventArgs e)
	{
		if (RevisionGrid.SelectedItem is not RevisionGridRow selected)
		{
			return;
		}
		RevisionEditorWindow dialog = new(_config, selected.Record, false) { Owner = this };
		if (dialog.ShowDialog() != true)
		{
			return;
		}
		// The record is replaced by id; if no record has that id, the edit is dropped but the grid
		// still refreshes.
		int index = Data.Revisions.FindIndex(item => item.Id == selected.Record.Id);
		if (index >= 0)
		{
			Data.Revisions[index] = dialog.Revision;
		}
		RefreshRows(dialog.Revision.Id);
	}

	private void Delete_Click(object sender, RoutedEventArgs e)
	{
		if (RevisionGrid.SelectedItem is not RevisionGridRow selected)
		{
			return;
		}
		if (MessageBox.Show(this, "Delete revision " + selected.RevisionCode +
						"? Existing revision numbers will not be changed.", "Delete Revision",
						MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		{
			return;
		}
		// Removes by id, and the remaining revisions keep their sequence and code.
		Data.Revisions.RemoveAll(item => item.Id == selected.Record.Id);
		RefreshRows();
	}

	private void Apply_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = true;
	}

	private void RevisionGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		if (RevisionGrid.SelectedItem is RevisionGridRow)
		{
			Edit_Click(sender, new RoutedEventArgs());
		}
	}

	/// <summary>
	/// Wraps one record for binding. DisplayValues is filled only in the constructor, so
	/// RefreshRows builds new rows instead of updating old ones.
	/// </summary>
	private sealed class RevisionGridRow
	{
		public RevisionRecord Record { get; }
		public int Sequence => Record.Sequence;
		public string RevisionCode => Record.RevisionCode;
		public Dictionary<string, string> DisplayValues { get; } = new(StringComparer.OrdinalIgnoreCase);

		public RevisionGridRow(RevisionRecord record, RevisionProjectConfig config)
		{
			Record = record;
			foreach (RevisionFieldDefinition field in config.Fields.Where(field => !field.IsSystem))
			{
				DisplayValues[field.Id] = RevisionValueFormatter.ForAttribute(field, record.GetValue(field.Id));
			}
		}
	}
}
