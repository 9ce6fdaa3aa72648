/*
 * Extends the partial WPF user control with a private value that pairs a row with a field name.
 */
using Plant3DDataManager.Models;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow : System.Windows.Controls.UserControl,
    System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// As a record struct, two requests are equal when both Row and Field compare equal.
    /// </summary>
    private readonly record struct StatusZoomRequest(DataManagerRow Row, string Field);
}
