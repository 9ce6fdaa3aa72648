namespace System
{
    /// <summary>
    /// net48's FolderBrowserDialog has no UseDescriptionForTitle (added in .NET Core 3.0): there the
    /// description always shows above the folder tree, so the setting has nothing to change.
    /// </summary>
    internal static class FolderBrowserDialogCompatibility
    {
        extension(System.Windows.Forms.FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
        }
    }
}
