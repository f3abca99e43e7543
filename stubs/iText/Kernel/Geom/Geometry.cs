// Stand-in for iText 7's geometry classes (iText.Kernel.Geom): Rectangle, Matrix, Vector, LineSegment.
using System;
using System.Linq;

namespace iText.Kernel.Geom
{
    /// <summary>
    /// Keeps a rectangle as its lower-left corner and size, and an affine matrix applied to
    /// row-vector points, so LineSegment.TransformBy moves both ends through Vector.Cross, which
    /// calls Matrix.Transform; every operation returns a new object.
    /// </summary>
    public class Rectangle
    {
        private readonly float _x, _y, _width, _height;

        public Rectangle(float x, float y, float width, float height)
        {
            _x = x; _y = y; _width = width; _height = height;
        }

        public float GetX() => _x;

        public float GetY() => _y;

        public float GetWidth() => _width;

        public float GetHeight() => _height;

        /// <summary>The smallest rectangle holding all the given ones.</summary>
        public static Rectangle GetCommonRectangle(params Rectangle[] rectangles)
        {
            float left = rectangles.Min(r => r._x), bottom = rectangles.Min(r => r._y);
            return new Rectangle(left, bottom, rectangles.Max(r => r._x + r._width) - left, rectangles.Max(r => r._y + r._height) - bottom);
        }
    }

    /// <summary>An affine matrix [a b 0; c d 0; e f 1] applied to row vectors, as PDF writes them.</summary>
    public class Matrix
    {
        private readonly float _a, _b, _c, _d, _e, _f;

        public Matrix() : this(1, 0, 0, 1, 0, 0) { }

        public Matrix(float tx, float ty) : this(1, 0, 0, 1, tx, ty) { }

        public Matrix(float a, float b, float c, float d, float e, float f)
        {
            _a = a; _b = b; _c = c; _d = d; _e = e; _f = f;
        }

        /// <summary>This matrix followed by the other one.</summary>
        public Matrix Multiply(Matrix by) => new Matrix(
            _a * by._a + _b * by._c, _a * by._b + _b * by._d,
            _c * by._a + _d * by._c, _c * by._b + _d * by._d,
            _e * by._a + _f * by._c + by._e, _e * by._b + _f * by._d + by._f);

        internal Vector Transform(Vector v) => new Vector(
            v.Get(0) * _a + v.Get(1) * _c + v.Get(2) * _e, v.Get(0) * _b + v.Get(1) * _d + v.Get(2) * _f, v.Get(2));
    }

    public class Vector
    {
        public const int I1 = 0, I2 = 1;

        private readonly float[] _v;

        public Vector(float x, float y, float z) { _v = new[] { x, y, z }; }

        public float Get(int index) => _v[index];

        /// <summary>The point transformed by the matrix.</summary>
        public Vector Cross(Matrix by) => by.Transform(this);

        public Vector Subtract(Vector v) => new Vector(_v[0] - v._v[0], _v[1] - v._v[1], _v[2] - v._v[2]);

        public float Length() => (float)Math.Sqrt(_v[0] * _v[0] + _v[1] * _v[1] + _v[2] * _v[2]);
    }

    public class LineSegment
    {
        private readonly Vector _start, _end;

        public LineSegment(Vector start, Vector end) { _start = start; _end = end; }

        public Vector GetStartPoint() => _start;

        public Vector GetEndPoint() => _end;

        public LineSegment TransformBy(Matrix m) => new LineSegment(_start.Cross(m), _end.Cross(m));
    }
}
