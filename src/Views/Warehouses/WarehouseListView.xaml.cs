/*
 * Warehouse list page: Reload queries WarehouseService with the search text, numbers the rows from
 * 1 and binds them. Add, edit, delete, refresh, search and import all end with a reload. Add and
 * edit run WarehouseEditWindow, which fills or changes the object, and the service write happens
 * only when that dialog returns true. Export writes the rows the grid currently holds to an xlsx
 * file. Import reads a sheet, matches headers by name, skips blank and nameless rows and inserts
 * the rest in one call. Column sorting is done by hand on _rows, the same list the grid is bound
 * to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using AltaVo.Models;
using AltaVo.Services;
using AltaVo.Views.Shared;

namespace AltaVo.Views.Warehouses
{
    /// <summary>
    /// 仓库管理：增删改查 + 导出 + 导入.
    /// </summary>
    public partial class WarehouseListView : UserControl
    {
        /// <summary>
        /// Column order used for export and the import template; import matches columns by header
        /// text, so column order in the file does not matter.
        /// </summary>
        private static readonly string[] Headers = { "仓库名称", "仓库地址", "备注" };
        /// <summary>
        /// If any of these headers is missing, the import stops before a single row is read.
        /// </summary>
        private static readonly string[] RequiredHeaders = { "仓库名称" };
        private const string ImportTip = "提示：表头请勿改动；「仓库名称」为必填列，其余列选填。";
        /// <summary>
        /// Holds the same instance as Grid.ItemsSource, so sorting it in place and refreshing the
        /// grid reorders what is shown.
        /// </summary>
        private List<Warehouse> _rows = new List<Warehouse>();

        public WarehouseListView()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            // Skips queries raised before the control is loaded; the Loaded handler performs the
            // first load.
            if (!IsLoaded) return;
            var rows = WarehouseService.Query(SearchBox.Text);
            // Index is a display number rebuilt on every load; for example, three results get 1, 2
            // and 3 in query order.
            for (var i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
            Grid.ItemsSource = rows;
            _rows = rows;
            StatusText.Text = "共 " + rows.Count + " 个仓库";
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var warehouse = new Warehouse();
            if (ShowEditor(warehouse, true))
            {
                WarehouseService.Insert(warehouse);
                Reload();
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!(Grid.SelectedItem is Warehouse warehouse))
            {
                Warn("请先选中要修改的仓库。");
                return;
            }
            // When the dialog returns true, the editor has already changed the selected object in
            // memory; Update stores it and Reload rebinds fresh data.
            if (ShowEditor(warehouse, false))
            {
                WarehouseService.Update(warehouse);
                Reload();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!(Grid.SelectedItem is Warehouse warehouse))
            {
                Warn("请先选中要删除的仓库。");
                return;
            }
            var result = MessageBox.Show("确定要删除仓库「" + warehouse.Name + "」吗？",
                "删除确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Any result other than OK, including closing the box, aborts the delete.
            if (result != MessageBoxResult.OK) return;
            WarehouseService.Delete(warehouse.Id);
            Reload();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Reload();

        private void Grid_MouseDoubleClick(object s, MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem != null) Edit_Click(s, e);
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Exports the list the grid holds, so the current search filter and sort order carry
            // into the file.
            var rows = Grid.ItemsSource as List<Warehouse>;
            if (rows == null || rows.Count == 0)
            {
                Warn("当前列表没有可导出的仓库。");
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "导出仓库信息",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "仓库信息_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                var values = new List<object[]>(rows.Count);
                foreach (var w in rows)
                    values.Add(new object[] { w.Name, w.Location, w.Remark });
                XlsxService.Write(dlg.FileName, "仓库信息", Headers, values);
                MessageBox.Show("已导出 " + rows.Count + " 个仓库到：\n" + dlg.FileName,
                    "导出完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ExcelImportWindow("导入仓库信息", "仓库信息",
                "仓库信息导入模板.xlsx", Headers, ImportTip) { Owner = Window.GetWindow(this) };
            // Returns when the dialog was cancelled or no file was chosen.
            if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.SelectedFile)) return;

            List<string[]> rows;
            try
            {
                rows = XlsxService.Read(dlg.SelectedFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取文件失败：" + ex.Message, "导入失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string summary;
            try
            {
                // File reading and database writing sit in separate try blocks so the message says
                // which step failed; after either failure the list is not reloaded.
                summary = ImportRows(rows);
            }
            catch (Exception ex)
            {
                MessageBox.Show("写入数据库失败：" + ex.Message, "导入失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Reload();
            MessageBox.Show(summary, "导入结果", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static string ImportRows(List<string[]> rows)
        {
            // An empty or header-only file comes back as summary text rather than as an exception,
            // so it shows in the result box.
            if (rows.Count < 2)
                return "文件里没有数据行。\n\n第 1 行应为表头，从第 2 行起是数据。";

            var columns = MapColumns(rows[0]);
            foreach (var required in RequiredHeaders)
            {
                // A missing required header returns a message listing all expected columns, and
                // nothing is inserted.
                if (!columns.ContainsKey(required))
                    return "表头缺少「" + required + "」列。\n\n需要的列（顺序不限）：\n"
                           + string.Join("、", Headers);
            }

            var warehouses = new List<Warehouse>();
            var skipped = 0;
            // Starts at 1 to skip the header row.
            for (var r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                // Fully blank rows are dropped without being counted, while rows with other cells
                // but no name count as skipped. For example, the rows [A,,], [,,] and [,addr,]
                // give 1 imported and 1 skipped.
                if (IsBlank(row)) continue;
                var name = Cell(row, columns, "仓库名称");
                if (string.IsNullOrEmpty(name)) { skipped++; continue; }
                warehouses.Add(new Warehouse
                {
                    Name = name,
                    Location = Cell(row, columns, "仓库地址"),
                    Remark = Cell(row, columns, "备注"),
                });
            }
            // All valid rows go into one InsertMany call; if it throws, Import_Click reports the
            // failure and skips the reload.
            if (warehouses.Count > 0) WarehouseService.InsertMany(warehouses);

            var summary = "成功导入 " + warehouses.Count + " 个仓库。";
            if (skipped > 0) summary += "\n跳过 " + skipped + " 行：仓库名称为空。";
            return summary;
        }

        /// <summary>表头名称 → 该列在这一行里的下标（大小写不敏感）。</summary>
        private static Dictionary<string, int> MapColumns(string[] headerRow)
        {
            // Keys ignore case; for a repeated header the first column wins, and empty header
            // cells are ignored. For example, headers X, Y, Y map Y to 1.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headerRow.Length; i++)
            {
                var header = (headerRow[i] ?? string.Empty).Trim();
                if (header.Length > 0 && !map.ContainsKey(header)) map[header] = i;
            }
            return map;
        }

        private static string Cell(string[] row, Dictionary<string, int> columns, string header)
        {
            int index;
            // Returns null when the header was not mapped or this row is shorter than the mapped
            // column index.
            if (row == null || !columns.TryGetValue(header, out index) || index >= row.Length)
                return null;
            var text = (row[index] ?? string.Empty).Trim();
            // Blank cells become null, matching how the editor stores empty optional fields.
            return text.Length == 0 ? null : text;
        }

        private static bool IsBlank(string[] row)
        {
            // A row is blank when it is null or every cell is null or whitespace; an empty array
            // also counts as blank.
            return row == null || !row.Any(cell => !string.IsNullOrWhiteSpace(cell));
        }

        private bool ShowEditor(Warehouse warehouse, bool isNew)
        {
            var dlg = new WarehouseEditWindow(warehouse, isNew) { Owner = Window.GetWindow(this) };
            // Setting Owner ties the dialog to the window that hosts this view.
            return dlg.ShowDialog() == true;
        }

        private void Warn(string message)
        {
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Columns without a SortMemberPath are not handled here, so the grid applies its
            // default sort to them.
            var path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;

            // Marking the event handled suppresses the grid's own sort, leaving only the in-place
            // list sort.
            e.Handled = true;
            // Ascending becomes descending, and any other state (unsorted or descending) becomes
            // ascending; arrows on other columns are cleared.
            var direction = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            foreach (var column in Grid.Columns)
                column.SortDirection = null;
            e.Column.SortDirection = direction;

            var sign = direction == ListSortDirection.Ascending ? 1 : -1;
            // Multiplying by sign reverses the comparison for descending order; List.Sort is not
            // stable, so rows with equal keys may swap.
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            // Renumbering after the sort makes Index follow the display position rather than the
            // query order.
            for (var i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
            // Refresh is required because the bound list instance is unchanged and the grid is not
            // notified of in-place reordering.
            Grid.Items.Refresh();
        }

        private static int CompareRows(Warehouse a, Warehouse b, string path)
        {
            // Each comparison looks up the property named by the sort path; an unknown name
            // compares equal.
            PropertyInfo property = typeof(Warehouse).GetProperty(path);
            if (property == null) return 0;
            var left = property.GetValue(a);
            var right = property.GetValue(b);
            // The comparison kind is chosen from the left value: strings are culture-aware,
            // numeric types are compared as doubles, and anything else by its string form. A null
            // left value falls to the string case as an empty string. For example, Index 2 against
            // 10 compares numerically, where a string comparison would put "10" first.
            if (left is string leftText)
                return string.Compare(leftText, (string)right, StringComparison.CurrentCulture);
            if (left is byte || left is sbyte || left is short || left is ushort || left is int
                || left is uint || left is long || left is ulong || left is float || left is double
                || left is decimal)
                return Convert.ToDouble(left).CompareTo(Convert.ToDouble(right));
            return string.Compare(Convert.ToString(left), Convert.ToString(right), StringComparison.CurrentCulture);
        }
    }
}
