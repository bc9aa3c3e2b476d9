/*
 * Modal warehouse picker: it lists warehouses from WarehouseService filtered by the search box.
 * Each reload renumbers the rows, preselects the first one and shows a status line that separates
 * "no warehouses at all" from "no matches". Confirm, reached from OK or from a double-click on a
 * data row, stores the selected warehouse and closes with true. Cancel closes with false and
 * leaves SelectedWarehouse null. Header sorting reorders _rows in place and renumbers it, as in
 * the list view.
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

namespace AltaVo.Views.Warehouses
{
    /// <summary>
    /// 仓库选择窗：
    ///   双击 或 点「确定钮」 → 把选中行存到 SelectedWarehouse, DialogResult = true 关闭.
    /// </summary>
    public partial class WarehousePickerWindow : Window
    {
        /// <summary>
        /// Stays null unless the dialog closed through Confirm with a warehouse selected.
        /// </summary>
        public Warehouse SelectedWarehouse { get; private set; }

        /// <summary>
        /// The same instance as Grid.ItemsSource; the sort reorders it in place.
        /// </summary>
        private List<Warehouse> _rows = new List<Warehouse>();

        public WarehousePickerWindow()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;
            Loaded += (s, e) =>
            {
                Reload();
                SearchBox.Focus();
            };
        }

        // ---------------------------------------------------------------- event handlers
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded) Reload();   // Loaded 之前跳过.
        }

        /// <summary>
        /// ContainerFromElement walks from the clicked element up to its item container, and only a
        /// DataGridRow result confirms, so a double-click elsewhere cannot confirm an earlier
        /// selection.
        /// </summary>
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击在表头、滚动条上不算选中
            if (Grid.SelectedItem != null && ItemsControl.ContainerFromElement(Grid, e.OriginalSource as DependencyObject) is DataGridRow) Confirm();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // ---------------------------------------------------------------- helpers
        private void Reload()
        {
            var rows = WarehouseService.Query(SearchBox.Text);
            for (var i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
            Grid.ItemsSource = rows;
            _rows = rows;
            // Preselecting the first row after every reload lets OK confirm the top match without
            // a click.
            if (rows.Count > 0) Grid.SelectedIndex = 0;
            // 没有仓库时直接点出来，
            // 让"先去基础资料新增仓库"成为这个 Picker 的非常明显的引导。
            if (rows.Count == 0)
                StatusText.Text = string.IsNullOrWhiteSpace(SearchBox.Text)
                    ? "还没有仓库，请先到「基础资料 → 仓库信息」里新增。"
                    : "没有查询到符合条件的仓库。";
            else
                StatusText.Text = "共 " + rows.Count + " 个仓库（单击选中后点确定）";
        }

        private void Confirm()
        {
            // Guards the case of an empty list or no selection, so SelectedWarehouse is never set
            // to null with a true result.
            if (!(Grid.SelectedItem is Warehouse warehouse))
            {
                MessageBox.Show("请先选中一个仓库。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SelectedWarehouse = warehouse;
            DialogResult = true;
        }

        // 列头点击即升降序, 原地重排 _rows.
        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var path = e.Column.SortMemberPath;
            // Columns without a sort path fall through to the grid's own sorting.
            if (string.IsNullOrEmpty(path)) return;

            // Handled stops the grid's built-in sort; the direction toggles from ascending to
            // descending, and from any other state to ascending.
            e.Handled = true;
            var direction = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            foreach (var column in Grid.Columns) column.SortDirection = null;
            e.Column.SortDirection = direction;

            var sign = direction == ListSortDirection.Ascending ? 1 : -1;
            // A negative sign reverses the comparison for descending order; rows with equal keys
            // may change relative order.
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            for (var i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
            // The list instance is unchanged, so the grid must be refreshed to show the new order
            // and Index numbers.
            Grid.Items.Refresh();
        }

        private static int CompareRows(Warehouse a, Warehouse b, string path)
        {
            // An unknown property name compares equal, which leaves the rows' relative order to
            // the sort.
            PropertyInfo property = typeof(Warehouse).GetProperty(path);
            if (property == null) return 0;
            var left = property.GetValue(a);
            var right = property.GetValue(b);
            // The left value's type picks the comparison: culture-aware for strings, numeric as
            // doubles (Index 2 sorts before 10), otherwise by string form, with null read as
            // empty.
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
