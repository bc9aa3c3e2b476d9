/*
 * Converts an amount between currencies by way of a rate table in which each rate is the number of
 * yuan one unit of that currency is worth, and lets the user edit that table in a DataGrid. The
 * table lives in `_currencies`, which is loaded from a settings string, or from built-in defaults,
 * and written back as `Code,Name,Rate` records joined by `|`. The two combo boxes list the same
 * currencies in the same order as `_currencies`, so every change to the list (add, delete, reset,
 * sort, save) must be followed by `RefreshGrid` and then `FillCombos`. `Recalculate` reads the
 * selected indexes straight into `_currencies` and does nothing until `_ready` is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Services;

namespace AltaVo.Views.Tools
{
    /// <summary>
    /// 汇率换算器。
    /// 每个币种「1 单位汇率」折合人民币多少元；换算=金额×换出汇率÷换入汇率。
    /// </summary>
    public partial class CurrencyView : UserControl
    {
        private const string SettingsKey = "Tools.CurrencyRates";

        /// <summary>
        /// The single source for both the grid and the combo boxes; the combo boxes' item indexes
        /// must match its order.
        /// </summary>
        private readonly List<CurrencyRate> _currencies = new List<CurrencyRate>();
        private bool _ready; // 首次计算前先置 false，避免构造时 ComboBox 触发计算分支
        public CurrencyView()
        {
            InitializeComponent();

            foreach (var currency in LoadCurrencies()) _currencies.Add(currency);
            Attach();

            // 自定义排序：用 DataGrid 的 Sorting 事件拿到「真正被点击的数据行」，
            // 重排每一行的名称、币种代码、汇率一起动。
            RateGrid.Sorting += RateGrid_Sorting;

            RefreshGrid();
            // Default pair is the second currency to CNY; with the default table that is USD to
            // CNY.
            FillCombos(fromCode: _currencies.Count > 1 ? _currencies[1].Code : null, toCode: "CNY");
            _ready = true;

            // Runs on each Loaded, so the result is recomputed and the amount box refocused every
            // time the view is shown.
            Loaded += delegate
            {
                Recalculate();
                AmountBox.Focus();
                AmountBox.SelectAll();
            };
        }
        // ================================================================ 计算

        private void Input_Changed(object sender, SelectionChangedEventArgs e)
        {
            Recalculate();
        }

        private void Amount_TextChanged(object sender, TextChangedEventArgs e)
        {
            Recalculate();
        }

        /// <summary>
        /// The combo boxes are swapped and the old result becomes the new amount, so a swap
        /// reverses the conversion. For example, 100 USD to CNY gives 715; after the swap the view
        /// shows 715 CNY to USD, which is 100.
        /// </summary>
        private void Swap_Click(object sender, RoutedEventArgs e)
        {
            if (!_ready || FromCombo.SelectedIndex < 0 || ToCombo.SelectedIndex < 0) return;

            // 结果在换币种之前读出：每次换币种都会按原金额重算结果
            var resultText = ResultBox.Text;
            // Each SelectedIndex assignment can raise a recalculation against the old amount,
            // which is why the result text is captured before this point.
            var fromIndex = FromCombo.SelectedIndex;
            FromCombo.SelectedIndex = ToCombo.SelectedIndex;
            ToCombo.SelectedIndex = fromIndex;

            // 把结果当作新的输入金额
            double result;
            // NumberStyles.Any lets the thousands separators that Recalculate writes (for example
            // "14,895.833333") parse back.
            if (double.TryParse(resultText, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
                AmountBox.Text = result.ToString("0.######");
        }

        // ================================================================ 维护汇率

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Pending grid edits are pushed into the list first, because the ItemsSource reset in
            // RefreshGrid would otherwise drop them.
            CommitEdits();

            var currency = new CurrencyRate { Code = "新币种", Name = "新币种", Rate = 1 };
            _currencies.Add(currency);
            Attach();
            RefreshGrid();
            // Selects the new row in the source combo by its code; if an earlier row already has
            // the same placeholder code, that earlier row is selected instead.
            FillCombos(fromCode: currency.Code, toCode: null);

            StatusText.Text = "已新增一行，请修改币种代码、名称和汇率，然后点「保存汇率」。";
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var currency = RateGrid.SelectedItem as CurrencyRate;
            if (currency == null)
            {
                Warn("请先选中要删除的币种。");
                return;
            }
            // Keeps the list non-empty so the combo boxes always have something to select.
            if (_currencies.Count <= 1)
            {
                Warn("至少要保留一种币种。");
                return;
            }

            var result = MessageBox.Show(
                "确定要删除币种「" + currency.Code + " " + currency.Name + "」吗？",
                "删除确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK) return;

            // Only the in-memory list changes here; the stored settings keep the row until Save is
            // clicked.
            _currencies.Remove(currency);
            RefreshGrid();
            FillCombos(null, null);
            StatusText.Text = "已删除，点「保存汇率」后生效。";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            CommitEdits();

            // The first invalid row stops the save, so nothing is written unless every row has a
            // code and a positive rate. This matches the rows that Deserialize accepts.
            foreach (var currency in _currencies)
            {
                if (string.IsNullOrWhiteSpace(currency.Code))
                {
                    Warn("币种代码不能为空。");
                    return;
                }
                if (currency.Rate <= 0)
                {
                    Warn("币种「" + currency.Code + "」的汇率必须大于 0。");
                    return;
                }
            }

            SettingsService.Set(SettingsKey, Serialize(_currencies));
            RefreshGrid();
            FillCombos(null, null);
            Recalculate();
            StatusText.Text = "汇率已保存。";
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "确定要恢复成默认汇率吗？（会覆盖当前表格内容）",
                "恢复默认", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK) return;

            // Unlike Add and Delete, this writes to settings immediately, without waiting for
            // Save.
            _currencies.Clear();
            foreach (var currency in DefaultCurrencies()) _currencies.Add(currency);
            // The default rows are new objects, so they need their PropertyChanged handlers
            // attached.
            Attach();
            RefreshGrid();
            FillCombos(null, null);
            SettingsService.Set(SettingsKey, Serialize(_currencies));
            Recalculate();

            StatusText.Text = "已恢复默认汇率并保存。";
        }

        // ================================================================ 核心逻辑

        private void Recalculate()
        {
            // The guard stops the selection-change events raised while the view is being built
            // from computing with half-filled combo boxes.
            if (!_ready) return;

            // A combo box index of -1 (nothing selected, or the items were just cleared) gives
            // null and leaves the previous result shown.
            var from = CurrencyOf(FromCombo.SelectedIndex);
            var to = CurrencyOf(ToCombo.SelectedIndex);
            if (from == null || to == null) return;

            double amount;
            var text = (AmountBox.Text ?? string.Empty).Trim();
            if (!double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out amount))
            {
                ResultBox.Text = string.Empty;
                RateHint.Text = "请输入金额。";
                return;
            }

            // Rates from Add or grid edits are not validated until Save, so a zero or negative
            // rate can reach this point.
            if (from.Rate <= 0 || to.Rate <= 0)
            {
                ResultBox.Text = string.Empty;
                RateHint.Text = "汇率必须大于 0，请在下方表格里修改后点「保存汇率」。";
                return;
            }

            // The amount is converted to yuan and then to the target currency. For example, 100
            // USD to JPY with the defaults is 100 × 7.15 ÷ 0.048 = 14,895.833333, and the hint
            // reads "1 USD = 148.958333 JPY".
            var result = amount * from.Rate / to.Rate;
            ResultBox.Text = result.ToString("#,0.######");
            RateHint.Text = "1 " + from.Code + " = " + (from.Rate / to.Rate).ToString("0.######") +
                            " " + to.Code + "（汇率可在下方表格修改）";
        }

        private CurrencyRate CurrencyOf(int index)
        {
            if (index < 0 || index >= _currencies.Count) return null;
            return _currencies[index];
        }

        /// <summary>按币种集合重建「源/目标币种」下拉框，尽量保留原来选中的币种</summary>
        private void FillCombos(string fromCode, string toCode)
        {
            if (string.IsNullOrEmpty(fromCode)) fromCode = (FromCombo.SelectedItem as string ?? string.Empty).Split(' ')[0];
            if (string.IsNullOrEmpty(toCode)) toCode = (ToCombo.SelectedItem as string ?? string.Empty).Split(' ')[0];

            FromCombo.Items.Clear();
            ToCombo.Items.Clear();
            foreach (var currency in _currencies)
            {
                var text = currency.Code + " " + currency.Name;
                FromCombo.Items.Add(text);
                ToCombo.Items.Add(text);
            }

            FromCombo.SelectedIndex = IndexOfCode(fromCode, 0);
            // The target falls back to the second currency, or to the first when only one exists.
            ToCombo.SelectedIndex = IndexOfCode(toCode, _currencies.Count > 1 ? 1 : 0);
        }

        /// <summary>
        /// Matches codes case-insensitively and returns the first hit. When there is no match, the
        /// fallback is used if it is in range, and 0 otherwise.
        /// </summary>
        private int IndexOfCode(string code, int fallback)
        {
            for (int i = 0; i < _currencies.Count; i++)
            {
                if (string.Equals(_currencies[i].Code, code, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return _currencies.Count > fallback ? fallback : 0;
        }

        /// <summary>把 DataGrid 里正在编辑的单元格提交进数据源</summary>
        private void CommitEdits()
        {
            // The cell is committed before the row so an edit still in its text box reaches the
            // bound object.
            RateGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            RateGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void RefreshGrid()
        {
            // Renumbers the 1-based display index so it follows the current list order after a
            // sort or delete.
            for (int i = 0; i < _currencies.Count; i++) _currencies[i].Index = i + 1;
            // Setting ItemsSource to null first forces the grid to re-read the same List instance,
            // which sends no change notifications of its own.
            RateGrid.ItemsSource = null;
            RateGrid.ItemsSource = _currencies;
        }

        private void Attach()
        {
            foreach (var currency in _currencies)
            {
                // Removing before adding keeps each row at exactly one subscription, even when a
                // row was already attached earlier.
                currency.PropertyChanged -= Currency_Changed;
                currency.PropertyChanged += Currency_Changed;
            }
        }

        /// <summary>
        /// Any property edit in the grid (rate, code or name) recomputes the result at once,
        /// without a save.
        /// </summary>
        private void Currency_Changed(object sender, PropertyChangedEventArgs e)
        {
            Recalculate();
        }

        private List<CurrencyRate> LoadCurrencies()
        {
            var currencies = Deserialize(SettingsService.Get(SettingsKey, string.Empty));
            // If the stored string is empty or has no valid records, the defaults are used.
            return currencies.Count > 0 ? currencies : DefaultCurrencies();
        }

        /// <summary>
        /// Produces, for example, "CNY,&lt;name&gt;,1|USD,&lt;name&gt;,7.15". Rates use the
        /// invariant culture with at most six decimal places.
        /// </summary>
        private static string Serialize(List<CurrencyRate> currencies)
        {
            var builder = new StringBuilder();
            foreach (var currency in currencies)
            {
                if (builder.Length > 0) builder.Append('|');
                builder.Append(currency.Code).Append(',').Append(currency.Name).Append(',').Append(currency.Rate.ToString("0.######", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        private static List<CurrencyRate> Deserialize(string text)
        {
            var currencies = new List<CurrencyRate>();
            if (string.IsNullOrWhiteSpace(text)) return currencies;

            // A malformed record (fewer than three fields, an unparsable rate, or a rate ≤ 0) is
            // skipped and does not fail the whole load. Extra fields are ignored.
            foreach (var part in text.Split('|'))
            {
                var fields = part.Split(',');
                double rate;
                if (fields.Length >= 3 &&
                    double.TryParse(fields[2], NumberStyles.Any, CultureInfo.InvariantCulture, out rate) &&
                    rate > 0)
                {
                    currencies.Add(new CurrencyRate { Code = fields[0].Trim(), Name = fields[1].Trim(), Rate = rate });
                }
            }
            return currencies;
        }

        private static List<CurrencyRate> DefaultCurrencies()
        {
            // 每个币种「1 单位 = 多少元人民币」（参考值，实际以银行牌价为准）
            return new List<CurrencyRate>
            {
                new CurrencyRate { Code = "CNY", Name = "人民币", Rate = 1.0 },
                new CurrencyRate { Code = "USD", Name = "美元", Rate = 7.15 },
                new CurrencyRate { Code = "EUR", Name = "欧元", Rate = 7.80 },
                new CurrencyRate { Code = "GBP", Name = "英镑", Rate = 9.10 },
                new CurrencyRate { Code = "JPY", Name = "日元", Rate = 0.048 },
                new CurrencyRate { Code = "HKD", Name = "港币", Rate = 0.92 },
                new CurrencyRate { Code = "TWD", Name = "新台币", Rate = 0.22 },
                new CurrencyRate { Code = "KRW", Name = "韩元", Rate = 0.0053 },
                new CurrencyRate { Code = "SGD", Name = "新加坡元", Rate = 5.35 },
                new CurrencyRate { Code = "AUD", Name = "澳大利亚元", Rate = 4.70 },
                new CurrencyRate { Code = "CAD", Name = "加元", Rate = 5.20 },
                new CurrencyRate { Code = "CHF", Name = "瑞士法郎", Rate = 8.10 },
                new CurrencyRate { Code = "THB", Name = "泰铢", Rate = 0.20 },
                new CurrencyRate { Code = "MYR", Name = "马来西亚林吉特", Rate = 1.62 },
                new CurrencyRate { Code = "RUB", Name = "卢布", Rate = 0.078 },
                new CurrencyRate { Code = "NZD", Name = "新西兰元", Rate = 4.30 }
            };
        }

        private void Warn(string message)
        {
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #region 表格排序（真正跟着数据行走）

        /// <summary>
        /// Replaces the grid's view-only sort by reordering `_currencies` itself, so row numbers
        /// and combo box indexes follow the data.
        /// </summary>
        private void RateGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var path = e.Column.SortMemberPath;
            // A column without a SortMemberPath is left to the grid's default handling.
            if (string.IsNullOrEmpty(path)) return;

            e.Handled = true;

            // 升序 ↔ 降序 切换，并把标记（▲/▼）贴到新的数据列头上
            var ascending = e.Column.SortDirection != ListSortDirection.Ascending;
            foreach (DataGridColumn column in RateGrid.Columns) column.SortDirection = null;
            e.Column.SortDirection = ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;

            // 把输入框里正在编辑的内容先提交，免得排序后丢掉
            CommitEdits();

            var sign = ascending ? 1 : -1;
            // List.Sort is not stable, so rows that compare equal may change their relative order.
            _currencies.Sort((a, b) => sign * CompareRows(a, b, path));

            RefreshGrid();      // 按新顺序重新编号并刷新表格
            // Passing nulls re-selects the previous currencies by code at their new positions.
            FillCombos(null, null);
            Recalculate();
        }

        // 按列头的 SortMemberPath 取属性值比较
        private static int CompareRows(CurrencyRate a, CurrencyRate b, string path)
        {
            // A path that is not a property of CurrencyRate makes all rows compare equal.
            var property = typeof(CurrencyRate).GetProperty(path);
            if (property == null) return 0;

            var left = property.GetValue(a);
            var right = property.GetValue(b);

            if (left is string)
            {
                return string.Compare((string)left, (string)right, StringComparison.CurrentCulture);
            }

            // 数值列按数值比较
            if (left is byte || left is sbyte || left is short || left is ushort || left is int || left is uint ||
                left is long || left is ulong || left is float || left is double || left is decimal)
            {
                return Convert.ToDouble(left).CompareTo(Convert.ToDouble(right));
            }

            // Other types, including a null left value, are compared by their string form.
            return string.Compare(Convert.ToString(left), Convert.ToString(right), StringComparison.CurrentCulture);
        }

        #endregion

    }
}
