/*
 * Lists employees from EmployeeService in a DataGrid filtered by the search box, and drives add,
 * edit, delete, Excel export and Excel import from that grid. Every change is sent to the service
 * first, and then Reload re-queries, so the grid shows stored data. After each Reload, _rows and
 * Grid.ItemsSource are the same list. Grid_Sorting reorders that list in place and renumbers its
 * Index values, so export writes rows in the on-screen order. Import reads a sheet, matches its
 * columns by header name, checks each row and inserts the accepted rows in one batch.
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

namespace AltaVo.Views.Employees
{
    /// <summary>
    /// 员工列表页（「基础资料 → 员工信息」）。数据全部来自 SQLite 数据库。
    ///
    /// 新增 / 修改操作不在列表页上做内联编辑，而是弹出一个对话框（<see cref="EmployeeEditWindow"/>），
    /// 确认后才把数据写库。
    /// </summary>
    public partial class EmployeeListView : UserControl
    {
        // 导出与导入共用的表头。
        private static readonly string[] Headers = { "员工编号", "姓名", "部门", "手机", "备注" };

        // 表头行里必须出现的列；其余列可有可无，顺序随便写。
        private static readonly string[] RequiredHeaders = { "姓名" };

        /// <summary>
        /// Shown in the import dialog; the code continuation it describes is carried out in
        /// ImportRows.
        /// </summary>
        private const string ImportTip =
            "提示：表头请勿改动；「姓名」为必填列；员工编号留空时按 YG00001 自动续编。";

        // ------------------------------------------------------------------
        // 界面数据
        // ------------------------------------------------------------------

        /// <summary>当前列表里显示的行（查询结果 / 排序后的顺序就是编号列的顺序）。</summary>
        private List<Employee> _rows = new List<Employee>();

        // ------------------------------------------------------------------
        // 构造
        // ------------------------------------------------------------------

        public EmployeeListView()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;
            // 每次切换回来都从库里取最新数据
            Loaded += (s, e) => Reload();
        }

        /// <summary>从数据库重新加载当前查询条件下的全部员工。</summary>
        private void Reload()
        {
            // Skips calls made before the view is loaded, such as a TextChanged raised while
            // InitializeComponent builds the search box. The Loaded handler does the first real
            // load.
            if (!IsLoaded)
                return;

            var list = EmployeeService.Query(SearchBox.Text);
            // Index is renumbered 1..n on every load, so a fresh query discards any earlier column
            // sort.
            for (int i = 0; i < list.Count; i++)
                list[i].Index = i + 1;          // 编号列是显示序号，不是员工编号

            Grid.ItemsSource = list;
            _rows = list;
            StatusText.Text = "共 " + list.Count + " 条员工";
        }

        // ------------------------------------------------------------------
        // 工具栏：新增 / 修改 / 删除 / 刷新
        // ------------------------------------------------------------------

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // The code is proposed before the dialog opens, and Insert runs only if the user
            // confirms.
            var employee = new Employee
            {
                Code = EmployeeService.GenerateNextCode()     // 自动档案号
            };

            if (ShowEditor(employee, true))
            {
                EmployeeService.Insert(employee);
                Reload();
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var employee = Grid.SelectedItem as Employee;
            if (employee == null)
            {
                Warn("请先选中要修改的员工。");
                return;
            }
            // Matched by exact, case-sensitive name against SystemAdminName, not by Id, so any
            // employee with that name is blocked here and in Delete_Click.
            if (IsBuiltIn(employee))
            {
                Warn("「系统管理员」是系统内置账号，不允许修改。");
                return;
            }

            if (ShowEditor(employee, false))
            {
                // The same instance that was handed to the editor is written back, and then the
                // list is re-queried.
                EmployeeService.Update(employee);
                Reload();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var employee = Grid.SelectedItem as Employee;
            if (employee == null)
            {
                Warn("请先选中要删除的员工。");
                return;
            }
            if (IsBuiltIn(employee))
            {
                Warn("「系统管理员」是系统内置账号，不允许删除。");
                return;
            }

            var confirm = MessageBox.Show("确定要删除员工「" + employee.Name + "」吗？", "删除确认",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK)
                return;

            // Deletes by Id; the name in the prompt is only there for the user.
            EmployeeService.Delete(employee.Id);
            Reload();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Reload();
        }

        /// <summary>双击某一行，直接打开修改窗口。</summary>
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem == null)
                return;
            // Reuses Edit_Click, so the selection check, the built-in check and the update path
            // are the same as for the toolbar button.
            Edit_Click(sender, e);
        }

        // ------------------------------------------------------------------
        // Excel 导出 / 导入
        // ------------------------------------------------------------------
        //
        // 文件读写在 Services.XlsxService 里；选文件由 ExcelImportWindow 负责。
        // 这里只管两件事：把当前列表写成文件，以及把文件翻译成对数据库的写入。

        /// <summary>「导出到 Excel」—— 把当前列表（含查询条件 / 排序）按所见即所得导出成 .xlsx。</summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // ItemsSource is the _rows list, so the export follows the current search and any
            // column sort. The cast yields null if nothing has been loaded yet.
            var list = Grid.ItemsSource as List<Employee>;
            if (list == null || list.Count == 0)
            {
                Warn("当前列表没有可导出的员工。");
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "导出员工信息",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "员工信息_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;                       // 用户点了取消：什么都不做

            // Any exception thrown while building or writing the file is shown in a message box
            // instead of escaping the click handler.
            try
            {
                var dataRows = new List<object[]>(list.Count);
                foreach (var employee in list)
                    dataRows.Add(new object[]              // 列顺序与 Headers 一致
                    {
                        employee.Code,
                        employee.Name,
                        employee.Department,
                        employee.Phone,
                        employee.Remark
                    });

                XlsxService.Write(dialog.FileName, "员工信息", Headers, dataRows);
                MessageBox.Show("已导出 " + list.Count + " 条员工到：\n" + dialog.FileName, "导出完成",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>「从 Excel 导入」—— 在导入对话框里选工作簿，然后读数据、对表头、写库。</summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ExcelImportWindow("导入员工信息", "员工信息", "员工信息导入模板.xlsx", Headers, ImportTip)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedFile))
                return;                       // 没选文件就关了窗口

            List<string[]> rows;
            try
            {
                // Reading and writing are caught separately so the message says which step failed;
                // either failure returns before Reload.
                rows = XlsxService.Read(dialog.SelectedFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取文件失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string message;
            try
            {
                message = ImportRows(rows);
            }
            catch (Exception ex)
            {
                MessageBox.Show("写入数据库失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Reload runs before the summary so the grid already shows the imported rows when the
            // message appears.
            Reload();
            MessageBox.Show(message, "导入结果", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>把一张表（首行是表头）翻译成员工写库，返回导入结果文字。</summary>
        private static string ImportRows(List<string[]> rows)
        {
            // Fewer than two rows means at most a header row, so there is nothing to insert.
            if (rows.Count < 2)
                return "文件里没有数据行。\n\n第 1 行应为表头，从第 2 行起是数据。";

            // 表头按名字找列：列的顺序、多余的列都不看，顶多少了必填那一列就报错
            var columns = MapColumns(rows[0]);
            // Only "姓名" is required; any other missing column just makes Cell return null for it.
            foreach (var header in RequiredHeaders)
                if (!columns.ContainsKey(header))
                    return "表头缺少「" + header + "」列。\n\n需要的列（顺序不限）：\n"
                        + string.Join("、", Headers);

            // Case-insensitive set of every stored code. Each accepted row adds its code, so the
            // set also catches repeats within the sheet, e.g. "yg00002" collides with a stored
            // "YG00002".
            var used = new HashSet<string>(EmployeeService.GetAllCodes(), StringComparer.OrdinalIgnoreCase);
            int maxNumber = EmployeeService.MaxCodeNumber(used);     // 留空编号时，从这里往后续

            var batch = new List<Employee>();
            int duplicated = 0, skippedNoName = 0;

            for (int i = 1; i < rows.Count; i++)
            {
                var row = rows[i];
                if (IsBlank(row))
                    continue;                 // 整行空白的直接跳过

                string name = Cell(row, columns, "姓名");
                if (string.IsNullOrEmpty(name))
                {
                    skippedNoName++;
                    continue;
                }

                string code = Cell(row, columns, "员工编号");
                // Example: if maxNumber is 7 and BuildCode(8) was already taken by an earlier row,
                // the loop moves on to BuildCode(9). maxNumber keeps the last number tried, so
                // later blank codes continue from there.
                if (string.IsNullOrEmpty(code))
                {
                    // 留空时自动续编，跳过已占用的编号
                    do
                        code = EmployeeService.BuildCode(++maxNumber);
                    while (!used.Add(code));
                }
                else if (!used.Add(code))
                {
                    duplicated++;             // 跳过本表内和库里已有的重复编号
                    continue;
                }

                // Blank optional cells become null, not empty strings.
                batch.Add(new Employee
                {
                    Code = code,
                    Name = name,
                    Department = Cell(row, columns, "部门"),
                    Phone = Cell(row, columns, "手机"),
                    Remark = Cell(row, columns, "备注")
                });
            }

            // Nothing is written until every row has been checked. The whole batch goes in one
            // call, so an exception there reaches Import_Click as a database error.
            if (batch.Count > 0)
                EmployeeService.InsertMany(batch);

            // Reports inserted rows, rows dropped for a taken code and rows dropped for an empty
            // name; fully blank rows are not counted at all.
            string result = "成功导入 " + batch.Count + " 条员工。";
            if (duplicated > 0)  result += "\n跳过 " + duplicated + " 条：员工编号已存在。";
            if (skippedNoName > 0) result += "\n跳过 " + skippedNoName + " 行：姓名为空。";
            return result;
        }

        /// <summary>工作簿行 → 列名对应的下标（表头去首尾空格；同名只取靠前的一列）。</summary>
        private static Dictionary<string, int> MapColumns(string[] headerRow)
        {
            // Case-insensitive, so a header typed in a different case still matches; blank headers
            // are ignored.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < headerRow.Length; c++)
            {
                string header = (headerRow[c] ?? string.Empty).Trim();
                if (header.Length > 0 && !map.ContainsKey(header))
                    map[header] = c;
            }
            return map;
        }

        /// <summary>按列名取单元格：去首尾空格；找不到列或单元格为空时返回 null。</summary>
        private static string Cell(string[] row, Dictionary<string, int> columns, string header)
        {
            int index;
            // A null row, an unknown header or a row shorter than the column index all yield null
            // rather than an error.
            if (row == null || !columns.TryGetValue(header, out index) || index >= row.Length)
                return null;
            string value = (row[index] ?? string.Empty).Trim();
            return value.Length == 0 ? null : value;
        }

        private static bool IsBlank(string[] row)
        {
            // True for a null row or for one whose cells are all null, empty or whitespace.
            return row == null || !row.Any(cell => !string.IsNullOrWhiteSpace(cell));
        }

        /// <summary>打开编辑窗口；对话框返回 true 时返回 true。</summary>
        private bool ShowEditor(Employee employee, bool isNew)
        {
            var dialog = new EmployeeEditWindow(employee, isNew)
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog returns bool?, and only an explicit true counts as confirmed.
            return dialog.ShowDialog() == true;
        }

        private void Warn(string message)
        {
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static bool IsBuiltIn(Employee employee)
        {
            return string.Equals(employee.Name, EmployeeService.SystemAdminName, StringComparison.Ordinal);
        }

        // ------------------------------------------------------------------
        // 排序（重点：编号列必须跟着动）
        // ------------------------------------------------------------------

        /// <summary>
        /// 点表头排序。DataGrid 自带的排序只改显示次序，不会改 Index，编号列会乱，
        /// 所以这里自己排、自己重编号；同一时间只按当前点的这一列排。
        /// </summary>
        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Columns without a SortMemberPath are left to the DataGrid's own sorting.
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path))
                return;                 // 没绑字段就排不了，交给系统自己处理

            // Handled stops the DataGrid's built-in sort from also running.
            e.Handled = true;           // 我们接管排序
            // 只保留当前这一列的排序标记。
            var direction = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            // The first click on a column (SortDirection null) sorts ascending and each later
            // click flips it. Clearing the other columns leaves only one sort arrow.
            foreach (var column in Grid.Columns)
                column.SortDirection = null;
            e.Column.SortDirection = direction;

            // Multiplying by -1 reverses each comparison, e.g. 3 vs 5 gives -1 ascending and 1
            // descending.
            int sign = direction == ListSortDirection.Ascending ? 1 : -1;

            // Sorts the list in place. List.Sort is not stable, so rows with equal values may swap
            // places between clicks.
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].Index = i + 1;

            // The list object is still the same, so the grid must be told to re-read it to show
            // the new order and Index values.
            Grid.Items.Refresh();
        }

        /// <summary>按字段比较两行（文本按当前区域设置比较，数字按数值）。</summary>
        private static int CompareRows(Employee a, Employee b, string path)
        {
            // Looked up by name on every comparison; an unknown path makes every pair compare
            // equal.
            var property = typeof(Employee).GetProperty(path);
            if (property == null)
                return 0;

            object lv = property.GetValue(a), rv = property.GetValue(b);

            // The branch is chosen by the left value's type only. A null left value falls through
            // to the last line and compares as empty text.
            if (lv is string ls)
                return string.Compare(ls, (string)rv, StringComparison.CurrentCulture);

            // Numbers compare by value, e.g. 2 before 10, where text order would put "10" first.
            if (lv is sbyte || lv is byte || lv is short || lv is ushort || lv is int || lv is uint
                || lv is long || lv is ulong || lv is float || lv is double || lv is decimal)
                return Convert.ToDouble(lv).CompareTo(Convert.ToDouble(rv));

            // Any other type, such as a date or bool, is compared by its text form in the current
            // culture.
            return string.Compare(Convert.ToString(lv), Convert.ToString(rv), StringComparison.CurrentCulture);
        }
    }
}
