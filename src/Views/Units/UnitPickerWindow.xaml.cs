/*
 * Modal picker that lists units of one type and returns the chosen one in SelectedUnit. The caller
 * sets UnitType before showing it; on Loaded the window applies that type to its captions, queries
 * UnitService and selects the first row. Confirming by button or row double-click requires a
 * selection. A new unit can be created through UnitEditWindow, saved and preselected. Header
 * sorting reorders _rows, the grid's own list, in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaVo.Models;
using AltaVo.Services;

namespace AltaVo.Views.Units
{
    /// <summary>单位选择窗口。</summary>
    public partial class UnitPickerWindow : Window
    {
        /// <summary>选中结果：确定按钮置 true 之前一定是非 null。</summary>
        public Unit SelectedUnit { get; private set; }

        /// <summary>只列对应类型的单位：采购开单传「供应商」，其余传「客户」。</summary>
        public string UnitType { get; set; } = "客户";

        /// <summary>
        /// Same list instance as Grid.ItemsSource after each Reload; Grid_Sorting reorders it in
        /// place.
        /// </summary>
        private System.Collections.Generic.List<Unit> _rows = new System.Collections.Generic.List<Unit>();

        public UnitPickerWindow()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;
            Loaded += delegate
            {
                // Runs on Loaded rather than in the constructor, so a UnitType set after
                // construction is what the window shows.
                ApplyUnitType();
                Reload();
                SearchBox.Focus();
            };
        }

        /// <summary>
        /// Any UnitType other than the supplier string reads as customer.
        /// </summary>
        private string TypeName { get { return UnitType == "供应商" ? "供应商" : "客户"; } }

        /// <summary>按单位类型调整标题、按钮和往来余额的列名——采购开单选的是供应商，界面也得跟着。</summary>
        private void ApplyUnitType()
        {
            Title = "选择" + TypeName;
            AddNewButton.Content = "新增" + TypeName;
            string arap = UnitType == "供应商" ? "应付" : "应收";
            OpeningColumn.Header = "期初" + arap;
            BalanceColumn.Header = "累计" + arap;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes before Loaded are ignored; the Loaded handler does the first Reload.
            if (IsLoaded) Reload();
        }

        private void Reload()
        {
            System.Collections.Generic.List<Unit> rows = UnitService.Query(SearchBox.Text, UnitType);
            for (int i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
            Grid.ItemsSource = rows;
            _rows = rows;

            // Preselecting the first row lets OK succeed without a click when anything matched.
            if (rows.Count > 0) Grid.SelectedIndex = 0;

            // An empty search box means no unit of this type exists yet; otherwise the filter
            // matched nothing, and each case gets its own hint.
            if (rows.Count == 0)
                StatusText.Text = string.IsNullOrWhiteSpace(SearchBox.Text)
                    ? "还没有" + TypeName + "，请先到「基础资料 → 单位信息」里新增。"
                    : "没有查询到符合条件的" + TypeName + "。";
            else
                StatusText.Text = "共 " + rows.Count + " 个" + TypeName + "（单击选中后点确定）";
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击在表头、滚动条上不算选中
            if (Grid.SelectedItem != null && ItemsControl.ContainerFromElement(Grid, e.OriginalSource as DependencyObject) is DataGridRow) Confirm();
        }

        private void Ok_Click(object sender, RoutedEventArgs e) { Confirm(); }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        private void Confirm()
        {
            Unit unit = Grid.SelectedItem as Unit;
            if (unit == null)
            {
                MessageBox.Show("请先选中一个单位。", "提示",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // SelectedUnit is set before DialogResult, which closes the window, so a true result
            // always comes with a unit.
            SelectedUnit = unit;
            DialogResult = true;
        }

        /// <summary>选单位框里就能新增单位，省得先关窗口、去基础资料再回来。</summary>
        private void AddNew_Click(object sender, RoutedEventArgs e)
        {
            // Uses the raw UnitType; UnitEditWindow checks the supplier radio only for the
            // supplier string.
            Unit unit = new Unit { Type = UnitType };
            var window = new UnitEditWindow(unit, true);
            window.Owner = this;
            if (window.ShowDialog() != true) return;

            UnitService.Insert(unit);
            // Reload replaces the list with a fresh query, so the new unit is found again by name,
            // not by reference, and the first row with that name is selected. If the search text
            // filters it out, the first row stays selected.
            Reload();

            // 新增的那个单位就是选中对象——直接点确定就能套用，省得再翻一遍列表。
            foreach (object row in Grid.ItemsSource as System.Collections.IList ?? new object[0])
            {
                Unit candidate = row as Unit;
                if (candidate != null && candidate.Name == unit.Name)
                {
                    Grid.SelectedItem = candidate;
                    Grid.ScrollIntoView(candidate);
                    break;
                }
            }
        }

        // ---------------------------------------------------------------- 表头排序

        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;
            e.Handled = true;

            System.ComponentModel.ListSortDirection next = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
                ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
            foreach (DataGridColumn column in Grid.Columns) column.SortDirection = null;
            e.Column.SortDirection = next;

            int sign = next == System.ComponentModel.ListSortDirection.Ascending ? 1 : -1;
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
            Grid.Items.Refresh();
        }

        private static int CompareRows(Unit a, Unit b, string path)
        {
            System.Reflection.PropertyInfo prop = typeof(Unit).GetProperty(path);
            if (prop == null) return 0;
            object va = prop.GetValue(a), vb = prop.GetValue(b);
            // Same rules as in the unit list: strings by current culture, any numeric type as a
            // double, anything else by its text.
            if (va is string) return string.Compare((string)va, (string)vb, StringComparison.CurrentCulture);
            if (va is byte || va is sbyte || va is short || va is ushort || va is int || va is uint
                || va is long || va is ulong || va is float || va is double || va is decimal)
                return Convert.ToDouble(va).CompareTo(Convert.ToDouble(vb));
            return string.Compare(Convert.ToString(va), Convert.ToString(vb), StringComparison.CurrentCulture);
        }
    }
}
