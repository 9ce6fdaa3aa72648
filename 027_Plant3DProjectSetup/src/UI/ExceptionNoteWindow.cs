/*
 * Modal dialog that asks for a responsible person and a reason for accepting a finding's exact
 * values, with the finding text shown above the inputs. The caller reads Responsible and Reason
 * after ShowDialog returns true. The save button closes the dialog only once both trimmed fields
 * are non-empty, and Cancel closes it without a true result.
 */
using System.Windows;
using System.Windows.Controls;
using Plant3DToolkit.UI;

namespace Plant3DProjectSetup.UI;

internal sealed class ExceptionNoteWindow : Window
{
    private readonly TextBox _responsible = new() { MinWidth = 390 };
    private readonly TextBox _reason = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _validation = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
    /// <summary>
    /// Trimmed, so input made only of whitespace counts as empty for validation.
    /// </summary>
    public string Responsible => _responsible.Text.Trim();
    public string Reason => _reason.Text.Trim();

    public ExceptionNoteWindow(string finding)
    {
        ToolkitWindowTheme.Attach(this);
        Title = "Document project exception";
        Width = 500;
        Height = 345;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        var panel = new StackPanel { Margin = new Thickness(16) };
        // Long finding text is clipped at 50 pixels high with an ellipsis, and the tooltip carries
        // the full text.
        panel.Children.Add(new TextBlock { Text = finding, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 50, ToolTip = finding, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock { Text = "Responsible person" });
        panel.Children.Add(_responsible);
        panel.Children.Add(new TextBlock { Text = "Reason for accepting these exact values", Margin = new Thickness(0, 10, 0, 3) });
        panel.Children.Add(_reason);
        panel.Children.Add(_validation);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var save = new Button { Content = "Document exception", Padding = new Thickness(10, 5, 10, 5), IsDefault = true };
        save.Click += (_, _) =>
        {
            // Returning without setting DialogResult keeps the dialog open and shows the message
            // in the validation block.
            if (Responsible.Length == 0 || Reason.Length == 0)
            {
                _validation.Text = "Enter both a responsible person and a reason.";
                return;
            }

            // Setting DialogResult closes a dialog opened with ShowDialog, which then returns
            // true.
            DialogResult = true;
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 5, 10, 5) };
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        panel.Children.Add(actions);
        Content = panel;
    }
}
