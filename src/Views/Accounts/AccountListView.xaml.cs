/*
 * Lists settlement accounts from AccountService.Query in a grid, filtered by a search box and type
 * radio buttons, and adds, edits or deletes one through AccountEditWindow before querying again.
 * Reload is the only place that queries. It numbers the rows and stores the list both as the grid
 * source and in _rows, so header sorting reorders that same list in place and export writes rows
 * in the order shown. Import reads an xlsx file into string rows, maps columns by header text and
 * inserts every account that has a name in one InsertMany call. Export writes the same four
 * columns through XlsxService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Models;
using AltaVo.Services;
using AltaVo.Views.Shared;
using Microsoft.Win32;

namespace AltaVo.Views.Accounts
{
    /// <summary>
    /// 「结算账户」列表：按名称/类型查询、新增、修改、删除、Excel 导入/导出。
    /// </summary>
    public partial class AccountListView : UserControl
    {
        #region 导入模板

        /// <summary>导出表头、导入模板表头共用这一份。</summary>
        private static readonly string[] Headers = { "账户名称", "账户类型", "期初余额", "备注" };
        /// <summary>
        /// ImportRows imports nothing and returns a message when any header listed here is missing
        /// from the first row.
        /// </summary>
        private static readonly string[] RequiredHeaders = { "账户名称" };

        private const string ImportTip =
            "提示：表头请勿改动；「账户名称」为必填列；账户类型填「现金」「微信」「支付宝」「银行」或「其他」，留空按现金处理。";

        #endregion

        /// <summary>
        /// This is the same list instance that Reload assigns to Grid.ItemsSource, so Grid_Sorting
        /// reorders what the grid shows by sorting this list in place.
        /// </summary>
        private List<Account> _rows = new List<Account>();

        public AccountListView()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;   // 点列名头排序
            Loaded += (s, e) => Reload();   // 每次重新显示都会触发：回到本页时刷新一遍
        }

        #region 查询

        /// <summary>当前选中的账户类型——几个单选按钮里哪个被选中哪个就是，「全部」对应空串。</summary>
        private string CurrentType
        {
            get
            {
                if (CashRadio.IsChecked == true) return "现金";
                if (WechatRadio.IsChecked == true) return "微信";
                if (AlipayRadio.IsChecked == true) return "支付宝";
                if (BankRadio.IsChecked == true) return "银行";
                if (OtherRadio.IsChecked == true) return "其他";
                // For 全部, Query receives an empty string rather than null. Add_Click checks the
                // length of this value to fall back to 现金.
                return string.Empty;
            }
        }

        private void Reload()
        {
            // TypeFilter_Changed and SearchBox_TextChanged can fire while InitializeComponent is
            // still applying initial values. Those calls are ignored until the Loaded handler runs
            // the first query.
            if (!IsLoaded) return;
            var rows = AccountService.Query(SearchBox.Text, CurrentType);
            // Index is a display number starting at 1; for example, three results get 1, 2 and 3.
            // Grid_Sorting renumbers the rows after reordering them.
            for (int i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
            Grid.ItemsSource = rows;
            _rows = rows;
            StatusText.Text = "共 " + rows.Count + " 个账户";
        }

        #endregion

        #region 维护操作

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // A new account starts with the type currently filtered on, so adding while 微信 is
            // selected preselects 微信; under 全部 it starts as 现金.
            var account = new Account { Type = CurrentType.Length > 0 ? CurrentType : "现金" };
            if (!ShowEditor(account, true)) return;
            AccountService.Insert(account);
            Reload();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var account = Grid.SelectedItem as Account;
            if (account == null) { Warn("请先选中要修改的账户。"); return; }
            if (!ShowEditor(account, false)) return;
            AccountService.Update(account);
            Reload();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var account = Grid.SelectedItem as Account;
            if (account == null) { Warn("请先选中要删除的账户。"); return; }
            if (MessageBox.Show("确定要删除账户「" + account.Name + "」吗？", "删除确认",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            AccountService.Delete(account.Id);
            Reload();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) { Reload(); }

        private void TypeFilter_Changed(object sender, RoutedEventArgs e) { Reload(); }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { Reload(); }

        private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem != null) Edit_Click(sender, e);
        }

        #endregion

        #region 导入 / 导出

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // ItemsSource is the list from Reload, already in the current sort order, so the file
            // matches the screen. A filter that matches nothing leaves nothing to export.
            var rows = Grid.ItemsSource as List<Account>;
            if (rows == null || rows.Count == 0)
            {
                Warn("当前列表没有可导出的账户。");
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "导出结算账户",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "结算账户_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                var data = new List<object[]>(rows.Count);
                // Values are written in the same column order as Headers, which lets Import_Click
                // map an exported file back by header name.
                foreach (var account in rows)
                    data.Add(new object[] { account.Name, account.Type, account.Balance, account.Remark });
                XlsxService.Write(dialog.FileName, "结算账户", Headers, data);
                MessageBox.Show("已导出 " + rows.Count + " 个账户到：\n" + dialog.FileName,
                    "导出完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ExcelImportWindow("导入结算账户", "结算账户", "结算账户导入模板.xlsx", Headers, ImportTip)
            {
                Owner = Window.GetWindow(this),
            };
            if (picker.ShowDialog() != true || string.IsNullOrEmpty(picker.SelectedFile)) return;

            List<string[]> rows;
            // Read failures and database failures are caught separately so the message says which
            // step failed. In either case the grid is not reloaded.
            try { rows = XlsxService.Read(picker.SelectedFile); }
            catch (Exception ex)
            {
                MessageBox.Show("读取文件失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string message;
            try { message = ImportRows(rows); }
            catch (Exception ex)
            {
                MessageBox.Show("写入数据库失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Reload();
            MessageBox.Show(message, "导入结果", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// 把第 2 行及以后的数据逐行落库，按表头名字到位。
        /// 账户名称为空的行跳过；账户类型交给 <see cref="AccountService.NormalizeType"/> 校正。
        /// </summary>
        private static string ImportRows(List<string[]> rows)
        {
            // Fewer than two rows means there is at most a header. The returned text is shown as
            // the import result, not as an error.
            if (rows.Count < 2) return "文件里没有数据行。\n\n第 1 行应为表头，从第 2 行起是数据。";

            var columns = MapColumns(rows[0]);
            foreach (var header in RequiredHeaders)
            {
                if (!columns.ContainsKey(header))
                    return "表头缺少「" + header + "」列。\n\n需要的列（顺序不限）：\n" + string.Join("、", Headers);
            }

            var accounts = new List<Account>();
            var skippedEmptyName = 0;
            // r starts at 1 to skip the header. Wholly blank rows are dropped without being
            // counted, while a row with other cells but no name adds to skippedEmptyName. For
            // example, a header, a blank row, {"", "银行"} and {"现金账户"} import one account and
            // report one skipped row.
            for (int r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                if (IsBlank(row)) continue;

                var name = Cell(row, columns, "账户名称");
                if (string.IsNullOrEmpty(name)) { skippedEmptyName++; continue; }

                accounts.Add(new Account
                {
                    Name = name,
                    Type = AccountService.NormalizeType(Cell(row, columns, "账户类型")),
                    Balance = Amount(row, columns, "期初余额"),
                    Remark = Cell(row, columns, "备注"),
                });
            }

            // All accounts go to the database in a single call after the loop. If that call
            // throws, Import_Click shows its write-failure message.
            if (accounts.Count > 0) AccountService.InsertMany(accounts);

            var message = "成功导入 " + accounts.Count + " 个账户。";
            if (skippedEmptyName > 0) message += "\n跳过 " + skippedEmptyName + " 行：账户名称为空。";
            return message;
        }

        /// <summary>表头文字 → 列下标。按名字到位可以容忍列顺序变更/多余列。</summary>
        private static Dictionary<string, int> MapColumns(string[] headerRow)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < headerRow.Length; c++)
            {
                var header = (headerRow[c] ?? string.Empty).Trim();
                // Lookups ignore case and surrounding spaces. Empty header cells are skipped, and
                // the first of duplicate headers wins; for example, [账户名称, 备注, 账户名称] maps 账户名称 to
                // column 0.
                if (header.Length == 0 || map.ContainsKey(header)) continue;
                map[header] = c;
            }
            return map;
        }

        /// <summary>按列名取一格并去首尾空白；列不存在或这一行没有这一格时返回 null（＝按空处理）。</summary>
        private static string Cell(string[] row, Dictionary<string, int> columns, string header)
        {
            int idx;
            // A row shorter than the header row, with trailing cells omitted, yields null here
            // instead of an index error.
            if (row == null || !columns.TryGetValue(header, out idx) || idx >= row.Length) return null;
            var value = (row[idx] ?? string.Empty).Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>期初余额那一格按数值读；读不出数或留空都按 0。</summary>
        private static double Amount(string[] row, Dictionary<string, int> columns, string header)
        {
            var text = Cell(row, columns, header);
            if (text == null) return 0;
            double value;
            // Invariant culture first so "1234.5" reads the same on any machine; it takes no
            // thousands separators, so a comma is left to the current culture ("12,5" is 12.5
            // where the comma is the decimal mark). Unparseable text becomes 0 rather than
            // rejecting the row.
            return double.TryParse(text, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out value)
                ? value : 0;
        }

        /// <summary>
        /// A row counts as blank when it is null, empty, or every cell is null, empty or
        /// whitespace.
        /// </summary>
        private static bool IsBlank(string[] row)
        {
            return row == null || !row.Any(cell => !string.IsNullOrWhiteSpace(cell));
        }

        #endregion

        #region 辅助

        private bool ShowEditor(Account account, bool isNew)
        {
            return new AccountEditWindow(account, isNew) { Owner = Window.GetWindow(this) }.ShowDialog() == true;
        }

        private void Warn(string message)
        {
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>点列名表头排序——按真实值排序。</summary>
        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;   // 「序号」一列不挂 SortMemberPath，按它排没有意义

            // Marking the event handled stops the DataGrid's own view sort, so only the in-place
            // list sort below takes effect.
            e.Handled = true;

            // A column with no direction or a descending one goes to ascending, and an ascending
            // one goes to descending, so three clicks give ascending, descending, ascending.
            var next = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            foreach (var column in Grid.Columns) column.SortDirection = null;
            e.Column.SortDirection = next;

            int sign = next == ListSortDirection.Ascending ? 1 : -1;
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));

            // 序号列是按「每次查询出来的那一遍」填写的——排序完再补一遍，操作员点一次排序
            // 就把连续编号排掉了，会误以为行数没对上
            for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;

            // A plain List raises no change notifications, so the grid must be told to re-read its
            // items after sorting and renumbering.
            Grid.Items.Refresh();
        }

        private static int CompareRows(Account a, Account b, string path)
        {
            // The property is found by the column's SortMemberPath. A path that is not a property
            // of Account makes every pair compare as equal.
            var propertyInfo = typeof(Account).GetProperty(path);
            if (propertyInfo == null) return 0;

            var va = propertyInfo.GetValue(a, null);
            var vb = propertyInfo.GetValue(b, null);

            if (va is string)
                return string.Compare((string)va, (string)vb, StringComparison.CurrentCulture);
            // All numeric types compare as double, so 2 sorts before 10, rather than after it as
            // text would.
            if (va is byte || va is sbyte || va is short || va is ushort || va is int
                || va is uint || va is long || va is ulong || va is float || va is double || va is decimal)
                return Convert.ToDouble(va).CompareTo(Convert.ToDouble(vb));

            // Any other type, including a null first value, compares by its string form;
            // Convert.ToString turns null into an empty string.
            return string.Compare(Convert.ToString(va), Convert.ToString(vb), StringComparison.CurrentCulture);
        }

        #endregion
    }
}
