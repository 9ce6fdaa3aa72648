/*
 * Lists the given profiles and preselects the first one. Continue closes with DialogResult true
 * only when a profile is selected, and SelectedProfile reads the list's selection at the moment it
 * is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.UI;

public partial class ProfilePickerWindow : Window
{
    public BridgeConfiguration? SelectedProfile => ProfileList.SelectedItem as BridgeConfiguration;

    public ProfilePickerWindow(IEnumerable<BridgeConfiguration> profiles)
    {
        InitializeComponent();
        ProfileList.ItemsSource = profiles.ToList();
        ProfileList.SelectedIndex = 0;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProfile is not null)
            DialogResult = true;
    }
}
