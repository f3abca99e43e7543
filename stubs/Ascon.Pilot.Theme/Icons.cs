// Stand-in for the host theme's icon set: every icon is a blank SVG.
using System.Text;

namespace Ascon.Pilot.Theme
{
    public sealed class Icons
    {
        private static readonly byte[] Blank = Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\"/>");

        public static Icons Instance { get; } = new Icons();

        public byte[] DiscardIcon => Blank;
        public byte[] ExportIcon => Blank;
        public byte[] ImportIcon => Blank;
        public byte[] PlayIcon => Blank;
    }
}
