/*
 * Income/expense item list page. Reload queries the service with the search text and the selected
 * direction, numbers the rows, and keeps the same list in _rows so that column sorting can reorder
 * it in place. Add, edit and delete go through a modal editor or a confirmation, then call the
 * service and Reload. Export writes the grid's current rows to an .xlsx file. Import reads a
 * workbook, maps columns by header name, inserts the valid rows in one batch and reports how many
 * rows were skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaVo.Models;
using AltaVo.Services;
using AltaVo.Views.Shared;
using Microsoft.Win32;

namespace AltaVo.Views.IncomeExpenses
{
    /// <summary>
    /// 「收支项目」页：表格 + 新增 / 修改 / 删除 / 导出 / 导入。
    ///
    /// 收支项目表只有 3 个字段（项目名称 / 收支方向 / 备注）。
    /// </summary>
    public partial class IncomeExpenseListView : UserControl
    {
        // 导入导出的表头
        private static readonly string[] Headers = { "项目名称", "收支方向", "备注" };
        /// <summary>
        /// Only these headers must be present on import; the other columns in Headers may be
        /// missing, and their cells then read as null.
        /// </summary>
        private static readonly string[] RequiredHeaders = { "项目名称" };
        private const string ImportTip =
            "提示：表头请勿改动；「项目名称」为必填列；收支方向填「收入」或「支出」，留空按收入处理。";

        private List<IncomeExpenseItem> _rows = new List<IncomeExpenseItem>();

        public IncomeExpenseListView()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;
            Loaded += (s, e) => Reload();      // 加载完成后才查询，避免构造阶段过早查询
        }

        /// <summary>当前筛选的收支方向：全部 / 收入 / 支出。</summary>
        private string CurrentType
        {
            get
            {
                if (IncomeRadio.IsChecked == true) return "收入";
                if (ExpenseRadio.IsChecked == true) return "支出";
                return string.Empty;
            }
        }

        private void Reload()
        {
            // Filter and search handlers can fire while the XAML is still being built; until the
            // control is loaded this returns without querying, so the first query comes from the
            // Loaded handler.
            if (!IsLoaded) return;
            var rows = IncomeExpenseService.Query(SearchBox.Text, CurrentType);
            // Index is the 1-based row number shown in the grid, e.g. three results get 1, 2 and
            // 3.
            for (int i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
            Grid.ItemsSource = rows;
            // _rows and ItemsSource refer to the same list, so Grid_Sorting sorts exactly what the
            // grid displays.
            _rows = rows;
            StatusText.Text = "共 " + rows.Count + " 个收支项目";
        }

        // ==================== 按钮 ====================

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // A new item takes the currently filtered direction, or 收入 when the filter is 全部.
            var item = new IncomeExpenseItem { Type = CurrentType.Length > 0 ? CurrentType : "收入" };
            if (ShowEditor(item, true))
            {
                IncomeExpenseService.Insert(item);
                Reload();
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var item = Grid.SelectedItem as IncomeExpenseItem;
            if (item == null) { Warn("请先选中要修改的项目。"); return; }
            if (ShowEditor(item, false))
            {
                IncomeExpenseService.Update(item);
                Reload();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var item = Grid.SelectedItem as IncomeExpenseItem;
            if (item == null) { Warn("请先选中要删除的项目。"); return; }
            if (MessageBox.Show("确定要删除收支项目「" + item.Name + "」吗？",
                    "删除确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
            IncomeExpenseService.Delete(item.Id);
            Reload();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

        private void TypeFilter_Changed(object sender, RoutedEventArgs e) => Reload();

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Reload();

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem != null) Edit_Click(sender, e);
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Exports exactly what the grid shows, so the current filter and sort order carry into
            // the file.
            var rows = Grid.ItemsSource as List<IncomeExpenseItem>;
            if (rows == null || rows.Count == 0)
            {
                Warn("当前列表没有可导出的收支项目。");
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "导出收支项目",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "收支项目_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                var data = new List<object[]>(rows.Count);
                // Values are written in the same order as Headers.
                foreach (var r in rows) data.Add(new object[] { r.Name, r.Type, r.Remark });
                XlsxService.Write(dialog.FileName, "收支项目", Headers, data);
                MessageBox.Show("已导出 " + rows.Count + " 个收支项目到：\n" + dialog.FileName,
                    "导出完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ExcelImportWindow("导入收支项目", "收支项目", "收支项目导入模板.xlsx",
                Headers, ImportTip) { Owner = Window.GetWindow(this) };
            // Nothing happens when the import dialog is cancelled or no file was chosen.
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedFile)) return;

            List<string[]> rows;
            try { rows = XlsxService.Read(dialog.SelectedFile); }
            catch (Exception ex)
            {
                MessageBox.Show("读取文件失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string result;
            // Read errors and database errors are reported separately, and the list is reloaded
            // only after a successful import.
            try { result = ImportRows(rows); }
            catch (Exception ex)
            {
                MessageBox.Show("写入数据库失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Reload();
            MessageBox.Show(result, "导入结果", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>把 Excel 里的行逐条入库（按表头名定位列，顺序不限）。</summary>
        private static string ImportRows(List<string[]> rows)
        {
            // Row 0 is the header, so fewer than two rows means there is no data.
            if (rows.Count < 2)
                return "文件里没有数据行。\n\n第 1 行应为表头，从第 2 行起是数据。";

            // Columns are found by header name, so their order in the file does not matter.
            var columns = MapColumns(rows[0]);
            foreach (var required in RequiredHeaders)
                if (!columns.ContainsKey(required))
                    return "表头缺少「" + required + "」列。\n\n需要的列（顺序不限）：\n"
                           + string.Join("、", Headers);

            var items = new List<IncomeExpenseItem>();
            int skipped = 0;
            for (int i = 1; i < rows.Count; i++)
            {
                var row = rows[i];
                if (IsBlank(row)) continue;               // 整行为空：跳过

                string name = Cell(row, columns, "项目名称");
                // Rows that have data but no name are counted as skipped, whereas completely blank
                // rows are ignored without being counted.
                if (string.IsNullOrEmpty(name)) { skipped++; continue; }   // 必填列为空

                items.Add(new IncomeExpenseItem
                {
                    Name = name,
                    Type = IncomeExpenseService.NormalizeType(Cell(row, columns, "收支方向")),
                    Remark = Cell(row, columns, "备注"),
                });
            }

            // All valid rows go to the service in a single call, and the service is not called
            // when none were found.
            if (items.Count > 0) IncomeExpenseService.InsertMany(items);

            string message = "成功导入 " + items.Count + " 个收支项目。";
            if (skipped > 0) message += "\n跳过 " + skipped + " 行：项目名称为空。";
            return message;
        }

        /// <summary>表头行 → 「列名 → 列号」映射（去空白、忽略大小写）。</summary>
        private static Dictionary<string, int> MapColumns(string[] headerRow)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headerRow.Length; i++)
            {
                string header = (headerRow[i] ?? string.Empty).Trim();
                // When a header appears twice, the first column wins; blank header cells are not
                // mapped.
                if (header.Length > 0 && !map.ContainsKey(header)) map[header] = i;
            }
            return map;
        }

        /// <summary>读取一行指定列的值；该列不存在或为空时返回 null。</summary>
        private static string Cell(string[] row, Dictionary<string, int> columns, string header)
        {
            int index;
            // Null is returned when the column is missing from the header or the row is shorter
            // than the header row, so ragged rows read as empty cells.
            if (row == null || !columns.TryGetValue(header, out index) || index >= row.Length) return null;
            string value = (row[index] ?? string.Empty).Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>整行所有单元格都为空时视为空行。</summary>
        private static bool IsBlank(string[] row)
        {
            // An empty array also counts as blank, since All is true for no elements.
            return row == null || row.All(cell => string.IsNullOrWhiteSpace(cell));
        }

        // ==================== 编辑浮层 ====================

        private bool ShowEditor(IncomeExpenseItem item, bool isNew)
        {
            var dialog = new IncomeExpenseEditWindow(item, isNew) { Owner = Window.GetWindow(this) };
            return dialog.ShowDialog() == true;
        }

        private void Warn(string message) => MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);

        // ==================== 列表排序 ====================

        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;             // 序号列不参与排序
            // Marking the event handled stops the DataGrid's built-in sort, because the list is
            // sorted by hand instead.
            e.Handled = true;
            // Clicking toggles the direction: an ascending column becomes descending, and an
            // unsorted or descending column becomes ascending.
            var newDirection = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
                ? System.ComponentModel.ListSortDirection.Descending
                : System.ComponentModel.ListSortDirection.Ascending;
            // Clearing every column first leaves the sort arrow only on the clicked column.
            foreach (var column in Grid.Columns) column.SortDirection = null;
            e.Column.SortDirection = newDirection;
            // The sign flips the comparison result, so one comparer serves both directions.
            int sign = newDirection == System.ComponentModel.ListSortDirection.Ascending ? 1 : -1;
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;   // 序号跟着新顺序重排
            // A List raises no change notifications, so the grid must be told to refresh after the
            // in-place sort.
            Grid.Items.Refresh();
        }

        /// <summary>按绑定路径取值比较；字符串按当前区域规则比较，数值按大小。</summary>
        private static int CompareRows(IncomeExpenseItem a, IncomeExpenseItem b, string path)
        {
            // The sort path is looked up as a single property name; if no such property exists,
            // every pair compares as equal and the order is left to List.Sort.
            var property = typeof(IncomeExpenseItem).GetProperty(path);
            if (property == null) return 0;
            object left = property.GetValue(a), right = property.GetValue(b);
            if (left is string) return string.Compare((string)left, (string)right, StringComparison.CurrentCulture);
            // Numbers compare by value after conversion to double, so 2 sorts before 10, which a
            // string comparison would reverse.
            if (left is byte || left is sbyte || left is short || left is ushort ||
                left is int || left is uint || left is long || left is ulong ||
                left is float || left is double || left is decimal)
                return Convert.ToDouble(left).CompareTo(Convert.ToDouble(right));
            // Other types, and a null left value, compare by their string form; Convert.ToString
            // turns null into an empty string, so nulls sort first in ascending order.
            return string.Compare(Convert.ToString(left), Convert.ToString(right), StringComparison.CurrentCulture);
        }
    }
}
