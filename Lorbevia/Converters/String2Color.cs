/*
 * Turns a hex color string into an opaque SolidColorBrush for data binding. Convert checks the
 * whole string against one pattern, then picks a branch by length and by whether a '#' leads,
 * reading red, green and blue from fixed offsets. A string that fails the pattern yields black.
 * Conversion runs one way only.
 */
namespace Lorbevia.Converters {
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Windows.Data;
    using System.Windows.Media;
    
    public class String2Color:IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            var r = (byte) 0;
            var g = (byte) 0;
            var b = (byte) 0;
            var valueStr = value as string;
            // Accepts 3, 6 or 8 hex digits with an optional leading '#'; in the 3-digit form each
            // digit stands for itself twice (F means FF).
            var regEx = new Regex("^\\#?([0-9A-F]{3}|[0-9A-F]{6}|[0-9A-F]{8})$", RegexOptions.IgnoreCase);
            if (!regEx.IsMatch(valueStr)) {
                r = 0;
                g = 0;
                b = 0;
            } else if (valueStr.Length == 3 && !valueStr.StartsWith("#")) {
                r = System.Convert.ToByte(new string(valueStr[0], 2), 16);
                g = System.Convert.ToByte(new string(valueStr[1], 2), 16);
                b = System.Convert.ToByte(new string(valueStr[2], 2), 16);
            }
            else if (valueStr.Length == 4 && valueStr.StartsWith("#")) {
                r = System.Convert.ToByte(new string(valueStr[1], 2), 16);
                g = System.Convert.ToByte(new string(valueStr[2], 2), 16);
                b = System.Convert.ToByte(new string(valueStr[3], 2), 16);
            }
            else if (valueStr.Length == 6 && !valueStr.StartsWith("#")) {
                r = System.Convert.ToByte(valueStr.Substring(0, 2), 16);
                g = System.Convert.ToByte(valueStr.Substring(2, 2), 16);
                b = System.Convert.ToByte(valueStr.Substring(4, 2), 16);
            } else if (valueStr.Length == 7 && valueStr.StartsWith("#")) {
                r = System.Convert.ToByte(valueStr.Substring(1, 2), 16);
                g = System.Convert.ToByte(valueStr.Substring(3, 2), 16);
                b = System.Convert.ToByte(valueStr.Substring(5, 2), 16);
            } else if (valueStr.Length == 8 && !valueStr.StartsWith("#")) {
                r = System.Convert.ToByte(valueStr.Substring(2, 2), 16);
                g = System.Convert.ToByte(valueStr.Substring(4, 2), 16);
                b = System.Convert.ToByte(valueStr.Substring(6, 2), 16);
            } else if (valueStr.Length == 9 && valueStr.StartsWith("#")) {
                r = System.Convert.ToByte(valueStr.Substring(3, 2), 16);
                g = System.Convert.ToByte(valueStr.Substring(5, 2), 16);
                b = System.Convert.ToByte(valueStr.Substring(7, 2), 16);
            }
            // Alpha is fixed at 255 whatever the input, so every brush returned is fully opaque.
            return new SolidColorBrush(Color.FromArgb(255, r, g, b));
        }

        /// <summary>
        /// Any two-way binding that writes back through this converter throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
