using System.Collections.Generic;
using System.Collections.ObjectModel;
using PdfGraphicLayers.Infrastructure;

namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// A stamp: its primitives, the pages it goes on and where it is placed there.
    /// </summary>
    public sealed class OverlaySpec : ViewModelBase
    {
        private string _name = string.Empty;
        /// <summary>
        /// Set when stamping, from the rule's name (StampApplier.GetOverlayName).
        /// </summary>
        public string Name { get { return _name; } set { Set(ref _name, value ?? string.Empty); } }

        private string _pages = "all";
        /// <summary>
        /// PagesRangeParser syntax, e.g. "1", "all", "1-3,5", "last".
        /// </summary>
        public string Pages { get { return _pages; } set { Set(ref _pages, value ?? string.Empty); } }

        private PlacementSpec _placement = new PlacementSpec();
        public PlacementSpec Placement { get { return _placement; } set { Set(ref _placement, value ?? new PlacementSpec()); } }

        private IList<PrimitiveSpec> _primitives = new ObservableCollection<PrimitiveSpec>();
        /// <summary>
        /// Kept as an observable collection, so the editor's list follows added and removed
        /// primitives.
        /// </summary>
        public IList<PrimitiveSpec> Primitives { get { return _primitives; } set { Set(ref _primitives, new ObservableCollection<PrimitiveSpec>(value ?? new List<PrimitiveSpec>())); } }
    }

    /// <summary>
    /// What is sent to the engine: the overlays of all rules that apply to one document version.
    /// </summary>
    public sealed class DocumentSpec
    {
        public List<OverlaySpec> Overlays { get; } = new List<OverlaySpec>();
    }
}
