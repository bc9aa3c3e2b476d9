/*
 * Converts a multi-binding for a discount cell, where values[0] is the row's Id and values[1] its
 * discount. Rows with an Id of 0 or less show blank, and other rows show the discount with up to
 * three decimals. Edits write back only the discount, leaving the Id binding alone.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AltaVo.Helpers
{
    /// <summary>
    /// 明细 DataGrid「折扣」单元格专用转换器：
    /// - 显示：项 Id ≤ 0（底部空白行）一律空串；项存在时按 "0.###" 格式显示 Discount；
    /// - 编辑：输入文本回写为 Discount，空或非数字按 0 回退。
    /// </summary>
    public class DiscountCellConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2 || values[0] == null || values[1] == null) return string.Empty;
            long id = System.Convert.ToInt64(values[0], CultureInfo.InvariantCulture);
            // 底部空白行（Id≤0）折扣格留白
            if (id <= 0) return string.Empty;
            // The discount goes through an invariant-culture string, so any numeric type or
            // numeric text is accepted. For example, 0.85 shows as "0.85" and 1 shows as "1".
            if (!double.TryParse(System.Convert.ToString(values[1], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double d)) return string.Empty;
            return d.ToString("0.###", CultureInfo.CurrentCulture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // targetTypes: [0] = Id 不回写；[1] = Discount 回写
            string s = (value as string ?? string.Empty).Trim();
            double d = 0.0;
            // If the text is empty or unparsable, d stays 0 (TryParse also sets its out value to 0
            // when it fails). Returning Binding.DoNothing in slot 0 leaves the Id source
            // untouched.
            if (s.Length > 0) double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d);
            return new object[] { Binding.DoNothing, d };
        }
    }
}
