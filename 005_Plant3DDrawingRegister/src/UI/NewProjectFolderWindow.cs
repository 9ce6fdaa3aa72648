/*
 * Dialog that asks for the name of a new folder below a named parent. The caller reads FolderName
 * once the dialog result is true.
 */
using System.Windows;

namespace Plant3DDrawingRegister.UI;

public partial class NewProjectFolderWindow : Window
{
    /// <summary>
    /// Stays empty unless Create succeeds, so a cancelled dialog leaves it empty.
    /// </summary>
    public string FolderName { get; private set; } = "";

    public NewProjectFolderWindow(string parentName, string drawingType)
    {
        InitializeComponent();
        Title = $"New {drawingType} Folder";
        HeaderText.Text = $"Create {drawingType} folder";
        ParentText.Text = $"The new folder will be created below '{parentName}'.";
        // Focus is set on Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => NameBox.Focus();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var folderName = NameBox.Text.Trim();
        // A name of only spaces trims to empty and is rejected here, and the dialog stays open
        // with a message.
        if (folderName.Length == 0)
        {
            ErrorText.Text = "Enter a folder name.";
            return;
        }

        FolderName = folderName;
        DialogResult = true;
        Close();
    }
}
