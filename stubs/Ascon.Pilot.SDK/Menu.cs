// Stand-in for the host SDK's context menus: the menu contract, its builders and the objects-view context.
using System.Collections.Generic;

namespace Ascon.Pilot.SDK
{
    public sealed class ObjectsViewContext
    {
        public ObjectsViewContext(IEnumerable<IDataObject> selectedObjects)
        {
            SelectedObjects = selectedObjects;
        }

        public IEnumerable<IDataObject> SelectedObjects { get; }
    }
}

namespace Ascon.Pilot.SDK.Menu
{
    public interface IMenu<TContext>
    {
        void Build(IMenuBuilder builder, TContext context);
        void OnMenuItemClick(string name, TContext context);
    }

    public interface IMenuBuilder
    {
        int Count { get; }
        IMenuItemBuilder AddItem(string name, int index);
    }

    public interface IMenuItemBuilder
    {
        IMenuItemBuilder WithHeader(string header);
        /// <summary>
        /// SVG bytes.
        /// </summary>
        IMenuItemBuilder WithIcon(byte[] icon);
    }
}
