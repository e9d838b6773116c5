// Stand-in for Silverlight's System.Windows.Media types that this project uses: plain holders, no media pipeline runs here.
using System.Globalization;

namespace System.Windows.Media
{
    public enum MediaStreamType
    {
        Audio,
        Video,
        Script
    }

    /// <summary>
    /// No members here, unlike Silverlight's buffer-level kinds.
    /// </summary>
    public enum MediaStreamSourceDiagnosticKind
    {
    }

    /// <summary>
    /// No members here, unlike Silverlight, where keys such as CanSeek and Duration are defined.
    /// </summary>
    public enum MediaSourceAttributesKeys
    {
    }

    public class MediaStreamDescription
    {
    }

    public class MediaStreamSample
    {
    }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        // The "#AARRGGBB" text that XAML gives a Color.
        internal static Color Parse(string text)
        {
            uint argb = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public class SolidColorBrush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }
}
