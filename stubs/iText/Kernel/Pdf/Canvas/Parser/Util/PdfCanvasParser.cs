// Stand-in for iText 7's PdfCanvasParser (iText.Kernel.Pdf.Canvas.Parser.Util): reads content-stream operators with their operands.
using System.Collections.Generic;
using System.Globalization;
using iText.IO.Source;

namespace iText.Kernel.Pdf.Canvas.Parser.Util
{
    public class PdfCanvasParser
    {
        private readonly PdfTokenizer _tokens;

        public PdfCanvasParser(PdfTokenizer tokenizer, PdfResources resources) { _tokens = tokenizer; }

        /// <summary>
        /// Fills the list with the next operator's operands followed by the operator itself, leaving the
        /// tokenizer right after the operator; an empty list at the end. An inline image (BI … EI) is one
        /// operator "EI" whose operand is the image as a stream.
        /// </summary>
        public virtual IList<PdfObject> Parse(IList<PdfObject> ls)
        {
            ls.Clear();
            while (_tokens.NextToken())
            {
                PdfObject o = ReadObject();
                ls.Add(o);
                if (!(o is PdfLiteral)) continue;
                if (o.ToString() == "BI")
                {
                    ls.Clear();
                    ls.Add(ReadInlineImage());
                    ls.Add(new PdfLiteral("EI"));
                }
                return ls;
            }
            // Operands with no operator after them are dropped.
            ls.Clear();
            return ls;
        }

        private PdfObject ReadObject()
        {
            switch (_tokens.GetTokenType())
            {
                case PdfTokenizer.TokenType.Number:
                    string n = _tokens.GetStringValue();
                    return n.IndexOf('.') < 0 && int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
                        ? new PdfNumber(i) : new PdfNumber(double.Parse(n, CultureInfo.InvariantCulture));
                case PdfTokenizer.TokenType.String:
                    return new PdfString(_tokens.GetByteContent());
                case PdfTokenizer.TokenType.Name:
                    return new PdfName(_tokens.GetStringValue());
                case PdfTokenizer.TokenType.StartArray:
                    var array = new PdfArray();
                    while (_tokens.NextToken() && _tokens.GetTokenType() != PdfTokenizer.TokenType.EndArray) array.Add(ReadObject());
                    return array;
                case PdfTokenizer.TokenType.StartDic:
                    return ReadDictionary(PdfTokenizer.TokenType.EndDic, null);
            }
            string word = _tokens.GetStringValue();
            return word == "true" ? new PdfBoolean(true) : word == "false" ? new PdfBoolean(false)
                : word == "null" ? PdfNull.PDF_NULL : (PdfObject)new PdfLiteral(word);
        }

        /// <summary>Key-value pairs up to the closing token, or up to the keyword given.</summary>
        private PdfDictionary ReadDictionary(PdfTokenizer.TokenType end, string endWord)
        {
            var dict = new PdfDictionary();
            while (_tokens.NextToken() && _tokens.GetTokenType() != end)
            {
                if (endWord != null && _tokens.GetTokenType() == PdfTokenizer.TokenType.Other && _tokens.GetStringValue() == endWord)
                    break;
                PdfObject key = ReadObject();
                if (!_tokens.NextToken()) break;
                PdfObject value = ReadObject();
                if (key is PdfName name) dict.Put(name, value);
            }
            return dict;
        }

        /// <summary>The dictionary up to ID, then the data up to an EI between white-space.</summary>
        private PdfStream ReadInlineImage()
        {
            PdfDictionary dict = ReadDictionary(PdfTokenizer.TokenType.EndOfFile, "ID");
            var data = new List<byte>();
            _tokens.Read();
            int c;
            while ((c = _tokens.Read()) != -1)
            {
                data.Add((byte)c);
                int k = data.Count;
                if (k >= 3 && data[k - 1] == 'I' && data[k - 2] == 'E' && PdfTokenizer.IsWhitespace(data[k - 3]))
                {
                    int next = _tokens.Peek();
                    if (next == -1 || PdfTokenizer.IsWhitespace(next) || PdfTokenizer.IsDelimiter(next))
                    {
                        data.RemoveRange(k - 3, 3);
                        break;
                    }
                }
            }
            var stream = new PdfStream(data.ToArray());
            foreach (PdfName key in dict.KeySet()) stream.Put(key, dict.Get(key));
            return stream;
        }
    }
}
