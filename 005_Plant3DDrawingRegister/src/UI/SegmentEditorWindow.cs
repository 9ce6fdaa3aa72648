/*
 * Edits one drawing-name segment through a form. The constructor loads clones of the segment and
 * its choices into the controls, and changing the type shows only the panels that type uses. OK
 * rebuilds a segment from the controls and validates it by type, then publishes it as Result and
 * sets a true dialog result. A failed check throws, and the catch shows the message in ErrorText,
 * so the dialog stays open and Result is not replaced.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Plant3DDrawingRegister.Config;

namespace Plant3DDrawingRegister.UI;

public partial class SegmentEditorWindow : Window
{
    /// <summary>
    /// Only these three lookup sources are offered, and the constructor falls back to ProjectName
    /// when the segment's source is not among them.
    /// </summary>
    private static readonly ProjectLookupOption[] ProjectLookupOptions =
    [
        new(ProjectLookupSource.ProjectName, "Project Name"),
        new(ProjectLookupSource.ProjectDescription, "Project Description"),
        new(ProjectLookupSource.ProjectNumber, "Project Number")
    ];

    /// <summary>
    /// Ok_Click clones this again, so fields the form does not edit carry over into Result.
    /// </summary>
    private readonly DrawingNameSegment _working;
    /// <summary>
    /// Bound to the grid. Add, remove and reorder act on this collection, and Ok_Click builds the
    /// segment's choice list from it in this order.
    /// </summary>
    private readonly ObservableCollection<DrawingNameChoice> _choices;

    /// <summary>
    /// Starts as a default segment and is replaced only when OK passes every check.
    /// </summary>
    public DrawingNameSegment Result { get; private set; } = new();

    public SegmentEditorWindow(DrawingNameSegment segment)
    {
        InitializeComponent();

        _working = segment.Clone();
        _choices = new ObservableCollection<DrawingNameChoice>(_working.Choices.Select(choice => choice.Clone()));
        ChoicesGrid.ItemsSource = _choices;
        TypeBox.ItemsSource = Enum.GetValues(typeof(DrawingNameSegmentType));
        LookupSourceBox.ItemsSource = ProjectLookupOptions;
        LookupSourceBox.DisplayMemberPath = nameof(ProjectLookupOption.DisplayName);
        LookupSourceBox.SelectedValuePath = nameof(ProjectLookupOption.Source);
        TypeBox.SelectedItem = _working.Type;
        LookupSourceBox.SelectedValue = ProjectLookupOptions.Any(
            option => option.Source == _working.LookupSource)
            ? _working.LookupSource
            : ProjectLookupSource.ProjectName;
        ValueBox.Text = _working.Value;
        LabelBox.Text = _working.Label;
        RequiredBox.IsChecked = _working.Required;
        // Shown as text and parsed back only on OK, where it is range-checked.
        MaxLengthBox.Text = _working.MaxLength.ToString();
        RegexBox.Text = _working.ValidationRegex;
        DateFormatBox.Text = _working.DateFormat;
        // Called directly so the first layout matches the loaded type.
        UpdatePanels();
    }

    private void TypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePanels();
    }

    private void LookupSourceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePanels();
    }

    private void AddChoice_Click(object sender, RoutedEventArgs e)
    {
        DrawingNameChoice choice = new();
        _choices.Add(choice);
        ChoicesGrid.SelectedItem = choice;
        ChoicesGrid.ScrollIntoView(choice);
        // The new blank choice is selected and opened for editing at once. Blank fields are
        // rejected only on OK, and only for Choice segments.
        ChoicesGrid.BeginEdit();
    }

    private void RemoveChoice_Click(object sender, RoutedEventArgs e)
    {
        if (ChoicesGrid.SelectedItem is DrawingNameChoice choice)
            _choices.Remove(choice);
    }

    private void MoveChoiceUp_Click(object sender, RoutedEventArgs e) => MoveChoice(-1);

    private void MoveChoiceDown_Click(object sender, RoutedEventArgs e) => MoveChoice(1);

    /// <summary>
    /// Moves the selected choice by one place, and a move past either end is ignored. Example: with
    /// three choices and the last one selected, direction 1 gives index 3, which equals Count, so
    /// nothing moves.
    /// </summary>
    private void MoveChoice(int direction)
    {
        if (ChoicesGrid.SelectedItem is not DrawingNameChoice choice)
            return;
        var currentIndex = _choices.IndexOf(choice);
        var newIndex = currentIndex + direction;
        if (currentIndex < 0 || newIndex < 0 || newIndex >= _choices.Count)
            return;
        _choices.Move(currentIndex, newIndex);
        // Reselects the moved choice so repeated clicks keep acting on it.
        ChoicesGrid.SelectedItem = choice;
    }

    private void UpdatePanels()
    {
        // Leaves the panels unchanged while no type is selected.
        if (TypeBox.SelectedItem is not DrawingNameSegmentType type)
            return;
        ValuePanel.Visibility = type is DrawingNameSegmentType.Fixed or DrawingNameSegmentType.Separator
            ? Visibility.Visible : Visibility.Collapsed;
        // FreeText and Choice share the input panel, and Choice also shows the choice grid. A
        // Counter shows only its info text.
        InputPanel.Visibility = type is DrawingNameSegmentType.FreeText or DrawingNameSegmentType.Choice
            ? Visibility.Visible : Visibility.Collapsed;
        ChoicePanel.Visibility = type == DrawingNameSegmentType.Choice
            ? Visibility.Visible : Visibility.Collapsed;
        LookupPanel.Visibility = type == DrawingNameSegmentType.ProjectLookup
            ? Visibility.Visible : Visibility.Collapsed;
        DatePanel.Visibility = type == DrawingNameSegmentType.Date
            ? Visibility.Visible : Visibility.Collapsed;
        CounterInfo.Visibility = type == DrawingNameSegmentType.Counter
            ? Visibility.Visible : Visibility.Collapsed;
        ValueLabel.Text = type == DrawingNameSegmentType.Separator ? "Separator" : "Fixed text";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            // Commits the open cell and then its row, so text still being typed in the grid
            // reaches _choices before it is read.
            ChoicesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ChoicesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Starting from a clone of _working keeps any property this form does not edit.
            var segment = _working.Clone();
            segment.Type = (DrawingNameSegmentType)(TypeBox.SelectedItem ?? DrawingNameSegmentType.Fixed);
            // Value alone is not trimmed, so leading or trailing spaces in fixed text or a
            // separator are kept.
            segment.Value = ValueBox.Text;
            segment.Label = LabelBox.Text.Trim();
            segment.Required = RequiredBox.IsChecked == true;
            segment.ValidationRegex = RegexBox.Text.Trim();
            segment.DateFormat = DateFormatBox.Text.Trim();
            segment.LookupSource = LookupSourceBox.SelectedValue is ProjectLookupSource source
                ? source
                : ProjectLookupSource.ProjectName;
            // Checked for every type, even types that do not use a length. For example "0", "150"
            // and "abc" all fail.
            if (!int.TryParse(MaxLengthBox.Text, out var maximumLength) || maximumLength is < 1 or > 100)
                throw new InvalidOperationException("Maximum length must be between 1 and 100.");
            segment.MaxLength = maximumLength;
            // Choices are rebuilt as new objects with trimmed fields, in grid order.
            segment.Choices = _choices.Select(choice => new DrawingNameChoice
            {
                DisplayName = choice.DisplayName.Trim(),
                Value = choice.Value.Trim()
            }).ToList();
            switch (segment.Type)
            {
                case DrawingNameSegmentType.Fixed:
                case DrawingNameSegmentType.Separator:
                    // IsNullOrEmpty rather than a whitespace test, so a value of one space passes
                    // as a separator.
                    if (string.IsNullOrEmpty(segment.Value))
                        throw new InvalidOperationException("Enter a value.");
                    if (segment.Value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                        throw new InvalidOperationException("The value contains an invalid file-name character.");
                    break;
                case DrawingNameSegmentType.FreeText:
                    RequireLabel(segment);
                    // The pattern is built only to test it. An invalid pattern throws, and its
                    // message is shown.
                    if (!string.IsNullOrWhiteSpace(segment.ValidationRegex))
                        _ = new System.Text.RegularExpressions.Regex(segment.ValidationRegex);
                    break;
                case DrawingNameSegmentType.Choice:
                    RequireLabel(segment);
                    if (segment.Choices.Count == 0)
                        throw new InvalidOperationException("Add at least one choice.");
                    if (segment.Choices.Any(choice => string.IsNullOrWhiteSpace(choice.DisplayName)))
                        throw new InvalidOperationException("Every choice needs a description shown to the user.");
                    if (segment.Choices.Any(choice => string.IsNullOrWhiteSpace(choice.Value)))
                        throw new InvalidOperationException("Every choice needs a value used in the file name.");
                    // Descriptions are compared case-insensitively under current-culture rules and
                    // values under ordinal rules. For example, the values "A" and "a" count as
                    // duplicates.
                    if (segment.Choices.Select(choice => choice.DisplayName)
                        .Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != segment.Choices.Count)
                        throw new InvalidOperationException("Choice descriptions must be unique.");
                    if (segment.Choices.Select(choice => choice.Value)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count() != segment.Choices.Count)
                        throw new InvalidOperationException("Choice values must be unique.");
                    if (segment.Choices.Any(choice => choice.Value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0))
                        throw new InvalidOperationException("A choice value contains an invalid file-name character.");
                    break;
                case DrawingNameSegmentType.Date:
                    if (string.IsNullOrWhiteSpace(segment.DateFormat))
                        throw new InvalidOperationException("Enter a date format.");
                    // Today's date is formatted only to test the format string. An invalid format
                    // throws, and its message is shown.
                    _ = DateTime.Today.ToString(segment.DateFormat);
                    break;
            }
            // Result is set only after every check for the chosen type passes. Setting
            // DialogResult closes the modal window.
            Result = segment;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Catches every failure from the steps above, including regex and date-format errors,
            // so the user can correct the form and retry.
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Shared by FreeText and Choice, which both need a label shown to the user.
    /// </summary>
    private static void RequireLabel(DrawingNameSegment segment)
    {
        if (string.IsNullOrWhiteSpace(segment.Label))
            throw new InvalidOperationException("Enter a user-facing label.");
    }

    /// <summary>
    /// Pairs a lookup source with its combo-box text. The constructor binds DisplayName for display
    /// and Source as the selected value.
    /// </summary>
    private sealed record ProjectLookupOption(
        ProjectLookupSource Source,
        string DisplayName);
}
