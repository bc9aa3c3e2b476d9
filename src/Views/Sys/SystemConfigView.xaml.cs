/*
 * Backs a WPF settings panel for company details, system options and a backup folder. The
 * constructor fills the industry list and then loads the stored values from SettingsService and
 * SystemService into the controls. Clicking OK writes every value back. The backup-folder buttons
 * only change the text box or open the folder on disk, and none of them store the path until OK is
 * clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    /// <summary>
    /// 系统配置界面：公司基本信息、系统选项、数据自动备份到目录。
    /// </summary>
    public partial class SystemConfigView : UserControl
    {
        /// <summary>
        /// Fixed choices for IndustryBox. The first entry is the fallback both when no industry is
        /// stored and when the stored name is not in this list.
        /// </summary>
        private static readonly string[] Industries =
        {
            "百货零售", "批发", "超市", "服装鞋帽", "建材",
            "五金机电", "电子产品", "食品饮料", "医药", "餐饮", "其它"
        };

        public SystemConfigView()
        {
            InitializeComponent();
            foreach (string name in Industries)
            {
                IndustryBox.Items.Add(name);
            }
            // Must run after IndustryBox is filled, because LoadSettings selects the stored
            // industry from its items.
            LoadSettings();
        }

        /// <summary>加载当前配置到界面。</summary>
        private void LoadSettings()
        {
            CompanyBox.Text = SettingsService.Get(SystemService.KeyCompanyName, string.Empty);
            AddressBox.Text = SettingsService.Get(SystemService.KeyCompanyAddress, string.Empty);
            PhoneBox.Text = SettingsService.Get(SystemService.KeyCompanyPhone, string.Empty);
            EmailBox.Text = SettingsService.Get(SystemService.KeyCompanyEmail, string.Empty);

            string industry = SettingsService.Get(SystemService.KeyCompanyIndustry, Industries[0]);
            // Preselects the first industry, so a stored name that matches no item still leaves a
            // selection instead of an empty box.
            IndustryBox.SelectedItem = Industries[0];
            foreach (object item in IndustryBox.Items)
            {
                // Exact, case-sensitive match on the item's text, and the first equal item wins.
                if (string.Equals(Convert.ToString(item), industry, StringComparison.Ordinal))
                {
                    IndustryBox.SelectedItem = item;
                    break;
                }
            }

            AllowNegativeCheck.IsChecked = SettingsService.GetBool(SystemService.KeyAllowNegative, true);
            CheckUpdateCheck.IsChecked = SettingsService.GetBool(SystemService.KeyCheckUpdate, true);
            AutoLockCheck.IsChecked = SettingsService.GetBool(SystemService.KeyAutoLock, true);
            // Defaults to 10 minutes when unset. The value is shown as free text, so Ok_Click has
            // to validate whatever the user types.
            AutoLockBox.Text = SettingsService.GetInt(SystemService.KeyAutoLockMinutes, 10).ToString();
            BackupOnExitCheck.IsChecked = SettingsService.GetBool(SystemService.KeyBackupOnExit, true);
            BackupFolderBox.Text = SystemService.BackupFolder;
        }

        /// <summary>确定：保存全部配置项（公司信息、系统选项、备份目录）。</summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            int minutes;
            // Blank, non-numeric, zero or negative input is replaced by 10 rather than rejected,
            // so "0" or "abc" saves 10. The text box itself is left as typed.
            if (!int.TryParse(AutoLockBox.Text.Trim(), out minutes) || minutes < 1)
            {
                minutes = 10;
            }

            SettingsService.Set(SystemService.KeyCompanyName, CompanyBox.Text.Trim());
            SettingsService.Set(SystemService.KeyCompanyAddress, AddressBox.Text.Trim());
            SettingsService.Set(SystemService.KeyCompanyPhone, PhoneBox.Text.Trim());
            SettingsService.Set(SystemService.KeyCompanyEmail, EmailBox.Text.Trim());
            // A null selection converts to an empty string, so an unselected box stores empty
            // text.
            SettingsService.Set(SystemService.KeyCompanyIndustry, Convert.ToString(IndustryBox.SelectedItem) ?? string.Empty);

            // IsChecked is nullable and only true counts as checked, so an indeterminate box saves
            // false.
            SettingsService.SetBool(SystemService.KeyAllowNegative, AllowNegativeCheck.IsChecked == true);
            SettingsService.SetBool(SystemService.KeyCheckUpdate, CheckUpdateCheck.IsChecked == true);
            SettingsService.SetBool(SystemService.KeyAutoLock, AutoLockCheck.IsChecked == true);
            SettingsService.SetInt(SystemService.KeyAutoLockMinutes, minutes);
            SettingsService.SetBool(SystemService.KeyBackupOnExit, BackupOnExitCheck.IsChecked == true);

            string folder = (BackupFolderBox.Text ?? string.Empty).Trim();
            // An empty or whitespace-only folder falls back to the default path instead of being
            // stored blank.
            SystemService.BackupFolder = folder.Length == 0 ? SystemService.DefaultBackupFolder : folder;

            MessageBox.Show("系统配置已保存。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>设置：选择备份目录。</summary>
        private void SetFolder_Click(object sender, RoutedEventArgs e)
        {
            string path = UIHelper.PickFolder("选择备份目录", BackupFolderBox.Text);
            // Null means the picker was cancelled, so the current text is kept.
            if (path != null)
            {
                BackupFolderBox.Text = path;
            }
        }

        /// <summary>默认：恢复默认备份目录。</summary>
        private void DefaultFolder_Click(object sender, MouseButtonEventArgs e)
        {
            BackupFolderBox.Text = SystemService.DefaultBackupFolder;
        }

        /// <summary>打开目录。</summary>
        private void OpenFolder_Click(object sender, MouseButtonEventArgs e)
        {
            string folder = (BackupFolderBox.Text ?? string.Empty).Trim();
            if (folder.Length == 0)
            {
                // Applies the same empty-means-default rule as Ok_Click, but does not save the
                // folder.
                folder = SystemService.DefaultBackupFolder;
            }

            try
            {
                if (!System.IO.Directory.Exists(folder))
                {
                    // Creates the folder first so a new or default path can still be opened. If
                    // creation fails, a warning is shown and the folder is not opened.
                    System.IO.Directory.CreateDirectory(folder);
                }
            }
            catch (Exception ex)
            {
                // 盘符不存在、路径含非法字符等：提示，不打开
                MessageBox.Show("无法创建备份目录：" + folder + "\n\n失败原因：" + ex.Message, "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            UIHelper.OpenFolder(folder);
        }

        /// <summary>退出：关闭本标签页。</summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Closes the tab without saving, so any edits made since the last OK are not stored by
            // this method.
            UIHelper.RequestCloseCurrentTab();
        }
    }
}
