// Stand-in for iText 7's geometry classes (iText.Kernel.Geom): Rectangle, Matrix, Vector, LineSegment.
using System;

namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        private float _x, _y, _width, _height;

        public Rectangle(float x, float y, float width, float height)
        {
            _x = x; _y = y; _width = width; _height = height;
        }

        public Rectangle(float width, float height) : this(0, 0, width, height) { }

        public float GetX() => _x;

        public float GetY() => _y;

        public float GetWidth() => _width;

        public float GetHeight() => _height;

        public float GetLeft() => _x;

        public float GetBottom() => _y;

        public float GetRight() => _x + _width;

        public float GetTop() => _y + _height;

        public Rectangle SetX(float x) { _x = x; return this; }

        public Rectangle SetY(float y) { _y = y; return this; }

        public Rectangle SetWidth(float width) { _width = width; return this; }

        public Rectangle SetHeight(float height) { _height = height; return this; }

        /// <summary>The smallest rectangle holding all the given ones.</summary>
        public static Rectangle GetCommonRectangle(params Rectangle[] rectangles)
        {
            float llx = float.MaxValue, lly = float.MaxValue, urx = float.MinValue, ury = float.MinValue;
            foreach (Rectangle r in rectangles)
            {
                llx = Math.Min(llx, r.GetLeft()); lly = Math.Min(lly, r.GetBottom());
                urx = Math.Max(urx, r.GetRight()); ury = Math.Max(ury, r.GetTop());
            }
            return new Rectangle(llx, lly, urx - llx, ury - lly);
        }

        public override string ToString() => $"Rectangle: {_width}x{_height} at {_x},{_y}";
    }

    /// <summary>A 3x3 affine matrix [a b 0; c d 0; e f 1] applied to row vectors, as PDF writes them.</summary>
    public class Matrix
    {
        public const int I11 = 0, I12 = 1, I13 = 2, I21 = 3, I22 = 4, I23 = 5, I31 = 6, I32 = 7, I33 = 8;

        private readonly float[] _v;

        public Matrix() : this(1, 0, 0, 1, 0, 0) { }

        public Matrix(float tx, float ty) : this(1, 0, 0, 1, tx, ty) { }

        public Matrix(float a, float b, float c, float d, float e, float f)
        {
            _v = new[] { a, b, 0, c, d, 0, e, f, 1 };
        }

        private Matrix(float[] v) { _v = v; }

        public float Get(int index) => _v[index];

        /// <summary>This matrix followed by the other one.</summary>
        public Matrix Multiply(Matrix by)
        {
            float[] a = _v, b = by._v, r = new float[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
            return new Matrix(r);
        }

        public override string ToString() => string.Join(" ", _v);
    }

    public class Vector
    {
        public const int I1 = 0, I2 = 1, I3 = 2;

        private readonly float[] _v;

        public Vector(float x, float y, float z) { _v = new[] { x, y, z }; }

        public float Get(int index) => _v[index];

        /// <summary>The point transformed by the matrix.</summary>
        public Vector Cross(Matrix by) => new Vector(
            _v[0] * by.Get(Matrix.I11) + _v[1] * by.Get(Matrix.I21) + _v[2] * by.Get(Matrix.I31),
            _v[0] * by.Get(Matrix.I12) + _v[1] * by.Get(Matrix.I22) + _v[2] * by.Get(Matrix.I32),
            _v[0] * by.Get(Matrix.I13) + _v[1] * by.Get(Matrix.I23) + _v[2] * by.Get(Matrix.I33));

        public Vector Subtract(Vector v) => new Vector(_v[0] - v._v[0], _v[1] - v._v[1], _v[2] - v._v[2]);

        public float Length() => (float)Math.Sqrt(_v[0] * _v[0] + _v[1] * _v[1] + _v[2] * _v[2]);

        public override string ToString() => $"{_v[0]},{_v[1]},{_v[2]}";
    }

    public class LineSegment
    {
        private readonly Vector _start, _end;

        public LineSegment(Vector start, Vector end) { _start = start; _end = end; }

        public Vector GetStartPoint() => _start;

        public Vector GetEndPoint() => _end;

        public float GetLength() => _end.Subtract(_start).Length();

        public LineSegment TransformBy(Matrix m) => new LineSegment(_start.Cross(m), _end.Cross(m));
    }
}
