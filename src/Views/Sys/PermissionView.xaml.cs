/*
 * Admin screen for operators and their per-feature permissions. The operator grid drives the
 * screen: selecting an operator rebuilds _rows from PermissionService.Load. Picking an entry in
 * GroupList only swaps which row list the permission grid shows, so ticks made in several groups
 * stay in memory until Save merges them into one map. Add and delete reload the operator list and
 * reselect the first row, which reloads permissions and drops unsaved ticks. Reset changes no
 * list, so it reloads nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    /// <summary>
    /// 权限设置（仅管理员）：操作员的添加/删除/重置密码，以及每个操作员按功能勾选的权限。
    /// </summary>
    public partial class PermissionView : UserControl
    {
        /// <summary>选中操作员的全部权限行，按类别存放；切换类别只换显示，保存时一并写入。</summary>
        private readonly Dictionary<PermissionGroup, List<PermissionRow>> _rows = new Dictionary<PermissionGroup, List<PermissionRow>>();

        public PermissionView()
        {
            InitializeComponent();
            GroupList.ItemsSource = PermissionService.Groups;
            // The first group is selected before operators load, so ShowGroup has a group to look
            // up once the first operator's rows exist.
            GroupList.SelectedIndex = 0;
            ReloadOperators();
        }

        private void ReloadOperators()
        {
            List<Operator> list = SystemService.QueryOperators();
            // Index is a 1-based display number that is rebuilt on every reload; for example, the
            // third operator returned shows 3.
            for (int i = 0; i < list.Count; i++) list[i].Index = i + 1;
            OperatorGrid.ItemsSource = list;
            // Selecting the first row raises SelectionChanged, which loads its permissions.
            OperatorGrid.SelectedIndex = list.Count > 0 ? 0 : -1;
        }

        private void OperatorGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadPermissions();

        private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowGroup();

        private void LoadPermissions()
        {
            // Clearing first means that with no operator selected, ShowGroup finds nothing and the
            // permission grid empties.
            _rows.Clear();
            var op = OperatorGrid.SelectedItem as Operator;
            if (op != null)
            {
                // map[f] uses the dictionary indexer, so Load must return an entry for every
                // feature of every group, or a KeyNotFoundException is thrown; row Index restarts
                // at 1 within each group.
                Dictionary<string, bool> map = PermissionService.Load(op.Id);
                foreach (PermissionGroup group in PermissionService.Groups)
                    _rows[group] = group.Features.Select((f, i) => new PermissionRow { Index = i + 1, Feature = f, Allowed = map[f] }).ToList();
            }
            // 管理员不受权限限制，不必设置
            bool editable = op != null && !op.IsAdmin;
            PermissionGrid.IsEnabled = editable;
            SaveButton.IsEnabled = editable;
            HintText.Text = op != null && op.IsAdmin ? "管理员拥有全部权限，无需设置。" : "勾选表示允许使用该功能。";
            ShowGroup();
        }

        private void ShowGroup()
        {
            var group = GroupList.SelectedItem as PermissionGroup;
            List<PermissionRow> rows = null;
            // TryGetValue leaves rows null when the group has no loaded rows, which clears the
            // grid instead of throwing.
            if (group != null) _rows.TryGetValue(group, out rows);
            PermissionGrid.ItemsSource = rows;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            string name = NewNameBox.Text.Trim();
            // The name is trimmed first, so input made only of spaces counts as empty.
            if (name.Length == 0) { Warn("请输入操作员名称。"); NewNameBox.Focus(); return; }
            try
            {
                SystemService.AddOperator(name);
            }
            catch (Exception ex)
            {
                // On failure, the method returns before the box is cleared or the list reloaded,
                // so the typed name stays for another try.
                MessageBox.Show("添加操作员失败：" + ex.Message, "权限设置", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            NewNameBox.Clear();
            ReloadOperators();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var op = OperatorGrid.SelectedItem as Operator;
            if (op == null) { Warn("请先选中要删除的操作员。"); return; }
            // Admin accounts are refused here, separately from the grid being disabled for them.
            if (op.IsAdmin) { Warn("管理员账户不能删除。"); return; }
            if (MessageBox.Show("确定要删除操作员「" + op.Username + "」吗？", "删除确认",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            SystemService.DeleteOperator(op.Id);
            ReloadOperators();
        }

        private void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            var op = OperatorGrid.SelectedItem as Operator;
            if (op == null) { Warn("请先选中要重置密码的操作员。"); return; }
            if (MessageBox.Show("确定要把操作员「" + op.Username + "」的密码重置为空吗？", "重置密码",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            SystemService.ResetPassword(op.Id);
            MessageBox.Show("密码已重置为空，请该操作员登录后及时修改密码。", "重置密码", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var op = OperatorGrid.SelectedItem as Operator;
            // With no operator selected, nothing is saved and no message appears.
            if (op == null) return;
            var map = new Dictionary<string, bool>();
            // Rows from every group are gathered, not just the visible one; the feature name is
            // the key, so if a feature appears twice, the row written last wins.
            foreach (List<PermissionRow> rows in _rows.Values)
                foreach (PermissionRow row in rows) map[row.Feature] = row.Allowed;
            PermissionService.Save(op.Id, map);
            // 板块、图标和已打开选项卡的按钮按新权限刷新
            (Window.GetWindow(this) as MainWindow)?.RefreshPermissions();
            MessageBox.Show("权限已保存。", "权限设置", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => UIHelper.RequestCloseCurrentTab();

        private static void Warn(string message)
        {
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
