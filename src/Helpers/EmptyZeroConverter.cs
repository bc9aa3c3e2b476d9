/*
 * Shows zero values as a blank cell and formats all other values with the format string passed as
 * the converter parameter, or "0.00" if none is given. When the user edits the cell, blank or
 * unparsable text is written back as 0.0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AltaVo.Helpers
{
    /// <summary>
    /// DataGrid 单元格专用转换器：
    /// - 显示：数值为 0 时返回空字符串；
    /// - 编辑：输入为空或非数字时按 0 回退。
    /// 配合 ConverterParameter 设定数字格式，例如 "0.00"、"0.####"。
    /// </summary>
    public class EmptyZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double number = ToDouble(value);
            if (Math.Abs(number) < 0.0000001) return string.Empty;
            string format = parameter as string;
            return number.ToString(string.IsNullOrEmpty(format) ? "0.00" : format, CultureInfo.CurrentCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = (value as string ?? string.Empty).Trim();
            if (s.Length == 0) return 0.0;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out double d) ? d : 0.0;
        }

        /// <summary>
        /// Only double, int, long, decimal and float are converted. Strings, null and every other
        /// type give 0.
        /// </summary>
        private static double ToDouble(object value)
        {
            if (value is double || value is int || value is long || value is decimal || value is float)
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return 0.0;
        }
    }
}
