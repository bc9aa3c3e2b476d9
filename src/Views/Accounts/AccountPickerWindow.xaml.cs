/*
 * Shows accounts from AccountService.Query in a modal window, filtered by a search box and type
 * radio buttons, and hands the chosen one back through SelectedAccount with DialogResult true.
 * Reload runs again on every filter change: it numbers the rows from 1, keeps the list in _rows
 * for header sorting and preselects the first row. Double-clicking a row and OK both go through
 * Confirm, while Cancel closes with DialogResult false and leaves SelectedAccount null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Models;
using AltaVo.Services;

namespace AltaVo.Views.Accounts
{
    /// <summary>
    /// 挑选结算账户。
    /// 结算账户相对少，所以用 DataGrid 一次列出来，支持按名称/类型过滤。
    /// 双击一行或选中后点「确定」即完成选择；调用方读 <see cref="SelectedAccount"/> 拿到结果。
    /// </summary>
    public partial class AccountPickerWindow : Window
    {
        /// <summary>选中的账户（DialogResult==true 时有效）。</summary>
        public Account SelectedAccount { get; private set; }

        /// <summary>
        /// This is the same list instance as Grid.ItemsSource, and Grid_Sorting sorts it in place.
        /// </summary>
        private List<Account> _rows = new List<Account>();

        public AccountPickerWindow()
        {
            InitializeComponent();
            Grid.Sorting += Grid_Sorting;
            // The first query runs after the window loads, and focus then goes to the search box
            // so a filter can be typed straight away.
            Loaded += (s, e) => { Reload(); SearchBox.Focus(); };
        }

        /// <summary>当前选中的类型——几个单选按钮里哪个被选中哪个就是；选「全部」时为 null。</summary>
        private string CurrentType
        {
            get
            {
                if (CashRadio.IsChecked == true) return "现金";
                if (WechatRadio.IsChecked == true) return "微信";
                if (AlipayRadio.IsChecked == true) return "支付宝";
                if (BankRadio.IsChecked == true) return "银行";
                if (OtherRadio.IsChecked == true) return "其他";
                // Here null, not an empty string, stands for 全部. Reload also uses this value to
                // tell a filtered empty result apart from having no accounts at all.
                return null;
            }
        }

        private void TypeFilter_Changed(object sender, RoutedEventArgs e)
        {
            // Radio and text events can fire while InitializeComponent applies initial values.
            // They are ignored until Loaded runs the first Reload.
            if (!IsLoaded) return;
            Reload();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            Reload();
        }

        private void Reload()
        {
            var rows = AccountService.Query(SearchBox.Text, CurrentType);
            for (int i = 0; i < rows.Count; i++) rows[i].Index = i + 1;
            Grid.ItemsSource = rows;
            _rows = rows;

            // Selecting the first row lets OK confirm the top result without a click. An empty
            // result leaves nothing selected, so Confirm shows its prompt instead.
            if (rows.Count > 0) Grid.SelectedIndex = 0;

            if (rows.Count == 0)
            {
                var hasFilter = !string.IsNullOrWhiteSpace(SearchBox.Text) || CurrentType != null;
                StatusText.Text = hasFilter ? "没有查询到符合条件的账户。" : "还没有结算账户，请先到「基础资料 → 结算账户」里新增。";
            }
            else
            {
                StatusText.Text = "共 " + rows.Count + " 个账户（单击选中后点确定）";
            }
        }

        private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 双击在表头、滚动条上不算选中
            if (Grid.SelectedItem != null && ItemsControl.ContainerFromElement(Grid, e.OriginalSource as DependencyObject) is DataGridRow) Confirm();
        }

        private void Ok_Click(object sender, RoutedEventArgs e) { Confirm(); }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        private void Confirm()
        {
            var account = Grid.SelectedItem as Account;
            if (account == null)
            {
                MessageBox.Show("请先选中一个账户。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // SelectedAccount is set before DialogResult, because setting DialogResult on a modal
            // window closes it and returns control to the caller.
            SelectedAccount = account;
            DialogResult = true;
        }

        /// <summary>点列名表头排序——按真实值排序。</summary>
        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;   // 「序号」一列不挂 SortMemberPath，按它排没有意义

            // Handled suppresses the DataGrid's built-in sort. The direction goes from unset or
            // descending to ascending, and from ascending to descending.
            e.Handled = true;

            var next = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            foreach (var column in Grid.Columns) column.SortDirection = null;
            e.Column.SortDirection = next;

            var sign = next == ListSortDirection.Ascending ? 1 : -1;
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));

            // 序号列是按「每次查询出来的那一遍」填写的——排序完再补一遍
            for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;

            // A List raises no change notifications, so the grid is refreshed to show the new
            // order and numbers.
            Grid.Items.Refresh();
        }

        private static int CompareRows(Account a, Account b, string path)
        {
            // Values are read by reflection. Strings compare by the current culture, numeric types
            // as double, and anything else by its string form with null treated as empty. An
            // unknown path makes all rows compare as equal.
            var propertyInfo = typeof(Account).GetProperty(path);
            if (propertyInfo == null) return 0;

            var va = propertyInfo.GetValue(a, null);
            var vb = propertyInfo.GetValue(b, null);

            if (va is string)
                return string.Compare((string)va, (string)vb, StringComparison.CurrentCulture);
            if (va is byte || va is sbyte || va is short || va is ushort || va is int
                || va is uint || va is long || va is ulong || va is float || va is double || va is decimal)
                return Convert.ToDouble(va).CompareTo(Convert.ToDouble(vb));

            return string.Compare(Convert.ToString(va), Convert.ToString(vb), StringComparison.CurrentCulture);
        }
    }
}
