/*
 * Converts a typed number from one unit to another within the chosen category and also lists that
 * value in every unit of the category. Each category other than temperature stores a factor per
 * unit relative to one base unit (metre, square metre, cubic metre, kilogram, second, byte).
 * Convert multiplies by the source factor and divides by the target factor, while temperature goes
 * through Celsius. Category, unit and text changes all end in Recalculate, which rewrites the
 * result box, the grid rows and the status line. Grid sorting is done by hand on `_rows`, so the
 * Index column is renumbered to follow the sorted order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace AltaVo.Views.Tools
{
    /// <summary>
    /// Unit converter: length, area, volume, weight, time, temperature and data
    /// storage. All conversions go through a base unit per category.
    /// </summary>
    public partial class UnitConvertView : UserControl
    {
        /// <summary>
        /// Units keeps the display order used by the combos and the grid; Factors maps each unit
        /// name to its multiple of the category's base unit.
        /// </summary>
        private class UnitCategory
        {
            public string Name;
            public readonly List<string> Units = new List<string>();
            public readonly Dictionary<string, double> Factors = new Dictionary<string, double>();
            // Temperature cannot use a plain factor (Celsius has a 273.15 offset);
            // it is converted through Celsius explicitly in Convert().
            public bool IsTemperature;

            /// <summary>
            /// Returns the same category so that calls can be chained; adding a name twice lists it
            /// twice in Units but keeps only the last factor.
            /// </summary>
            public UnitCategory Add(string name, double factor)
            {
                Units.Add(name);
                Factors[name] = factor;
                return this;
            }
        }

        // Temperature has no multiplication factor: it goes through Celsius in Convert().
        private readonly List<UnitCategory> _categories = BuildCategories();

        // ResultGrid.ItemsSource holds this exact list (set in Recalculate) and the
        // sort comparer reorders it in place, then Items.Refresh redraws.
        private List<UnitResult> _rows = new List<UnitResult>();

        public UnitConvertView()
        {
            InitializeComponent();
            // Handle sorting manually so the row numbers follow the sorted order.
            ResultGrid.Sorting += ResultGrid_Sorting;

            foreach (var category in _categories)
            {
                // Names are added in list order, so a combo index equals an index into
                // `_categories`, which Current relies on.
                CategoryCombo.Items.Add(category.Name);
            }
            CategoryCombo.SelectedIndex = 0;
            Loaded += (s, e) =>
            {
                Recalculate();
                ValueBox.Focus();
                ValueBox.SelectAll();
            };
        }

        #region Events

        private UnitCategory Current
        {
            get
            {
                int index = CategoryCombo.SelectedIndex;
                // An index that is out of range, including -1 when nothing is selected, falls back
                // to the first category.
                return index >= 0 && index < _categories.Count ? _categories[index] : _categories[0];
            }
        }

        private void Category_Changed(object sender, SelectionChangedEventArgs e)
        {
            // May fire before the unit combos have been created.
            if (FromCombo == null || ToCombo == null || CategoryCombo.SelectedIndex < 0)
            {
                return;
            }

            var category = Current;
            FromCombo.Items.Clear();
            ToCombo.Items.Clear();
            foreach (var unit in category.Units)
            {
                FromCombo.Items.Add(unit);
                ToCombo.Items.Add(unit);
            }

            FromCombo.SelectedIndex = 0;
            // The target defaults to the second unit so that the first result is a real
            // conversion, e.g. 毫米 to 厘米; a single-unit category would use the same unit on both
            // sides.
            ToCombo.SelectedIndex = category.Units.Count > 1 ? 1 : 0;
            Recalculate();
        }

        private void Unit_Changed(object sender, SelectionChangedEventArgs e)
        {
            Recalculate();
        }

        private void ValueBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Recalculate();
        }

        private void Swap_Click(object sender, RoutedEventArgs e)
        {
            // Nothing can be swapped until both unit combos have a selection.
            if (FromCombo.SelectedIndex < 0 || ToCombo.SelectedIndex < 0)
            {
                return;
            }

            // Each SelectedIndex change raises Unit_Changed and recalculates. Setting
            // ValueBox.Text afterwards triggers one more recalculation with the carried-over
            // value, so the result is read before the swap.
            string resultText = ResultBox.Text;
            int fromIndex = FromCombo.SelectedIndex;
            FromCombo.SelectedIndex = ToCombo.SelectedIndex;
            ToCombo.SelectedIndex = fromIndex;

            // Carry the converted value over as the new input.
            if (double.TryParse(resultText, out double converted))
            {
                // FormatNumber output may contain group separators ("1,234.5"), which default
                // double parsing accepts; the value is written back without grouping and with up
                // to 10 decimals. If the result box is empty, the input text is left unchanged.
                ValueBox.Text = converted.ToString("0.##########");
            }
        }

        #endregion

        #region Conversion

        private void Recalculate()
        {
            if (ResultBox == null || ResultGrid == null || StatusText == null)
            {
                return;
            }

            if (CategoryCombo.SelectedIndex < 0 || FromCombo.SelectedIndex < 0 || ToCombo.SelectedIndex < 0)
            {
                return;
            }

            // Parsing uses the current culture, so the decimal separator the user types must match
            // it.
            var text = (ValueBox.Text ?? string.Empty).Trim();
            if (!double.TryParse(text, out double value))
            {
                ResultBox.Text = string.Empty;
                ResultGrid.ItemsSource = null;
                StatusText.Text = "请输入数值。";
                return;
            }

            var category = Current;
            string from = FromCombo.SelectedItem as string;
            string to = ToCombo.SelectedItem as string;
            if (from == null || to == null)
            {
                return;
            }

            // Example: 5 英尺 to 米 is 5 × 0.3048 / 1 = 1.524.
            double converted = Convert(category, value, from, to);
            ResultBox.Text = FormatNumber(converted);

            // Show the input expressed in every unit in this category.
            var rows = new List<UnitResult>(category.Units.Count);
            foreach (var unit in category.Units)
            {
                // Each row converts the input from the source unit, so the row for the target unit
                // shows the same number as ResultBox.
                rows.Add(new UnitResult { Name = unit, Value = FormatNumber(Convert(category, value, from, unit)) });
            }

            for (int i = 0; i < rows.Count; i++)
            {
                // Rows are numbered from 1 in the category's unit order; sorting renumbers them
                // later.
                rows[i].Index = i + 1;
            }

            ResultGrid.ItemsSource = rows;
            // The grid and `_rows` share one list, so ResultGrid_Sorting can reorder what the grid
            // displays.
            _rows = rows;
            StatusText.Text = FormatNumber(value) + " " + from + " = " + FormatNumber(converted) + " " + to;
        }

        private static double Convert(UnitCategory category, double value, string from, string to)
        {
            if (category.IsTemperature)
            {
                return FromCelsius(ToCelsius(value, from), to);
            }

            // An unknown unit name or a zero target factor gives 0 instead of an exception or
            // infinity.
            return category.Factors.TryGetValue(from, out double fromFactor)
                   && category.Factors.TryGetValue(to, out double toFactor)
                   && toFactor != 0
                ? value * fromFactor / toFactor
                : 0;
        }

        private static double ToCelsius(double value, string unit)
        {
            switch (unit)
            {
                case "华氏度":
                    // Example: 212 华氏度 gives (212 − 32) × 5 / 9 = 100.
                    return (value - 32) * 5 / 9;
                case "开尔文":
                    return value - 273.15;
                default:
                    // 摄氏度 and any name not matched above count as Celsius already.
                    return value;
            }
        }

        private static double FromCelsius(double celsius, string unit)
        {
            switch (unit)
            {
                case "华氏度":
                    // Example: 100 Celsius gives 100 × 9 / 5 + 32 = 212.
                    return celsius * 9 / 5 + 32;
                case "开尔文":
                    return celsius + 273.15;
                default:
                    return celsius;
            }
        }

        private static string FormatNumber(double value)
        {
            // Round off floating-point noise and collapse tiny residues to zero.
            double rounded = Math.Round(value, 10);
            // After rounding to 10 places a nonzero value is at least 1e-10 in size, so this
            // catches only zeros, turning a negative zero such as Math.Round(-1e-15, 10) into a
            // plain 0.
            if (Math.Abs(rounded) < 1e-12)
            {
                rounded = 0;
            }

            // Groups thousands and keeps up to 10 decimals with trailing zeros dropped, e.g.
            // 1234.5 becomes "1,234.5" where the culture groups with commas.
            return rounded.ToString("#,0.##########");
        }

        private static List<UnitCategory> BuildCategories()
        {
            // Every factor is a multiple of the category's base unit, e.g. 亩 = 2000/3 m², 斤 = 0.5
            // kg, KB = 1024 bytes, so any pair converts in one step.
            return new List<UnitCategory>
            {
                new UnitCategory { Name = "长度" }
                    .Add("毫米", 0.001).Add("厘米", 0.01).Add("分米", 0.1).Add("米", 1)
                    .Add("千米", 1000).Add("英寸", 0.0254).Add("英尺", 0.3048).Add("码", 0.9144)
                    .Add("英里", 1609.344).Add("市里", 500).Add("丈", 10d / 3).Add("尺", 1d / 3).Add("寸", 1d / 30),
                new UnitCategory { Name = "面积" }
                    .Add("平方毫米", 0.000001).Add("平方厘米", 0.0001).Add("平方米", 1)
                    .Add("平方千米", 1000000).Add("公顷", 10000).Add("亩", 2000d / 3)
                    .Add("平方英尺", 0.09290304).Add("平方英寸", 0.00064516).Add("平方码", 0.83612736),
                new UnitCategory { Name = "体积容积" }
                    .Add("毫升", 1e-6).Add("立方厘米", 1e-6).Add("升", 0.001).Add("立方米", 1)
                    .Add("立方英尺", 0.028316846592).Add("立方英寸", 0.000016387064).Add("加仑(美)", 0.003785411784)
                    .Add("品脱(美)", 0.000473176473),
                new UnitCategory { Name = "重量" }
                    .Add("毫克", 0.000001).Add("克", 0.001).Add("千克", 1).Add("吨", 1000)
                    .Add("磅", 0.45359237).Add("盎司", 0.028349523125).Add("斤", 0.5).Add("两", 0.05).Add("钱", 0.005)
                    .Add("担", 50),
                new UnitCategory { Name = "时间" }
                    .Add("毫秒", 0.001).Add("秒", 1).Add("分钟", 60).Add("小时", 3600)
                    .Add("天", 86400).Add("周", 604800).Add("月(30天)", 2592000).Add("年(365天)", 31536000),
                AddTemperature(),
                new UnitCategory { Name = "数据存储" }
                    .Add("字节", 1).Add("KB", 1024).Add("MB", 1048576).Add("GB", 1073741824).Add("TB", 1099511627776),
            };
        }

        // Temperature units live in Units only and are converted through Celsius in Convert().
        private static UnitCategory AddTemperature()
        {
            // With no Factors entries, converting these units depends on the IsTemperature branch
            // in Convert.
            var category = new UnitCategory { Name = "温度", IsTemperature = true };
            category.Units.Add("摄氏度");
            category.Units.Add("华氏度");
            category.Units.Add("开尔文");
            return category;
        }

        #endregion

        #region Sorting

        private void ResultGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Marking the event handled stops the DataGrid's own sort, which would reorder its
            // view but leave Index unchanged.
            e.Handled = true;

            // Toggle this column's direction; reset the rest.
            ListSortDirection direction =
                e.Column.SortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;

            foreach (DataGridColumn column in ResultGrid.Columns)
            {
                column.SortDirection = null;
            }
            e.Column.SortDirection = direction;

            // Flipping the comparer's sign gives the descending order without a second comparison
            // method.
            int sign = direction == ListSortDirection.Ascending ? 1 : -1;
            // List.Sort is not stable, so rows that compare equal may swap places.
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));

            for (int i = 0; i < _rows.Count; i++)
            {
                // Index is reassigned so the number column shows the new position rather than the
                // original unit order.
                _rows[i].Index = i + 1;
            }

            // The list was reordered in place and UnitResult raises no change notifications, so
            // the grid has to be told to redraw.
            ResultGrid.Items.Refresh();
        }

        private static int CompareRows(UnitResult a, UnitResult b, string path)
        {
            // The property is looked up by name on every comparison; an unknown path makes every
            // pair equal, leaving the order as it was.
            PropertyInfo property = typeof(UnitResult).GetProperty(path);
            if (property == null)
            {
                return 0;
            }

            object left = property.GetValue(a);
            object right = property.GetValue(b);

            // strings
            if (left is string leftText)
            {
                // The value column holds formatted numbers ("1,234.5"): when both sides read as
                // numbers they compare as numbers, so 2 sorts before 10.
                if (double.TryParse(leftText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double leftNumber)
                    && double.TryParse((string)right, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double rightNumber))
                {
                    return leftNumber.CompareTo(rightNumber);
                }
                // Both values come from the same property, so right has the same type as left.
                return string.Compare(leftText, (string)right, StringComparison.CurrentCulture);
            }

            // numbers
            if (left is byte || left is sbyte || left is short || left is ushort ||
                left is int || left is uint || left is long || left is ulong ||
                left is float || left is double || left is decimal)
            {
                // Covers numeric properties such as Index by comparing them as doubles.
                return System.Convert.ToDouble(left).CompareTo(System.Convert.ToDouble(right));
            }

            // fall back to text compare
            return string.Compare(
                System.Convert.ToString(left),
                System.Convert.ToString(right),
                StringComparison.CurrentCulture);
        }

        #endregion

        public class UnitResult
        {
            /// <summary>
            /// 1-based row position, rewritten after each recalculation and each sort.
            /// </summary>
            public int Index { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Value is already formatted for display, which is why CompareRows parses it back to a
            /// number before comparing.
            /// </summary>
            public string Value { get; set; }
        }
    }
}
