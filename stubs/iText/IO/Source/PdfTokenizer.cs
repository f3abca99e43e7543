// Stand-in for iText 7's byte sources and PdfTokenizer (iText.IO.Source): splits content bytes into PDF tokens.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace iText.IO.Source
{
    /// <summary>
    /// Splits in-memory bytes into PDF tokens: the tokenizer reads through RandomAccessFileOrArray,
    /// which keeps the position over a source giving -1 past the end, and NextToken fills the
    /// buffer and type the getters report.
    /// </summary>
    public interface IRandomAccessSource
    {
        /// <summary>The byte at the position, or -1 past the end.</summary>
        int Get(long position);
    }

    public sealed class RandomAccessSourceFactory
    {
        public IRandomAccessSource CreateSource(byte[] bytes) => new ArraySource(bytes);

        private sealed class ArraySource : IRandomAccessSource
        {
            private readonly byte[] _bytes;

            public ArraySource(byte[] bytes) { _bytes = bytes; }

            public int Get(long position) => position < _bytes.Length ? _bytes[position] : -1;
        }
    }

    public sealed class RandomAccessFileOrArray
    {
        private readonly IRandomAccessSource _source;
        private long _position;

        public RandomAccessFileOrArray(IRandomAccessSource source) { _source = source; }

        public long GetPosition() => _position;

        internal int Peek() => _source.Get(_position);

        public int Read()
        {
            int b = Peek();
            if (b >= 0) _position++;
            return b;
        }
    }

    public class PdfTokenizer
    {
        public enum TokenType { Number, String, Name, StartArray, EndArray, StartDic, EndDic, Other, EndOfFile }

        private readonly RandomAccessFileOrArray _file;
        private readonly List<byte> _bytes = new List<byte>();
        private TokenType _type;

        public PdfTokenizer(RandomAccessFileOrArray file) { _file = file; }

        public long GetPosition() => _file.GetPosition();

        public int Read() => _file.Read();

        internal int Peek() => _file.Peek();

        public TokenType GetTokenType() => _type;

        /// <summary>The token's bytes: a string decoded from its escapes or hex digits, a name without its slash.</summary>
        public byte[] GetByteContent() => _bytes.ToArray();

        public string GetStringValue() => new string(_bytes.Select(b => (char)b).ToArray());

        public static bool IsWhitespace(int b) => b == 0 || b == 9 || b == 10 || b == 12 || b == 13 || b == 32;

        public static bool IsDelimiter(int b) => b == '(' || b == ')' || b == '<' || b == '>' || b == '[' || b == ']'
            || b == '{' || b == '}' || b == '/' || b == '%';

        /// <summary>Reads the next token, leaving the position right after its last byte; false at the end.</summary>
        public bool NextToken()
        {
            _bytes.Clear();
            int c;
            do
            {
                c = _file.Read();
                // Comments are skipped here, whereas iText returns each as a Comment token.
                if (c == '%')
                    while (c != -1 && c != '\n' && c != '\r') c = _file.Read();
            }
            while (c != -1 && IsWhitespace(c));
            switch (c)
            {
                case -1: _type = TokenType.EndOfFile; return false;
                case '[': _type = TokenType.StartArray; return true;
                case ']': _type = TokenType.EndArray; return true;
                case '/': _type = TokenType.Name; ReadName(); return true;
                case '(': _type = TokenType.String; ReadLiteral(); return true;
                // A lone '>' still gives EndDic here, where iText throws unless another '>'
                // follows.
                case '>':
                    _type = TokenType.EndDic;
                    if (_file.Peek() == '>') _file.Read();
                    return true;
                case '<':
                    if (_file.Peek() == '<') { _file.Read(); _type = TokenType.StartDic; return true; }
                    _type = TokenType.String;
                    ReadHex();
                    return true;
            }
            _bytes.Add((byte)c);
            while (_file.Peek() is int n && n != -1 && !IsWhitespace(n) && !IsDelimiter(n)) _bytes.Add((byte)_file.Read());
            // Any text double.TryParse accepts, such as 1e5, is a Number here; iText's number
            // tokens hold only digits, signs and a point.
            _type = double.TryParse(GetStringValue(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? TokenType.Number : TokenType.Other;
            return true;
        }

        private void ReadName()
        {
            while (_file.Peek() is int n && n != -1 && !IsWhitespace(n) && !IsDelimiter(n))
            {
                int c = _file.Read();
                if (c == '#' && HexValue(_file.Peek()) >= 0)
                {
                    int hi = HexValue(_file.Read());
                    int lo = HexValue(_file.Peek());
                    c = lo >= 0 ? hi * 16 + HexValue(_file.Read()) : hi;
                }
                _bytes.Add((byte)c);
            }
        }

        private void ReadHex()
        {
            int hi = -1, c;
            while ((c = _file.Read()) != -1 && c != '>')
            {
                int v = HexValue(c);
                if (v < 0) continue;
                if (hi < 0) hi = v;
                else { _bytes.Add((byte)(hi * 16 + v)); hi = -1; }
            }
            // An odd last digit is read as if followed by 0.
            if (hi >= 0) _bytes.Add((byte)(hi * 16));
        }

        /// <summary>
        /// The bytes kept have escapes and line ends decoded, whereas iText's GetByteContent keeps
        /// a string's raw bytes and decodes them on request.
        /// </summary>
        private void ReadLiteral()
        {
            int depth = 1, c;
            while ((c = _file.Read()) != -1)
            {
                if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return;
                else if (c == '\r')
                {
                    // An end of line in a string is read as a single line feed.
                    if (_file.Peek() == '\n') _file.Read();
                    c = '\n';
                }
                else if (c == '\\')
                {
                    c = _file.Read();
                    switch (c)
                    {
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        case 'b': c = '\b'; break;
                        case 'f': c = '\f'; break;
                        case '\r':
                            if (_file.Peek() == '\n') _file.Read();
                            continue;
                        case '\n': continue;
                        case -1: return;
                        default:
                            if (c >= '0' && c <= '7')
                            {
                                int v = c - '0';
                                for (int i = 0; i < 2 && _file.Peek() is int d && d >= '0' && d <= '7'; i++) v = v * 8 + _file.Read() - '0';
                                c = v & 0xFF;
                            }
                            break;
                    }
                }
                _bytes.Add((byte)c);
            }
        }

        private static int HexValue(int c) =>
            c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
    }
}
