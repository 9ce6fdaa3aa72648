/*
 * Modal editor for the user's weld settings. The constructor fills the check box and text boxes
 * from the stored settings, and Save passes the edited texts to WeldSettingsText.Save. A parse or
 * validation error is shown in the window and keeps it open for correction; only a save that
 * completes closes it.
 */
using System;
using System.Windows;
using Plant3DToolkit.UI;
using WeldManager.Core;

namespace WeldManager.UI
{
    /// <summary>WM_WELDSETTINGS: edits the user's weld settings as text (see WeldSettingsText).</summary>
    internal partial class WeldSettingsWindow : Window
    {
        WeldSettingsWindow()
        {
            InitializeComponent();
            WeldSettings settings = WeldSettings.Load();
            AutoNumberBox.IsChecked = settings.AutoNumberNewWelds;
            RulesBox.Text = WeldSettingsText.FormatRules(settings.NumberRules);
            MappingsBox.Text = WeldSettingsText.FormatMappings(settings.Mappings);
            // The read-only schema text lists the project's weld classes and each class's
            // properties, as a reference for writing series and mappings.
            SchemaBox.Text = WeldSettingsText.DescribeProject();
        }

        internal static void ShowSettings()
        {
            WeldSettingsWindow window = new();
            ToolkitWindowTheme.Attach(window);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(window);
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WeldSettingsText.Save(AutoNumberBox.IsChecked == true, RulesBox.Text, MappingsBox.Text);
                // Setting DialogResult closes the modal window, and this line runs only when Save
                // returned without throwing.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
            }
        }
    }
}
