using System.Collections.ObjectModel;
using System.Windows.Input;
using Ascon.Pilot.Theme.Controls;

namespace PdfGraphicLayers.SettingsToolbar
{
    /// <summary>
    /// A button of the settings toolbar or an entry of its drop-down menus.
    /// </summary>
    public class ToolbarButtonItem : IToolbarButtonItem
    {
        public ToolbarButtonItem(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Header { get; set; }
        public string Hint { get; set; }
        public byte[] Icon { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
    }

    /// <summary>
    /// A toolbar button that opens a menu of Items.
    /// </summary>
    public sealed class ToolbarMenuButtonItem : ToolbarButtonItem
    {
        public ToolbarMenuButtonItem(string name, ObservableCollection<IToolbarButtonItem> items) : base(name)
        {
            Items = items;
        }

        public ObservableCollection<IToolbarButtonItem> Items { get; }
    }
}
