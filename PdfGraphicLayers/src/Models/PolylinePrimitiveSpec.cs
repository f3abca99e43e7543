/*
 * Serializable polyline primitive whose Points is a jagged array of [x,y] pairs, plus a stroke
 * colour and width. PointsText presents the same vertices to the editor as one flat
 * comma-separated string. It writes parsed text back into Points, which in turn notifies
 * PointsText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace PdfGraphicLayers.Models
{
    public sealed class PolylinePrimitiveSpec : PrimitiveSpec
    {
        public override string Type { get { return "polyline"; } }

        private double[][] _points = new[] { new double[] { 0, 0 }, new double[] { 100, 0 } };

        /// <summary>Вершины [[x,y], ...] — сериализуются как JSON-массив массивов</summary>
        public double[][] Points
        {
            get { return _points; }
            // Null becomes an empty array; a real change also notifies PointsText.
            set { if (Set(ref _points, value ?? Array.Empty<double[]>(), nameof(Points))) OnPropertyChanged(nameof(PointsText)); }
        }

        private string _stroke = "#FF000000";
        public string Stroke { get { return _stroke; } set { Set(ref _stroke, value ?? string.Empty, nameof(Stroke)); } }

        private double _strokeWidth = 1.0;
        public double StrokeWidth { get { return _strokeWidth; } set { Set(ref _strokeWidth, value, nameof(StrokeWidth)); } }

        /// <summary>Удобный строковый вид для UI: "x1,y1,x2,y2"</summary>
        [JsonIgnore]
        public string PointsText
        {
            get
            {
                if (Points == null || Points.Length == 0) return string.Empty;
                var acc = new List<string>(Points.Length * 2);
                for (int i = 0; i < Points.Length; i++)
                {
                    var p = Points[i];
                    // Entries that are null or hold fewer than two numbers are skipped;
                    // [[0,0],[100,0]] gives '0,0,100,0'.
                    if (p != null && p.Length >= 2)
                    {
                        acc.Add(p[0].ToString(CultureInfo.InvariantCulture));
                        acc.Add(p[1].ToString(CultureInfo.InvariantCulture));
                    }
                }
                return string.Join(",", acc);
            }
            set
            {
                // Blank text clears all vertices.
                if (string.IsNullOrWhiteSpace(value)) { Points = Array.Empty<double[]>(); return; }
                // An entry of spaces, as in '1, ,2', survives RemoveEmptyEntries, trims to empty
                // and then fails to parse.
                var raw = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var nums = new List<double>(raw.Length);
                for (int i = 0; i < raw.Length; i++)
                {
                    // Any unparsable entry returns at once and leaves Points unchanged.
                    if (double.TryParse(raw[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                        nums.Add(d);
                    else
                        return;
                }
                // An odd count, such as '1,2,3', is also ignored; '0,0,100,0' becomes
                // [[0,0],[100,0]].
                if (nums.Count % 2 != 0) return;

                var arr = new double[nums.Count / 2][];
                for (int i = 0; i < arr.Length; i++) arr[i] = new[] { nums[i * 2], nums[i * 2 + 1] };
                Points = arr;
            }
        }
    }
}
