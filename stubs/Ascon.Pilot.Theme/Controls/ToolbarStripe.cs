// Stand-in for the host theme's toolbar: the strip control and the contract of its items.
using System.Windows.Controls;

namespace Ascon.Pilot.Theme.Controls
{
    /// <summary>
    /// Shows the items bound to ItemsSource in a row.
    /// </summary>
    public class ToolbarStripe : ItemsControl
    {
    }

    public interface IToolbarButtonItem
    {
    }
}
