/*
 * Holds the editable fallback settings for when a marker is not found: an action, a page
 * selection, a corner, an offset, two stacking steps with a wrap count, and a rotation. Every
 * setter goes through the base Set helper, and dependent property names are announced only when
 * Set reports a change. Each two-number array is also exposed as JsonIgnore X and Y properties, so
 * only the arrays reach JSON. The scalar setters build a new array and hand it to the array
 * setter, which normalizes it and announces both scalar names.
 */
using System;
using PdfGraphicLayers.Infrastructure;
using PdfTool;

namespace PdfGraphicLayers.Models
{
    public sealed class NotFoundFallbackSpec : ViewModelBase
    {
        private MarkerNotFoundAction _action;
        /// <summary>
        /// Defaults to "all"; the setter turns null into an empty string, so Pages never becomes
        /// null through it.
        /// </summary>
        private string _pages = "all";
        private PageCorner _corner;
        /// <summary>
        /// The three vectors start as two-element zero arrays; their setters store whatever array
        /// Normalize2 returns.
        /// </summary>
        private double[] _offset = new double[2];
        private double[] _fromPrevious = new double[2];
        private int _wrapAfter;
        private double[] _fromPreviousWrap = new double[2];
        private int _rotate;

        public MarkerNotFoundAction Action
        {
            get { return _action; }
            set
            {
                // IsDrawInPageCorner has no field or setter of its own, so a change of Action must
                // also announce it.
                if (Set(ref _action, value))
                {
                    OnPropertyChanged(nameof(IsDrawInPageCorner));
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsDrawInPageCorner => Action == MarkerNotFoundAction.drawInPageCorner;

        public string Pages
        {
            get { return _pages; }
            set { Set(ref _pages, value ?? string.Empty); }
        }

        public PageCorner Corner
        {
            get { return _corner; }
            set { Set(ref _corner, value); }
        }

        public double[] Offset
        {
            get { return _offset; }
            set
            {
                var normalized = SpecArrays.Normalize2(value);
                // Normalize2 shapes the incoming array before it is stored; only when Set reports
                // a change are OffsetX and OffsetY announced, so anything bound to either scalar
                // refreshes.
                if (Set(ref _offset, normalized))
                {
                    OnPropertyChanged(nameof(OffsetX));
                    OnPropertyChanged(nameof(OffsetY));
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double OffsetX
        {
            get { return SpecArrays.Get2(Offset, 0); }
            set
            {
                var offset = SpecArrays.With2(Offset, 0, value);
                // The != compares array references: Offset is reassigned only when With2 returned
                // a different array object, and that reassignment runs the normalizing setter
                // above.
                if (offset != Offset)
                {
                    Offset = offset;
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double OffsetY
        {
            get { return SpecArrays.Get2(Offset, 1); }
            set
            {
                var offset = SpecArrays.With2(Offset, 1, value);
                if (offset != Offset)
                {
                    Offset = offset;
                }
            }
        }

        public double[] FromPrevious
        {
            get { return _fromPrevious; }
            set
            {
                var normalized = SpecArrays.Normalize2(value);
                if (Set(ref _fromPrevious, normalized))
                {
                    OnPropertyChanged(nameof(FromPreviousX));
                    OnPropertyChanged(nameof(FromPreviousY));
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double FromPreviousX
        {
            get { return SpecArrays.Get2(FromPrevious, 0); }
            set
            {
                // Same pattern as OffsetX, for the per-stamp step that StampStacking.Shift
                // multiplies by the stamp's position within its row.
                var step = SpecArrays.With2(FromPrevious, 0, value);
                if (step != FromPrevious)
                {
                    FromPrevious = step;
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double FromPreviousY
        {
            get { return SpecArrays.Get2(FromPrevious, 1); }
            set
            {
                var step = SpecArrays.With2(FromPrevious, 1, value);
                if (step != FromPrevious)
                {
                    FromPrevious = step;
                }
            }
        }

        public int WrapAfter
        {
            get { return _wrapAfter; }
            // Negative values are stored as 0; StampStacking.Shift treats 0 as no wrapping, so -3
            // puts every stamp in a single row.
            set { Set(ref _wrapAfter, value < 0 ? 0 : value); }
        }

        public double[] FromPreviousWrap
        {
            get { return _fromPreviousWrap; }
            set
            {
                // This is the extra step that StampStacking.Shift adds once for each completed row
                // of WrapAfter stamps.
                var normalized = SpecArrays.Normalize2(value);
                if (Set(ref _fromPreviousWrap, normalized))
                {
                    OnPropertyChanged(nameof(FromPreviousWrapX));
                    OnPropertyChanged(nameof(FromPreviousWrapY));
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double FromPreviousWrapX
        {
            get { return SpecArrays.Get2(FromPreviousWrap, 0); }
            set
            {
                var step = SpecArrays.With2(FromPreviousWrap, 0, value);
                if (step != FromPreviousWrap)
                {
                    FromPreviousWrap = step;
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public double FromPreviousWrapY
        {
            get { return SpecArrays.Get2(FromPreviousWrap, 1); }
            set
            {
                var step = SpecArrays.With2(FromPreviousWrap, 1, value);
                if (step != FromPreviousWrap)
                {
                    FromPreviousWrap = step;
                }
            }
        }

        public int Rotate
        {
            get { return _rotate; }
            // Rotate is stored as given, with no range check.
            set { Set(ref _rotate, value); }
        }
    }
}
