/*
 * Positions repeated stamps: Shift turns a stamp's index into an offset built from a per-stamp
 * step plus a per-row wrap step, and Apply writes that offset into a placement and its not-found
 * fallback. The other helpers classify a step, flip a step's signs for a page corner, and choose a
 * plural category for a count.
 */
using System;
using PdfTool;

namespace PdfGraphicLayers.Models
{
    public static class StampStacking
    {
        public static (double DX, double DY) Shift(int index, int wrapAfter, double[] step, double[] wrapStep)
        {
            if (index <= 0)
            {
                return (0.0, 0.0);
            }
            // Example: index 5, wrapAfter 3, step [10, 0] and wrapStep [0, -20] give steps 2 and
            // wraps 1, so the shift is (20, -20); with wrapAfter 0 all 5 are steps, giving (50,
            // 0).
            var steps = wrapAfter > 0 ? index % wrapAfter : index;
            var wraps = wrapAfter > 0 ? index / wrapAfter : 0;
            return (steps * SpecArrays.Get2(step, 0, 0.0) + wraps * SpecArrays.Get2(wrapStep, 0, 0.0),
                    steps * SpecArrays.Get2(step, 1, 0.0) + wraps * SpecArrays.Get2(wrapStep, 1, 0.0));
        }

        public static StepDirection DirectionOf(double[] step)
        {
            return DirectionOf(SpecArrays.Get2(step, 0, 0.0), SpecArrays.Get2(step, 1, 0.0));
        }

        public static StepDirection DirectionOf(double x, double y)
        {
            // The comparisons are exact: (-4, 0) is left, (0, 5) is down, and (3, -2) is diagonal.
            if (x == 0 && y == 0)
            {
                return StepDirection.none;
            }
            if (x == 0)
            {
                return y > 0 ? StepDirection.down : StepDirection.up;
            }
            if (y == 0)
            {
                return x > 0 ? StepDirection.right : StepDirection.left;
            }
            return StepDirection.diagonal;
        }

        public static (double DX, double DY) ToScreenStep(double[] step, PageCorner? corner)
        {
            var x = SpecArrays.Get2(step, 0, 0.0);
            var y = SpecArrays.Get2(step, 1, 0.0);
            if (corner == null)
            {
                return (x, y);
            }
            // Right corners negate x and bottom corners negate y: at bottomRight, step [10, 5]
            // becomes (-10, -5); at topLeft it stays (10, 5).
            var movesLeft = corner == PageCorner.topRight || corner == PageCorner.bottomRight;
            var movesUp = corner == PageCorner.bottomLeft || corner == PageCorner.bottomRight;
            return (movesLeft ? -x : x, movesUp ? -y : y);
        }

        public static int PluralForm(int count)
        {
            // Returns 0 for counts ending in 1 (such as 21), 1 for endings 2 to 4 (such as 24),
            // and 2 otherwise, including 0 and 11 to 14; Math.Abs throws OverflowException for
            // int.MinValue.
            count = Math.Abs(count);
            var mod100 = count % 100;
            if (mod100 >= 11 && mod100 <= 14)
            {
                return 2;
            }
            switch (count % 10)
            {
                case 1:
                    return 0;
                case 2:
                case 3:
                case 4:
                    return 1;
                default:
                    return 2;
            }
        }

        public static void Apply(OverlaySpec overlay, int index)
        {
            var placement = overlay.Placement;
            var shift = Shift(index, placement.WrapAfter, placement.FromPrevious, placement.FromPreviousWrap);
            // In textAnchor mode the shift replaces the offset; in other modes it is added to the
            // offset already set.
            if (placement.Mode == PlacementMode.textAnchor)
            {
                placement.OffsetX = shift.DX;
                placement.OffsetY = shift.DY;
            }
            else
            {
                placement.OffsetX += shift.DX;
                placement.OffsetY += shift.DY;
            }
            // The fallback offset always gets its own shift added, computed from its own step
            // fields.
            var nf = placement.NotFound;
            var nfShift = Shift(index, nf.WrapAfter, nf.FromPrevious, nf.FromPreviousWrap);
            nf.OffsetX += nfShift.DX;
            nf.OffsetY += nfShift.DY;
        }
    }
}
