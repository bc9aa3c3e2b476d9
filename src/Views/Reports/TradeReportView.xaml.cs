/*
 * Shows one trade report, chosen by Kind, in a WPF grid: sales by default, or purchase, profit,
 * cash flow, receipt, stock summary or stock detail. On the first Loaded it sets the title,
 * columns and date presets once. On every Loaded and every filter change it calls Reload, which
 * queries ReportService with the date range and search text, numbers the rows, appends a total row
 * and writes a per-kind summary into the status line. The _applyingQuickDate flag stops the preset
 * combo and the date pickers from setting off each other's handlers when one changes the other.
 * Export writes the last query's rows, without the total row, to an xlsx file through XlsxService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Models;
using AltaVo.Services;
using Microsoft.Win32;

namespace AltaVo.Views.Reports
{
    public partial class TradeReportView : UserControl
    {
        /// <summary>
        /// The order is part of the logic: ApplyQuickDate reads indices 0 to 4 as today, week,
        /// month, quarter and year. The last entry is the custom choice, which Date_Changed selects
        /// through Length - 1 and ApplyQuickDate ignores.
        /// </summary>
        private static readonly string[] QuickDateOptions =
        {
            "今天", "本周", "本月", "本季度", "本年", "自定义"
        };

        /// <summary>
        /// Must be set before the first Loaded, because ApplyKind reads it only once. A later
        /// change alters queries, totals and export, but not the title or the columns.
        /// </summary>
        public TradeReportKind Kind { get; set; } = TradeReportKind.Sale;

        /// <summary>
        /// Holds the last query result without the total row. Export reads it, and BuildDisplayRows
        /// writes row numbers into these same objects.
        /// </summary>
        private List<ReportRow> _rows = new List<ReportRow>();
        /// <summary>
        /// True while code itself is changing the combo or the pickers, so their change handlers
        /// return without reloading.
        /// </summary>
        private bool _applyingQuickDate;
        private bool _setUp;

        public TradeReportView()
        {
            InitializeComponent();
            // Columns, presets and the first query wait for Loaded, because Reload does nothing
            // until IsLoaded is true.
            // MainWindow 换标签页时每次回来都会再触发 Loaded：栏目和快捷日期只在第一次设置
            Loaded += (s, e) =>
            {
                if (!_setUp)
                {
                    _setUp = true;
                    ApplyKind();
                    LoadQuickDates();
                }
                // Runs on every Loaded, so coming back to the tab re-queries with the filters the
                // user left.
                Reload();
            };
        }

        /// <summary>
        /// Sets titles and headers and switches columns to Visible. Apart from Date and Code for
        /// StockSummary it hides nothing, so columns it does not name keep the visibility the XAML
        /// gives them, and running it twice would only add columns.
        /// </summary>
        private void ApplyKind()
        {
            switch (Kind)
            {
                case TradeReportKind.Purchase:
                    TitleText.Text = "进货报表";
                    PartyColumn.Header = "供应商";
                    Show(PartyColumn);
                    ShowProducts();
                    break;
                case TradeReportKind.Profit:
                    TitleText.Text = "利润报表";
                    PartyColumn.Header = "客户";
                    Show(PartyColumn);
                    ShowProducts();
                    Show(CostColumn, ProfitColumn, GrossRateColumn);
                    break;
                case TradeReportKind.IncomeExpense:
                    TitleText.Text = "现金流水";
                    AmountColumn.Header = "金额";
                    Show(TypeColumn, ProjectColumn, AccountColumn, AmountColumn, HandlerColumn, RemarkColumn);
                    break;
                case TradeReportKind.Receipt:
                    TitleText.Text = "回款报表";
                    PartyColumn.Header = "客户";
                    AmountColumn.Header = "收款金额";
                    Show(PartyColumn, AccountColumn, AmountColumn, DiscountColumn, PaidColumn, HandlerColumn, RemarkColumn);
                    break;
                case TradeReportKind.StockSummary:
                    TitleText.Text = "库存进出汇总";
                    // Summary rows are per product, and the export for this kind has no date or
                    // code column either, so both are collapsed.
                    DateColumn.Visibility = Visibility.Collapsed;
                    CodeColumn.Visibility = Visibility.Collapsed;
                    EndColumn.Header = "期末数量";
                    Show(ProductCodeColumn, ProductNameColumn, SpecColumn, UnitColumn,
                        BeginColumn, InColumn, OutColumn, EndColumn, CostPriceColumn, EndAmountColumn);
                    break;
                case TradeReportKind.StockDetail:
                    TitleText.Text = "库存进出明细";
                    TypeColumn.Header = "单据类型";
                    EndColumn.Header = "结存数量";
                    PartyColumn.Header = "往来单位";
                    Show(PartyColumn, TypeColumn, ProductCodeColumn, ProductNameColumn, SpecColumn,
                        UnitColumn, WarehouseColumn, InColumn, OutColumn, EndColumn, SummaryColumn);
                    break;
                default:
                    TitleText.Text = "销售报表";
                    PartyColumn.Header = "客户";
                    Show(PartyColumn);
                    ShowProducts();
                    break;
            }
        }

        private static void Show(params DataGridColumn[] columns)
        {
            foreach (var column in columns) column.Visibility = Visibility.Visible;
        }

        private void ShowProducts()
        {
            Show(ProductCodeColumn, ProductNameColumn, SpecColumn, UnitColumn,
                QuantityColumn, PriceColumn, AmountColumn);
        }

        /// <summary>
        /// Runs inside Loaded, where IsLoaded is already true, so the flag is what stops the
        /// SelectedIndex change below from running its handler and querying a second time.
        /// </summary>
        private void LoadQuickDates()
        {
            _applyingQuickDate = true;
            foreach (var option in QuickDateOptions)
                QuickDateCombo.Items.Add(new ComboBoxItem { Content = option });
            // Presets to the current month.
            QuickDateCombo.SelectedIndex = 2;
            ApplyQuickDate(2);
            _applyingQuickDate = false;
        }

        private void ApplyQuickDate(int index)
        {
            DateTime today = DateTime.Today;
            DateTime start;
            DateTime end;
            switch (index)
            {
                case 0:
                    start = today;
                    end = today;
                    break;
                case 1:
                    // Weeks run Monday to Sunday. DayOfWeek counts Sunday as 0, so a Wednesday (3)
                    // gives offset 2 and goes back to Monday, while a Sunday gives offset 6 and
                    // ends the week on that same Sunday.
                    int offset = today.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)today.DayOfWeek - 1;
                    start = today.AddDays(-offset);
                    end = start.AddDays(6);
                    break;
                case 2:
                    start = new DateTime(today.Year, today.Month, 1);
                    // The first day of the next month minus one day gives the last day, so
                    // February 2024 runs to the 29th.
                    end = start.AddMonths(1).AddDays(-1);
                    break;
                case 3:
                    // August gives (8 - 1) / 3 = 2, so the quarter starts in month 7 and ends on
                    // September 30.
                    int quarter = (today.Month - 1) / 3;
                    start = new DateTime(today.Year, quarter * 3 + 1, 1);
                    end = start.AddMonths(3).AddDays(-1);
                    break;
                case 4:
                    start = new DateTime(today.Year, 1, 1);
                    end = new DateTime(today.Year, 12, 31);
                    break;
                default:
                    // The custom entry, or no selection (-1), leaves the pickers as they are.
                    return;
            }

            // Without the flag, each picker change would run Date_Changed, which would switch the
            // combo to custom and query again.
            _applyingQuickDate = true;
            FromDate.SelectedDate = start;
            ToDate.SelectedDate = end;
            _applyingQuickDate = false;
        }

        /// <summary>
        /// Picking a preset sets both dates under the flag and then queries once. Picking custom
        /// queries again with the dates unchanged.
        /// </summary>
        private void QuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_applyingQuickDate || !IsLoaded) return;
            ApplyQuickDate(QuickDateCombo.SelectedIndex);
            Reload();
        }

        /// <summary>
        /// A date the user types or picks makes the preset custom. The flag stops the combo handler
        /// from querying a second time.
        /// </summary>
        private void Date_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_applyingQuickDate || !IsLoaded) return;
            _applyingQuickDate = true;
            QuickDateCombo.SelectedIndex = QuickDateOptions.Length - 1;
            _applyingQuickDate = false;
            Reload();
        }

        private void Reload()
        {
            // Handlers wired in XAML can fire during InitializeComponent, before any preset or
            // column is set up.
            if (!IsLoaded) return;
            // Dates go to the query as yyyy-MM-dd text, and an empty picker counts as today.
            _rows = ReportService.Query(Kind, DateText(FromDate), DateText(ToDate), SearchBox.Text);
            Grid.ItemsSource = BuildDisplayRows(_rows);
            UpdateStatus(_rows);
        }

        private List<ReportRow> BuildDisplayRows(List<ReportRow> rows)
        {
            // An empty result is shown as is, with no total row.
            if (rows.Count == 0) return rows;
            var displayRows = new List<ReportRow>(rows.Count + 1);
            for (int i = 0; i < rows.Count; i++)
            {
                // Three rows get "1", "2" and "3", followed by the total row. The total is a
                // separate object added only to this list, so _rows.Count and Export never see it.
                rows[i].RowNo = (i + 1).ToString();
                displayRows.Add(rows[i]);
            }

            var totalRow = BuildTotalRow(rows);
            totalRow.RowNo = "合计";
            displayRows.Add(totalRow);
            return displayRows;
        }

        /// <summary>
        /// Every numeric field is summed whatever the Kind. Only Amount and the two derived prices
        /// below depend on it.
        /// </summary>
        private ReportRow BuildTotalRow(List<ReportRow> rows)
        {
            var total = new ReportRow();
            foreach (var row in rows)
            {
                total.BeginQuantity += row.BeginQuantity;
                total.InQuantity += row.InQuantity;
                total.OutQuantity += row.OutQuantity;
                total.EndQuantity += row.EndQuantity;
                total.EndAmount += row.EndAmount;
                total.Quantity += row.Quantity;
                total.Amount += row.Amount;
                total.CostAmount += row.CostAmount;
                total.Discount += row.Discount;
            }
            // For cash flow the total Amount is income minus expense, not the plain sum: 500
            // income and 120.50 expense give 379.50.
            if (Kind == TradeReportKind.IncomeExpense)
            {
                double income = 0;
                double expense = 0;
                foreach (var row in rows)
                {
                    if (row.IsIncome) income += row.Amount;
                    else expense += row.Amount;
                }
                total.Amount = Math.Round(income - expense, 2);
            }
            else
            {
                total.Amount = Math.Round(total.Amount, 2);
            }
            // Weighted average price: an Amount of 1000 over a Quantity of 8 gives 125.0000. A
            // zero quantity gives 0 instead of dividing by zero. CostPrice below does the same
            // with EndAmount over EndQuantity.
            total.Price = total.Quantity == 0 ? 0 : Math.Round(total.Amount / total.Quantity, 4);
            total.CostPrice = total.EndQuantity == 0 ? 0 : Math.Round(total.EndAmount / total.EndQuantity, 4);
            return total;
        }

        /// <summary>
        /// Sums the rows again on its own, apart from the total row, and builds a summary line for
        /// each kind. N2 formats with two decimals and the current culture's group separators.
        /// </summary>
        private void UpdateStatus(List<ReportRow> rows)
        {
            if (Kind == TradeReportKind.IncomeExpense)
            {
                double income = 0;
                double expense = 0;
                foreach (var row in rows)
                {
                    if (row.IsIncome) income += row.Amount;
                    else expense += row.Amount;
                }
                StatusText.Text = "共 " + rows.Count + " 行，收入合计 " + income.ToString("N2")
                    + "，支出合计 " + expense.ToString("N2") + "，结余 " + Math.Round(income - expense, 2).ToString("N2");
            }
            else if (Kind == TradeReportKind.Receipt)
            {
                double total = 0, discount = 0, paid = 0;
                foreach (var row in rows)
                {
                    total += row.Amount;
                    discount += row.Discount;
                    paid += row.PaidAmount;
                }
                StatusText.Text = "共 " + rows.Count + " 张，收款合计 " + total.ToString("N2")
                    + "，优惠合计 " + discount.ToString("N2") + "，实收合计 " + paid.ToString("N2");
            }
            else if (Kind == TradeReportKind.StockSummary || Kind == TradeReportKind.StockDetail)
            {
                double inQty = 0, outQty = 0, endAmount = 0;
                foreach (var row in rows)
                {
                    inQty += row.InQuantity;
                    outQty += row.OutQuantity;
                    endAmount += row.EndAmount;
                }
                // Quantities are rounded to three places and shown without trailing zeros, so 12.5
                // shows as "12.5". Only the summary adds the ending amount, and the count is of
                // products for the summary and of entries for the detail.
                StatusText.Text = "共 " + rows.Count + (Kind == TradeReportKind.StockSummary ? " 个商品" : " 笔")
                    + "，入库合计 " + Math.Round(inQty, 3).ToString("0.###")
                    + "，出库合计 " + Math.Round(outQty, 3).ToString("0.###")
                    + (Kind == TradeReportKind.StockSummary ? "，期末金额合计 " + Math.Round(endAmount, 2).ToString("N2") : string.Empty);
            }
            else
            {
                double quantity = 0;
                double amount = 0;
                double cost = 0;
                foreach (var row in rows)
                {
                    quantity += row.Quantity;
                    amount += row.Amount;
                    cost += row.CostAmount;
                }
                if (Kind == TradeReportKind.Profit)
                {
                    double profit = Math.Round(amount - cost, 2);
                    // The margin divides by the absolute sales total, so a negative total does not
                    // flip the sign of the rate. Sales of 2000 and cost of 1500 give a profit of
                    // 500 and "25.00%". Zero sales show "-".
                    string rate = amount == 0 ? "-" : (profit / Math.Abs(amount) * 100).ToString("0.00") + "%";
                    StatusText.Text = "共 " + rows.Count + " 行，销售额合计 " + amount.ToString("N2")
                        + "，成本合计 " + cost.ToString("N2") + "，利润合计 " + profit.ToString("N2")
                        + "，毛利率 " + rate;
                }
                else
                {
                    StatusText.Text = "共 " + rows.Count + " 行，数量合计 " + quantity.ToString("0.###")
                        + "，金额合计 " + amount.ToString("N2");
                }
            }
        }

        private static string DateText(DatePicker picker)
        {
            return (picker.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
        }

        private void Query_Click(object sender, RoutedEventArgs e) { Reload(); }
        /// <summary>
        /// Runs a new query on every keystroke.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { Reload(); }

        /// <summary>
        /// Exports _rows rather than the grid's source, so the file has no total row, and its
        /// numbering comes from the loop, not from RowNo.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var rows = _rows;
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show("当前报表没有可导出的数据。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The default file name is the report title plus today's date, formatted yyyyMMdd.
            var dialog = new SaveFileDialog
            {
                Title = "导出" + TitleText.Text,
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = TitleText.Text + "_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
            };
            // ShowDialog returns a nullable bool, so a cancel or a null result both end the
            // export.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // The headers must match, one for one, the value order built in the row switch
                // below, and both follow the layouts set in ApplyKind. A change to one of these
                // switches needs the same change in the other.
                var headers = new List<string> { "序号" };
                switch (Kind)
                {
                    case TradeReportKind.IncomeExpense:
                        headers.AddRange(new[] { "日期", "单据编号", "类型", "项目名称", "结算账户", "金额", "经手人", "备注" });
                        break;
                    case TradeReportKind.Receipt:
                        headers.AddRange(new[] { "日期", "单据编号", "客户", "结算账户", "收款金额", "优惠金额", "实收金额", "经手人", "备注" });
                        break;
                    case TradeReportKind.StockSummary:
                        headers.AddRange(new[] { "商品编码", "商品名称", "规格", "单位", "期初数量", "入库数量", "出库数量", "期末数量", "成本均价", "期末金额" });
                        break;
                    case TradeReportKind.StockDetail:
                        headers.AddRange(new[] { "日期", "单据类型", "单据编号", "往来单位", "商品编码", "商品名称", "规格", "单位", "仓库", "入库数量", "出库数量", "结存数量", "摘要" });
                        break;
                    default:
                        headers.AddRange(new[] { "日期", "单据编号" });
                        headers.Add(Kind == TradeReportKind.Purchase ? "供应商" : "客户");
                        headers.AddRange(new[] { "商品编码", "商品名称", "规格", "单位", "数量", "单价", "金额" });
                        // Profit adds three columns at the end, matching the three values added to
                        // each row below.
                        if (Kind == TradeReportKind.Profit) headers.AddRange(new[] { "成本金额", "利润", "毛利率" });
                        break;
                }
                var values = new List<object[]>(rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    var item = rows[i];
                    // The first cell is a number, not text, unlike RowNo in the grid.
                    var row = new List<object> { i + 1 };
                    switch (Kind)
                    {
                        case TradeReportKind.IncomeExpense:
                            row.AddRange(new object[] { item.Date, item.Code, item.TypeText, item.ProjectName, item.AccountName, item.Amount, item.Handler, item.Remark });
                            break;
                        case TradeReportKind.Receipt:
                            row.AddRange(new object[] { item.Date, item.Code, item.PartyName, item.AccountName, item.Amount, item.Discount, item.PaidAmount, item.Handler, item.Remark });
                            break;
                        case TradeReportKind.StockSummary:
                            row.AddRange(new object[] { item.ProductCode, item.ProductName, item.Spec, item.Unit, item.BeginQuantity, item.InQuantity, item.OutQuantity, item.EndQuantity, item.CostPrice, item.EndAmount });
                            break;
                        case TradeReportKind.StockDetail:
                            row.AddRange(new object[] { item.Date, item.TypeText, item.Code, item.PartyName, item.ProductCode, item.ProductName, item.Spec, item.Unit, item.WarehouseName, item.InQuantity, item.OutQuantity, item.EndQuantity, item.Remark });
                            break;
                        default:
                            row.AddRange(new object[] { item.Date, item.Code, item.PartyName, item.ProductCode, item.ProductName, item.Spec, item.Unit, item.Quantity, item.Price, item.Amount });
                            if (Kind == TradeReportKind.Profit) row.AddRange(new object[] { item.CostAmount, item.Profit, item.GrossRateText });
                            break;
                    }
                    values.Add(row.ToArray());
                }
                // Any exception here, such as a file that is locked or cannot be written, is
                // caught below and shown as a message, not rethrown.
                XlsxService.Write(dialog.FileName, TitleText.Text, headers.ToArray(), values);
                MessageBox.Show("已导出 " + rows.Count + " 条到：\n" + dialog.FileName, "导出完成",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
