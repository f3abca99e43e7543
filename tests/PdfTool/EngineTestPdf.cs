using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfTool;
using Xunit;
using Sharp = PdfSharp.Pdf;

namespace PdfGraphicLayers.Tests.PdfTool
{
    /// <summary>
    /// Writes small A4 PDFs for the engine tests and reads the engine's output back: its objects
    /// through PDFsharp, its look and text through poppler's pdftoppm and pdftotext.
    /// </summary>
    internal static class EngineTestPdf
    {
        /// <summary>
        /// One page per content, with Helvetica as /F1 (and Times-Roman as /F2 without its widths); a page whose content names /Fm1 has that
        /// form, which draws "@@FORM@@" at (100, 500).
        /// </summary>
        public static byte[] Make(params (string Content, int Rotate)[] pages)
        {
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Count " + pages.Length + " /Kids [" + string.Join(" ", pages.Select((_, i) => (6 + 2 * i) + " 0 R")) + "] >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Font << /F1 3 0 R >> /XObject << /Fm1 5 0 R >> >>",
                Stream("/Type /XObject /Subtype /Form /BBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >>",
                    "BT /F1 12 Tf 100 500 Td (@@FORM@@) Tj ET"),
            };
            for (int i = 0; i < pages.Length; i++)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Rotate " + pages[i].Rotate
                    + " /Resources " + (pages[i].Content.Contains("/Fm1") ? "4 0 R" : "<< /Font << /F1 3 0 R /F2 << /Type /Font /Subtype /Type1 /BaseFont /Times-Roman >> >> >>")
                    + " /Contents " + (7 + 2 * i) + " 0 R >>");
                objects.Add(Stream(string.Empty, pages[i].Content));
            }
            var pdf = new StringBuilder("%PDF-1.7\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string Stream(string dictionary, string content) =>
            "<< " + dictionary + " /Length " + content.Length + " >>\nstream\n" + content + "\nendstream";

        public static string Text(string text, int x, int y) => $"BT /F1 12 Tf {x} {y} Td ({text}) Tj ET";

        public static byte[] Apply(byte[] pdf, string json, bool flatten)
        {
            using var input = new MemoryStream(pdf);
            using var output = new MemoryStream();
            PdfApplyEngine.ApplyJson(input, output, json, flatten);
            return output.ToArray();
        }

        /// <summary>
        /// A spec of one overlay; placement and primitives are JSON texts.
        /// </summary>
        public static string Spec(string name, string pages, string placement, params string[] primitives) =>
            "{\"overlays\":[{\"name\":\"" + name + "\",\"pages\":\"" + pages + "\",\"placement\":" + placement
            + ",\"primitives\":[" + string.Join(",", primitives) + "]}]}";

        /// <summary>
        /// An opaque red filled rect of 60 by 30 at the overlay's origin.
        /// </summary>
        public const string RedRect = "{\"type\":\"rect\",\"rect\":[0,0,60,30],\"stroke\":\"\",\"fill\":\"#FFFF0000\"}";

        public static Sharp.PdfDocument Open(byte[] pdf) =>
            Sharp.IO.PdfReader.Open(new MemoryStream(pdf), Sharp.IO.PdfDocumentOpenMode.Import);

        public static Sharp.PdfDictionary Deref(Sharp.PdfItem item) => (Sharp.PdfDictionary)((Sharp.Advanced.PdfReference)item).Value;

        /// <summary>
        /// pdftotext's text of one page.
        /// </summary>
        public static string PageText(byte[] pdf, int page) =>
            Encoding.UTF8.GetString(Poppler("pdftotext -layout -f " + page + " -l " + page + " - -", pdf));

        /// <summary>
        /// The page as pdftoppm draws it at 72 dpi, so a pixel is a point of the page as a reader
        /// sees it.
        /// </summary>
        public static Picture Render(byte[] pdf, int page) =>
            new Picture(Poppler("pdftoppm -r 72 -singlefile -f " + page + " -l " + page + " -", pdf));

        private static byte[] Poppler(string command, byte[] pdf)
        {
            string[] parts = command.Split(' ', 2);
            var info = new ProcessStartInfo(parts[0], parts[1]) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process process = Process.Start(info);
            var errors = process.StandardError.ReadToEndAsync();
            // poppler reads the whole file before it writes anything.
            process.StandardInput.BaseStream.Write(pdf);
            process.StandardInput.Close();
            var stdout = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(stdout);
            process.WaitForExit();
            // poppler reports damaged files on stderr while still drawing what it can.
            Assert.True(process.ExitCode == 0 && !errors.Result.Contains("Error"), command + ": " + errors.Result);
            return stdout.ToArray();
        }

        internal sealed class Picture
        {
            private readonly byte[] _ppm;
            private readonly int _start;

            public Picture(byte[] ppm)
            {
                // "P6\n<w> <h>\n255\n" and then RGB bytes.
                string[] header = Encoding.ASCII.GetString(ppm, 0, 40).Split('\n', ' ');
                (_ppm, Width, Height) = (ppm, int.Parse(header[1]), int.Parse(header[2]));
                _start = ppm.Length - Width * Height * 3;
            }

            public int Width { get; }

            public int Height { get; }

            /// <summary>
            /// The colour at (x, y) with y up from the lower-left, as page coordinates run.
            /// </summary>
            public (int R, int G, int B) At(double x, double y)
            {
                int i = _start + 3 * ((Height - 1 - (int)y) * Width + (int)x);
                return (_ppm[i], _ppm[i + 1], _ppm[i + 2]);
            }

            public bool IsRed(double x, double y) => At(x, y) is var c && c.R > 200 && c.G < 60 && c.B < 60;

            public bool IsWhite(double x, double y) => At(x, y) is var c && c.R > 240 && c.G > 240 && c.B > 240;

            /// <summary>
            /// The bounds of the red pixels, or null when there are none.
            /// </summary>
            public (int X, int Y, int W, int H)? RedBox()
            {
                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                        if (IsRed(x, y))
                            (minX, minY, maxX, maxY) = (Math.Min(minX, x), Math.Min(minY, y), Math.Max(maxX, x), Math.Max(maxY, y));
                return maxX < 0 ? null : (minX, minY, maxX - minX + 1, maxY - minY + 1);
            }
        }
    }
}
