/*
 * Maintains the customer and supplier list. Reload queries UnitService with the search text and
 * the type radio, numbers the rows and keeps one list as both the grid's ItemsSource and _rows.
 * Add, edit and delete go through UnitEditWindow or a confirmation box, call UnitService and
 * reload. Export writes the grid's rows to .xlsx under the Headers columns. Import reads an .xlsx,
 * maps its header row to column indexes and inserts the named rows in one batch. Header clicks are
 * handled here by sorting _rows in place instead of by the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaVo.Models;
using AltaVo.Services;
using AltaVo.Views.Shared;
using Microsoft.Win32;

namespace AltaVo.Views.Units
{
    /// <summary>基础资料 ▸ 单位信息：客户 / 供应商共用的档案维护明细表（新增、修改、删除）。</summary>
    public partial class UnitListView : UserControl
    {
        // Excel 导入模板表头。导出文件和导入模板都用它；「单位类型」留空按客户处理。
        private static readonly string[] Headers = { "单位类型", "单位名称", "联系人", "电话", "地址", "备注" };
        // 少了这一列就没法建档，其余列导入时可以整列省略。
        private static readonly string[] RequiredHeaders = { "单位名称" };
        private const string ImportTip = "提示：表头请勿改动；「单位名称」为必填列；单位类型填「客户」或「供应商」，留空按客户处理。";

        /// <summary>
        /// After each Reload this is the same list instance as Grid.ItemsSource, so Grid_Sorting
        /// can reorder it and refresh the grid.
        /// </summary>
        private List<Unit> _rows = new List<Unit>();

        public UnitListView()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;
            // Reload returns early until the control is loaded, which also ignores search and
            // filter events raised while it is still being built.
            Loaded += delegate { Reload(); };
        }

        private string CurrentType
        {
            get
            {
                if (CustomerRadio.IsChecked == true) return "客户";
                if (SupplierRadio.IsChecked == true) return "供应商";
                // An empty string means neither radio is checked, the all-types view;
                // ApplyBalanceHeaders reads the same radios to show the combined caption.
                return string.Empty;
            }
        }

        private void Reload()
        {
            if (!IsLoaded) return;
            List<Unit> rows = UnitService.Query(SearchBox.Text, CurrentType);
            // Index is a 1-based display number, e.g. three rows get 1, 2 and 3; it is reassigned
            // after every query and every sort.
            for (int i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
            ApplyBalanceHeaders();
            Grid.ItemsSource = rows;
            _rows = rows;
            StatusText.Text = "共 " + rows.Count + " 个单位";
        }

        /// <summary>「应收」是客户的口径，「应付」是供应商的；全部视图两边都对，列名就写成「应收/应付」。</summary>
        private void ApplyBalanceHeaders()
        {
            string arap = CustomerRadio.IsChecked == true ? "应收"
                        : SupplierRadio.IsChecked == true ? "应付" : "应收/应付";
            OpeningColumn.Header = "期初" + arap;
            BalanceColumn.Header = "累计" + arap;
        }

        // ---------------------------------------------------------------- 按钮动作

        /// <summary>新增：类型直接沿用当前标签页（在「供应商」页里新增默认就是供应商）。</summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            Unit unit = new Unit { Type = UnitService.NormalizeType(CurrentType) };
            if (!ShowEditor(unit, true)) return;
            UnitService.Insert(unit);
            Reload();
        }

        /// <summary>修改：弹出单位详情窗口，可改类型和期初往来。</summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            Unit unit = Grid.SelectedItem as Unit;
            if (unit == null)
            {
                Warn("请先选中要修改的单位。");
                return;
            }
            // The editor works on the selected object itself and only writes to it on save, so
            // Update runs only for a true result.
            if (!ShowEditor(unit, false)) return;
            UnitService.Update(unit);
            Reload();
        }

        /// <summary>删除：弹出确认框，确定后删除。</summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            Unit unit = Grid.SelectedItem as Unit;
            if (unit == null)
            {
                Warn("请先选中要删除的单位。");
                return;
            }

            MessageBoxResult result = MessageBox.Show("确定要删除单位「" + unit.Name + "」吗？",
                                                      "删除确认", MessageBoxButton.OKCancel,
                                                      MessageBoxImage.Warning);
            // Any answer other than OK, including closing the box, leaves the unit in place.
            if (result != MessageBoxResult.OK) return;

            UnitService.Delete(unit.Id);
            Reload();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) { Reload(); }

        private void TypeFilter_Changed(object sender, RoutedEventArgs e) { Reload(); }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { Reload(); }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the editor only when a row is selected, so double-clicking an empty grid shows
            // no warning.
            if (Grid.SelectedItem != null) Edit_Click(sender, e);
        }

        // ---------------------------------------------------------------- 导入 / 导出

        /// <summary>把当前列表导出成 .xlsx，用的就是导入模板的表头。</summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Exports what the grid currently holds, the filtered and sorted list, not every unit.
            List<Unit> rows = Grid.ItemsSource as List<Unit>;
            if (rows == null || rows.Count == 0)
            {
                Warn("当前列表没有可导出的单位。");
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "导出单位信息",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "单位信息_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                // Each array follows the order of Headers; opening and accumulated balances are
                // not written.
                List<object[]> data = new List<object[]>(rows.Count);
                foreach (Unit unit in rows)
                    data.Add(new object[] { unit.Type, unit.Name, unit.Contact, unit.Phone,
                                            unit.Address, unit.Remark });
                XlsxService.Write(dialog.FileName, "单位信息", Headers, data);
                MessageBox.Show("已导出 " + rows.Count + " 个单位到：\n" + dialog.FileName, "导出完成",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出失败",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            ExcelImportWindow window = new ExcelImportWindow(
                "导入单位信息", "单位信息", "单位信息导入模板.xlsx", Headers, ImportTip);
            window.Owner = Window.GetWindow(this);
            // A closed window or an empty file choice ends the import before anything is read.
            if (window.ShowDialog() != true || string.IsNullOrEmpty(window.SelectedFile)) return;

            List<string[]> rows;
            try { rows = XlsxService.Read(window.SelectedFile); }
            catch (Exception ex)
            {
                MessageBox.Show("读取文件失败：" + ex.Message, "导入失败",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string summary;
            // Reading and writing are caught separately so the message tells whether the file or
            // the database step failed; Reload runs only after a successful write.
            try { summary = ImportRows(rows); }
            catch (Exception ex)
            {
                MessageBox.Show("写入数据库失败：" + ex.Message, "导入失败",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Reload();
            MessageBox.Show(summary, "导入结果", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>按表头把数据行读进来。整行都是空白的跳过，「单位名称」为空的整行跳过并计数。</summary>
        private static string ImportRows(List<string[]> rows)
        {
            // Row 0 is the header, so a file holding only a header, or nothing, reports no data
            // rows and inserts nothing.
            if (rows.Count < 2)
                return "文件里没有数据行。\n\n第 1 行应为表头，从第 2 行起是数据。";

            Dictionary<string, int> columns = MapColumns(rows[0]);
            foreach (string required in RequiredHeaders)
            {
                // A missing required column returns a message before any data row is read, so
                // nothing is inserted.
                if (!columns.ContainsKey(required))
                    return "表头缺少「" + required + "」列。\n\n需要的列（顺序不限）：\n"
                        + string.Join("、", Headers);
            }

            List<Unit> units = new List<Unit>();
            int skipped = 0;
            for (int i = 1; i < rows.Count; i++)
            {
                string[] row = rows[i];
                // Whitespace-only rows are dropped without counting. Example: header plus three
                // data rows, one blank, one holding only a phone number and one with a name, gives
                // 1 imported and 1 skipped.
                if (IsBlank(row)) continue;
                string name = Cell(row, columns, "单位名称");
                if (string.IsNullOrEmpty(name)) { skipped++; continue; }
                units.Add(new Unit
                {
                    // 类型以「单位类型」列为准。
                    Type = UnitService.NormalizeType(Cell(row, columns, "单位类型")),
                    Name = name,
                    Contact = Cell(row, columns, "联系人"),
                    Phone = Cell(row, columns, "电话"),
                    Address = Cell(row, columns, "地址"),
                    Remark = Cell(row, columns, "备注"),
                });
            }

            // Every parsed unit goes in with a single InsertMany call after the loop; an exception
            // there reaches the catch in Import_Click.
            if (units.Count > 0) UnitService.InsertMany(units);

            string summary = "成功导入 " + units.Count + " 个单位。";
            if (skipped > 0) summary += "\n跳过 " + skipped + " 行：单位名称为空。";
            return summary;
        }

        /// <summary>把表头文字映射到列下标。重名就用前面那一列。</summary>
        private static Dictionary<string, int> MapColumns(string[] headerRow)
        {
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headerRow.Length; i++)
            {
                // Header text is trimmed and matched ignoring letter case, so a cell reading " 电话
                // " still maps to the phone column.
                string name = (headerRow[i] ?? string.Empty).Trim();
                if (name.Length > 0 && !map.ContainsKey(name)) map[name] = i;
            }
            return map;
        }

        /// <summary>按表头取单元格；单元格不在这一行里就是 null，没做列的就是 null。</summary>
        private static string Cell(string[] row, Dictionary<string, int> columns, string header)
        {
            int index;
            if (row == null || !columns.TryGetValue(header, out index) || index >= row.Length) return null;
            // Trims the value, and text that is empty after trimming becomes null, so callers get
            // either null or non-empty text.
            string value = (row[index] ?? string.Empty).Trim();
            return value.Length == 0 ? null : value;
        }

        private static bool IsBlank(string[] row)
        {
            if (row == null) return true;
            // True when every cell is null, empty or whitespace; a zero-length array also counts
            // as blank.
            return !row.Any(cell => !string.IsNullOrWhiteSpace(cell));
        }

        /// <summary>弹出单位编辑窗口；确定返回 true 时调用方写回数据库，否则丢弃。</summary>
        private bool ShowEditor(Unit unit, bool isNew)
        {
            UnitEditWindow window = new UnitEditWindow(unit, isNew);
            window.Owner = Window.GetWindow(this);
            // Closing the editor without a result makes ShowDialog return false here, the same as
            // cancel.
            return window.ShowDialog() == true;
        }

        private void Warn(string message)
        {
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------------------------------------------------------------- 表头排序

        /// <summary>单击表头：按该列升序，再点一次降序。_rows 里是和表格同一批对象，只改顺序再刷新即可。</summary>
        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;
            // Marking the event handled stops the DataGrid's own sort, so the order comes only
            // from _rows.
            e.Handled = true;

            // An unsorted or descending column becomes ascending; an ascending one becomes
            // descending.
            ListSortDirection next = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending : ListSortDirection.Ascending;

            // 清掉其它列的排序方向，只留当前列的小箭头。
            foreach (DataGridColumn column in Grid.Columns) column.SortDirection = null;
            e.Column.SortDirection = next;

            int sign = next == ListSortDirection.Ascending ? 1 : -1;
            // Sorts the shared list in place; a sign of -1 reverses each comparison for descending
            // order.
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            // Renumbers so the number column reads 1 to n in the new order; Items.Refresh then
            // redraws from the reordered list.
            for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
            Grid.Items.Refresh();
        }

        private static int CompareRows(Unit a, Unit b, string path)
        {
            // Looks up the Unit property named by the column's SortMemberPath; an unknown name
            // compares as equal and leaves the order to the sort.
            System.Reflection.PropertyInfo prop = typeof(Unit).GetProperty(path);
            if (prop == null) return 0;
            object va = prop.GetValue(a), vb = prop.GetValue(b);
            if (va is string) return string.Compare((string)va, (string)vb, StringComparison.CurrentCulture);
            // The kind of comparison is chosen from the first value. Numbers compare as doubles,
            // so 9 sorts before 10, where a text compare would put "10" first.
            if (va is byte || va is sbyte || va is short || va is ushort || va is int || va is uint
                || va is long || va is ulong || va is float || va is double || va is decimal)
                return Convert.ToDouble(va).CompareTo(Convert.ToDouble(vb));
            // Any other type, such as a date or a boolean, is compared by its text in the current
            // culture.
            return string.Compare(Convert.ToString(va), Convert.ToString(vb), StringComparison.CurrentCulture);
        }
    }
}
