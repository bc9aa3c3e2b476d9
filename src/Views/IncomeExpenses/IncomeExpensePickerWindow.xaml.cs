/*
 * Modal picker for one income/expense item. Once loaded, it sets the direction filter from
 * Direction, queries the service and focuses the search box; every later filter or search change
 * queries again. Confirm is reached by the OK button or by a double-click on a row, and it stores
 * the selected row in SelectedItem and closes with DialogResult true. Column sorting reorders
 * _rows in place exactly as the list page does.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaVo.Models;
using AltaVo.Services;

namespace AltaVo.Views.IncomeExpenses
{
    /// <summary>
    /// 「选择收支项目」对话框窗口：
    ///   全部 / 收入 / 支出三种筛选（初始按 <see cref="Direction"/> 选定，可改），
    ///   关键字查询 + 双击或点「确定」返回所选项目。
    /// </summary>
    public partial class IncomeExpensePickerWindow : Window
    {
        /// <summary>
        /// Same list as the grid's ItemsSource, sorted in place by Grid_Sorting.
        /// </summary>
        private List<IncomeExpenseItem> _rows = new List<IncomeExpenseItem>();

        /// <summary>按哪种方向筛选：收入 / 支出 / 其他(全部)。</summary>
        public string Direction { get; set; }

        /// <summary>选中的收支项目（确定后可读；取消时为 null）。</summary>
        public IncomeExpenseItem SelectedItem { get; private set; }

        public IncomeExpensePickerWindow()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;

            Loaded += (s, e) =>
            {
                // The direction filter is applied before the first Reload so that this first query
                // already uses it.
                ApplyDirection();
                Reload();
                SearchBox.Focus();
            };
        }

        /// <summary>根据 <see cref="Direction"/> 把初始筛选点到对应项。</summary>
        private void ApplyDirection()
        {
            if (Direction == "收入") IncomeRadio.IsChecked = true;
            else if (Direction == "支出") ExpenseRadio.IsChecked = true;
            else AllRadio.IsChecked = true;
        }

        /// <summary>当前筛选的方向：收入 / 支出 / null(全部)。</summary>
        private string CurrentType
        {
            get
            {
                if (IncomeRadio.IsChecked == true) return "收入";
                if (ExpenseRadio.IsChecked == true) return "支出";
                // Unlike the list page, 全部 is passed to the service as null rather than as an
                // empty string.
                return null;   // 全部
            }
        }

        // ==================== 交互 ====================

        private void TypeFilter_Changed(object sender, RoutedEventArgs e)
        {
            // Handlers may run while the window is still initialising, so queries wait until it is
            // loaded.
            if (IsLoaded) Reload();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded) Reload();
        }

        private void Reload()
        {
            var rows = IncomeExpenseService.Query(SearchBox.Text, CurrentType);
            for (int i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
            Grid.ItemsSource = rows;
            _rows = rows;
            // The first row is preselected so OK works without clicking a row first.
            if (rows.Count > 0) Grid.SelectedIndex = 0;

            if (rows.Count == 0)
            {
                // With no keyword and no direction filter, an empty result means the table itself
                // is empty, so the message points the user to where items are added.
                StatusText.Text = string.IsNullOrWhiteSpace(SearchBox.Text) && CurrentType == null
                    ? "还没有收支项目，请先到「基础资料 → 收支项目」里新增。"
                    : "没有查询到符合条件的收支项目。";
                return;
            }

            StatusText.Text = "共 " + rows.Count + " 个项目（单击选中后点确定）";
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击在表头、滚动条上不算选中
            if (Grid.SelectedItem != null && ItemsControl.ContainerFromElement(Grid, e.OriginalSource as DependencyObject) is DataGridRow) Confirm();
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Confirm()
        {
            var item = Grid.SelectedItem as IncomeExpenseItem;
            if (item == null)
            {
                MessageBox.Show("请先选中一个收支项目。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // SelectedItem is only assigned here, so it stays null when the dialog is cancelled or
            // closed.
            SelectedItem = item;
            DialogResult = true;
        }

        // ==================== 列表排序 ====================

        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // 序号列不绑定字段，不参与排序
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;

            // The default DataGrid sort is suppressed; the code below toggles the direction, moves
            // the arrow to this column, sorts _rows and renumbers Index.
            e.Handled = true;
            var newDirection = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
                ? System.ComponentModel.ListSortDirection.Descending
                : System.ComponentModel.ListSortDirection.Ascending;
            foreach (var column in Grid.Columns) column.SortDirection = null;
            e.Column.SortDirection = newDirection;

            int sign = newDirection == System.ComponentModel.ListSortDirection.Ascending ? 1 : -1;
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
            // Needed because the List gives the grid no change notification.
            Grid.Items.Refresh();
        }

        /// <summary>按绑定路径取值比较；字符串按当前区域规则比较，数值按大小。</summary>
        private static int CompareRows(IncomeExpenseItem a, IncomeExpenseItem b, string path)
        {
            var property = typeof(IncomeExpenseItem).GetProperty(path);
            // An unknown path makes all rows compare equal.
            if (property == null) return 0;
            object left = property.GetValue(a), right = property.GetValue(b);
            if (left is string) return string.Compare((string)left, (string)right, StringComparison.CurrentCulture);
            if (left is byte || left is sbyte || left is short || left is ushort ||
                left is int || left is uint || left is long || left is ulong ||
                left is float || left is double || left is decimal)
                return Convert.ToDouble(left).CompareTo(Convert.ToDouble(right));
            // Null or non-numeric values compare by their string form, with null read as an empty
            // string.
            return string.Compare(Convert.ToString(left), Convert.ToString(right), StringComparison.CurrentCulture);
        }
    }
}
