/*
 * Lists backup files from the folder typed in FolderBox and either creates a new backup or
 * restores the selected one, depending on Mode. The trimmed folder text is the shared input that
 * Reload and DoBackup both read. _rows is the list bound to the grid, and header sorting reorders
 * it in place and renumbers Index so row numbers follow the displayed order. Reload refreshes the
 * list on Loaded, after browsing, on refresh and after a successful backup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    /// <summary>数据备份 / 恢复</summary>
    public partial class BackupRestoreView
    {
        /// <summary>
        /// Only Restore selects the restore texts and action; every other value behaves as backup.
        /// </summary>
        public BackupRestoreMode Mode { get; set; }
        /// <summary>
        /// Grid.ItemsSource points at this same list, so sorting it in place plus Items.Refresh
        /// updates the grid without rebinding; it starts empty so sorting before the first load has
        /// nothing to do.
        /// </summary>
        private List<BackupFile> _rows = new List<BackupFile>();

        public BackupRestoreView()
        {
            InitializeComponent();
            FolderBox.Text = SystemService.BackupFolder;
            // 点击列头排序
            Grid.Sorting += Grid_Sorting;
            // Reload is deferred to Loaded because it returns early while the view is not yet
            // loaded.
            Loaded += (s, e) => Reload();
        }

        public void ApplyMode()
        {
            if (Mode == BackupRestoreMode.Restore)
            {
                TitleText.Text = "恢复数据";
                ActionButton.Content = "恢复选中备份";
                HintText.Text = "提示：恢复前系统会自动备份当前数据；恢复完成后请重新启动程序。";
            }
            else
            {
                TitleText.Text = "备份数据";
                ActionButton.Content = "立即备份";
                HintText.Text = "提示：备份文件保存在上面的备份目录中，包含账套数据与系统配置。";
            }
        }

        private void Reload()
        {
            if (!IsLoaded) return;
            _rows = SystemService.ListBackups(FolderBox.Text.Trim());
            // Index is 1-based display numbering, e.g. three backups get 1, 2, 3.
            for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
            Grid.ItemsSource = _rows;
            Grid.Items.Refresh();
        }

        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;
            // Marking the event handled stops the DataGrid's own sort, so only the order of _rows
            // counts; columns without a SortMemberPath returned above keep the default behaviour.
            e.Handled = true;
            // Ascending flips to descending; descending or no direction yet gives ascending, so
            // the first click sorts ascending.
            var dir = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            // Clearing every column leaves the arrow only on the clicked header.
            foreach (DataGridColumn c in Grid.Columns) c.SortDirection = null;
            e.Column.SortDirection = dir;
            int sign = dir == ListSortDirection.Ascending ? 1 : -1;
            // The sign flips the comparison for descending, e.g. a result of -1 (a before b)
            // becomes 1 and b comes first.
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
            Grid.Items.Refresh();
        }
        /// <summary>
        /// The property is looked up by name on every comparison; an unknown name returns 0,
        /// treating all rows as equal. The branch is chosen from a's value, and both values come
        /// from the same property.
        /// </summary>
        private static int CompareRows(BackupFile a, BackupFile b, string path)
        {
            PropertyInfo pi = typeof(BackupFile).GetProperty(path);
            if (pi == null) return 0;
            object va = pi.GetValue(a), vb = pi.GetValue(b);
            if (va is string) return string.Compare((string)va, (string)vb, StringComparison.CurrentCulture);
            // Numeric values compare as numbers, so 900 sorts before 1200, where as text "1200"
            // would come first.
            if (va is byte || va is sbyte || va is short || va is ushort || va is int || va is uint || va is long || va is ulong || va is float || va is double || va is decimal)
                return Convert.ToDouble(va).CompareTo(Convert.ToDouble(vb));
            return string.Compare(Convert.ToString(va), Convert.ToString(vb), StringComparison.CurrentCulture);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The current folder is the picker's starting point; null means the user cancelled and
            // nothing changes.
            string folder = UIHelper.PickFolder("选择备份目录", FolderBox.Text);
            if (folder != null)
            {
                FolderBox.Text = folder;
                Reload();
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            if (Mode == BackupRestoreMode.Restore) RestoreSelected();
            else DoBackup();
        }

        private void DoBackup()
        {
            try
            {
                // Backup returns the created file's path for the message; if it throws, the list
                // is not reloaded.
                string path = SystemService.Backup(FolderBox.Text.Trim());
                Reload();
                MessageBox.Show("备份完成：\n" + path, "备份数据", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("备份失败：" + ex.Message, "备份数据", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RestoreSelected()
        {
            var file = Grid.SelectedItem as BackupFile;
            if (file == null)
            {
                MessageBox.Show("请先在列表中选择要恢复的备份文件。", "恢复数据", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Any answer other than OK aborts before anything is restored.
            if (MessageBox.Show("确定用备份「" + file.Name + "」覆盖当前账套吗？\n\n当前数据会先自动备份一份，但仍请谨慎操作。",
                "恢复数据", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            try
            {
                // The list is not reloaded after a restore; the message asks for a restart
                // instead.
                SystemService.Restore(file.Path);
                MessageBox.Show("恢复完成，请重新启动程序。", "恢复数据", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("恢复失败：" + ex.Message, "恢复数据", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => UIHelper.RequestCloseCurrentTab();
    }
}
