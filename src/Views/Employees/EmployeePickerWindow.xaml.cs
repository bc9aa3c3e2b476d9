/*
 * Presents a modal, searchable list of employees and returns the one the user picks through
 * SelectedEmployee. Loaded runs the first query and focuses the search box, and later typing
 * re-queries. Each query preselects the first row, so OK works at once. OK and a double-click on a
 * row both go through Confirm, which sets SelectedEmployee before DialogResult closes the window.
 * Header clicks are sorted by hand, as in the employee list, so the number column is renumbered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaVo.Models;
using AltaVo.Services;

namespace AltaVo.Views.Employees
{
    /// <summary>
    /// 员工选择器：在「员工信息」（Employee）里单选一位员工，返回它的整行。
    /// 选择结果放在 SelectedEmployee。
    /// </summary>
    public partial class EmployeePickerWindow : Window
    {
        /// <summary>确定选中的员工；用户取消时为 null。</summary>
        public Employee SelectedEmployee { get; private set; }

        /// <summary>当前列表里显示的行（查询结果 / 排序后的顺序就是编号列的顺序）。</summary>
        private List<Employee> _rows = new List<Employee>();

        public EmployeePickerWindow()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;
            Loaded += (s, e) =>
            {
                Reload();
                SearchBox.Focus();
            };
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guarded so a TextChanged raised before the window is loaded does not query early;
            // Loaded performs the first load.
            if (IsLoaded)
                Reload();
        }

        private void Reload()
        {
            var list = EmployeeService.Query(SearchBox.Text);
            for (int i = 0; i < list.Count; i++)
                list[i].Index = i + 1;            // 编号列是显示序号，不是员工编号

            Grid.ItemsSource = list;
            _rows = list;
            // Preselecting row 1 lets OK confirm without an extra click; an empty result leaves no
            // selection, and Confirm then warns.
            if (list.Count > 0)
                Grid.SelectedIndex = 0;           // 默认选中第一行

            // The empty-list message depends on whether a search term is present, which separates
            // "no employees at all" from "no matches".
            if (list.Count == 0)
                StatusText.Text = string.IsNullOrWhiteSpace(SearchBox.Text)
                    ? "还没有员工，请先到「基础资料 → 员工信息」里新增。"
                    : "没有查询到符合条件的员工。";
            else
                StatusText.Text = "共 " + list.Count + " 个员工（单击选中后点确定）";
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no row selected, or off the rows (column header, scrollbar), is
            // ignored instead of confirming.
            if (Grid.SelectedItem != null
                && ItemsControl.ContainerFromElement(Grid, e.OriginalSource as DependencyObject) is DataGridRow)
                Confirm();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedEmployee stays null on cancel.
            DialogResult = false;
        }

        private void Confirm()
        {
            var employee = Grid.SelectedItem as Employee;
            if (employee == null)
            {
                MessageBox.Show("请先选中一个员工。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Set before DialogResult, because assigning DialogResult closes the window and the
            // caller reads SelectedEmployee after ShowDialog returns.
            SelectedEmployee = employee;
            DialogResult = true;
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
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path))
                return;                 // 没绑字段就排不了，交给系统自己处理

            // Takes over from the built-in sort. The first click sorts ascending and later clicks
            // toggle, with only this column keeping a sort arrow.
            e.Handled = true;           // 我们接管排序
            // 只保留当前这一列的排序标记。
            var direction = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            foreach (var column in Grid.Columns)
                column.SortDirection = null;
            e.Column.SortDirection = direction;

            int sign = direction == ListSortDirection.Ascending ? 1 : -1;

            // Sorts _rows, which is the ItemsSource list, in place and renumbers Index so the
            // number column follows the new order. Items.Refresh then makes the grid redraw it.
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].Index = i + 1;

            Grid.Items.Refresh();
        }

        /// <summary>按字段比较两行（文本按当前区域设置比较，数字按数值）。</summary>
        private static int CompareRows(Employee a, Employee b, string path)
        {
            var property = typeof(Employee).GetProperty(path);
            if (property == null)
                return 0;

            object lv = property.GetValue(a), rv = property.GetValue(b);

            // Strings compare in the current culture and numbers by value (2 before 10). Anything
            // else, including a null left value, is compared by its text form.
            if (lv is string ls)
                return string.Compare(ls, (string)rv, StringComparison.CurrentCulture);

            if (lv is sbyte || lv is byte || lv is short || lv is ushort || lv is int || lv is uint
                || lv is long || lv is ulong || lv is float || lv is double || lv is decimal)
                return Convert.ToDouble(lv).CompareTo(Convert.ToDouble(rv));

            return string.Compare(Convert.ToString(lv), Convert.ToString(rv), StringComparison.CurrentCulture);
        }
    }
}
