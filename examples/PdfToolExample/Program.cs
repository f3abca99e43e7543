using System;
using System.IO;
using System.Linq;
using PdfTool;

namespace PdfToolExample
{
    /// <summary>
    /// apply &lt;spec.json&gt; &lt;in.pdf&gt; &lt;out.pdf&gt; [--flatten] stamps a PDF by a document spec;
    /// names &lt;pdf&gt; prints the overlay names placed in it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 4 && args[0] == "apply")
            {
                string json = File.ReadAllText(args[1]);
                using (FileStream input = File.OpenRead(args[2]))
                using (FileStream output = File.Create(args[3]))
                {
                    PdfApplyEngine.ApplyJson(input, output, json, args.Skip(4).Contains("--flatten"));
                }
                Console.WriteLine("Written " + args[3]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "names")
            {
                using (FileStream pdf = File.OpenRead(args[1]))
                {
                    foreach (string name in PdfApplyEngine.GetOverlayNames(pdf).OrderBy(x => x, StringComparer.Ordinal))
                        Console.WriteLine(name);
                }
                return 0;
            }
            Console.Error.WriteLine("Usage: PdfToolExample apply <spec.json> <in.pdf> <out.pdf> [--flatten]");
            Console.Error.WriteLine("       PdfToolExample names <pdf>");
            return 2;
        }
    }
}
