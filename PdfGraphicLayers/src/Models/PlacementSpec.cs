using System.Collections.Generic;
using Newtonsoft.Json;
using PdfGraphicLayers.Infrastructure;
using PdfTool;

namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// Where an overlay goes on a page: Offset from a page corner, or from the text marker Text,
    /// with NotFound for pages that lack the marker. FromPrevious, WrapAfter and FromPreviousWrap
    /// stack the stamps of one signature rule (StampStacking); the engine ignores them.
    /// </summary>
    public sealed class PlacementSpec : ViewModelBase
    {
        private PlacementMode _mode;
        public PlacementMode Mode { get { return _mode; } set { Set(ref _mode, value); } }

        private PageCorner _corner;
        public PageCorner Corner { get { return _corner; } set { Set(ref _corner, value); } }

        private double[] _offset = new double[2];
        public double[] Offset
        {
            get { return _offset; }
            set
            {
                if (Set(ref _offset, SpecArrays.Normalize2(value)))
                {
                    OnPropertyChanged(nameof(OffsetX));
                    OnPropertyChanged(nameof(OffsetY));
                }
            }
        }

        [JsonIgnore]
        public double OffsetX { get { return SpecArrays.Get2(Offset, 0); } set { Offset = SpecArrays.With2(Offset, 0, value); } }

        [JsonIgnore]
        public double OffsetY { get { return SpecArrays.Get2(Offset, 1); } set { Offset = SpecArrays.With2(Offset, 1, value); } }

        private string _text = string.Empty;
        /// <summary>
        /// The marker text searched for in textAnchor mode.
        /// </summary>
        public string Text { get { return _text; } set { Set(ref _text, value ?? string.Empty); } }

        private MarkerOccurrence _occurrence;
        public MarkerOccurrence Occurrence { get { return _occurrence; } set { Set(ref _occurrence, value); } }

        private NotFoundFallbackSpec _notFound = new NotFoundFallbackSpec();
        public NotFoundFallbackSpec NotFound { get { return _notFound; } set { Set(ref _notFound, value ?? new NotFoundFallbackSpec()); } }

        private Dictionary<string, double[]> _overrides = new Dictionary<string, double[]>();
        /// <summary>
        /// Dragged positions by placed instance name: [x, y] moves that instance, [] hides it.
        /// </summary>
        public Dictionary<string, double[]> Overrides { get { return _overrides; } set { Set(ref _overrides, value ?? new Dictionary<string, double[]>()); } }

        private double[] _fromPrevious = new double[2];
        public double[] FromPrevious { get { return _fromPrevious; } set { if (Set(ref _fromPrevious, SpecArrays.Normalize2(value))) { OnPropertyChanged(nameof(FromPreviousX)); OnPropertyChanged(nameof(FromPreviousY)); } } }

        [JsonIgnore]
        public double FromPreviousX { get { return SpecArrays.Get2(FromPrevious, 0); } set { FromPrevious = SpecArrays.With2(FromPrevious, 0, value); } }

        [JsonIgnore]
        public double FromPreviousY { get { return SpecArrays.Get2(FromPrevious, 1); } set { FromPrevious = SpecArrays.With2(FromPrevious, 1, value); } }

        private int _wrapAfter;
        /// <summary>
        /// Negative values clamp to 0, which never wraps.
        /// </summary>
        public int WrapAfter { get { return _wrapAfter; } set { Set(ref _wrapAfter, value < 0 ? 0 : value); } }

        private double[] _fromPreviousWrap = new double[2];
        public double[] FromPreviousWrap { get { return _fromPreviousWrap; } set { if (Set(ref _fromPreviousWrap, SpecArrays.Normalize2(value))) { OnPropertyChanged(nameof(FromPreviousWrapX)); OnPropertyChanged(nameof(FromPreviousWrapY)); } } }

        [JsonIgnore]
        public double FromPreviousWrapX { get { return SpecArrays.Get2(FromPreviousWrap, 0); } set { FromPreviousWrap = SpecArrays.With2(FromPreviousWrap, 0, value); } }

        [JsonIgnore]
        public double FromPreviousWrapY { get { return SpecArrays.Get2(FromPreviousWrap, 1); } set { FromPreviousWrap = SpecArrays.With2(FromPreviousWrap, 1, value); } }
    }
}
