/*
 * Migrates data into a SQL Server database from a form whose connection fields are loaded from
 * SettingsService when the view is built. On click, the form's fields are checked and turned into
 * a connection string. That string and two content flags go to
 * NewErpExportService.MigrateToSqlServer on a worker thread. Progress and results are posted back
 * through the Dispatcher, and the fields are written back to settings only after a run that does
 * not throw.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    public partial class NewErpExportView : UserControl
    {
        public NewErpExportView()
        {
            this.InitializeComponent();
            this.LoadSettings();
        }

        private void LoadSettings()
        {
            this.ServerBox.Text = SettingsService.Get("NewErp.Server", "127.0.0.1,8829");
            this.DatabaseBox.Text = SettingsService.Get("NewErp.Database", "newerp");
            this.UserBox.Text = SettingsService.Get("NewErp.User", "sa");
            // An empty stored value leaves the password box blank. Otherwise the value is Base64
            // of UTF-8 bytes, as written by SaveSettings, and a value that fails to decode is
            // ignored, also leaving the box blank.
            string storedPassword = SettingsService.Get("NewErp.Password", string.Empty);
            if (!string.IsNullOrEmpty(storedPassword))
            {
                try
                {
                    this.PasswordBox.Password = Encoding.UTF8.GetString(Convert.FromBase64String(storedPassword));
                }
                catch
                {
                }
            }
        }

        private void SaveSettings()
        {
            SettingsService.Set("NewErp.Server", this.ServerBox.Text.Trim());
            SettingsService.Set("NewErp.Database", this.DatabaseBox.Text.Trim());
            SettingsService.Set("NewErp.User", this.UserBox.Text.Trim());
            // An empty password is stored as an empty string, so LoadSettings skips decoding it.
            SettingsService.Set("NewErp.Password", string.IsNullOrEmpty(this.PasswordBox.Password) ? string.Empty : Convert.ToBase64String(Encoding.UTF8.GetBytes(this.PasswordBox.Password)));
        }

        private bool ValidateSelection()
        {
            // IsChecked is nullable and null counts as unchecked, so this passes only when at
            // least one box is actually ticked.
            if (!this.ArchivesCheck.IsChecked.GetValueOrDefault())
            {
                if (!this.DocsCheck.IsChecked.GetValueOrDefault())
                {
                    MessageBox.Show("请至少勾选一项要迁移的内容。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
            }
            return true;
        }

        private void Migrate_Click(object sender, RoutedEventArgs e)
        {
            if (!this.ValidateSelection())
            {
                return;
            }
            // The flags and the connection string are read here on the UI thread because the
            // background task below cannot touch the controls.
            bool includeArchives = this.ArchivesCheck.IsChecked.GetValueOrDefault();
            bool includeDocs = this.DocsCheck.IsChecked.GetValueOrDefault();
            if (string.IsNullOrWhiteSpace(this.ServerBox.Text) || string.IsNullOrWhiteSpace(this.DatabaseBox.Text) || string.IsNullOrWhiteSpace(this.UserBox.Text))
            {
                MessageBox.Show("请填写完整的服务器、数据库和用户名。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = this.ServerBox.Text.Trim();
            builder.InitialCatalog = this.DatabaseBox.Text.Trim();
            builder.UserID = this.UserBox.Text.Trim();
            builder.Password = this.PasswordBox.Password;
            builder.ConnectTimeout = 10;
            string connStr = builder.ConnectionString;
            // Re-enabled only by the finally block, so the button cannot start a second run while
            // one is in progress.
            this.MigrateButton.IsEnabled = false;
            this.ResultText.Text = string.Empty;
            this.ProgressPanel.Visibility = Visibility.Visible;
            this.ProgressBar.Value = 0.0;
            this.ProgressText.Text = "正在连接数据库...";
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    NewErpExportService.ExportResult result = NewErpExportService.MigrateToSqlServer(connStr, delegate(int done, int total)
                    {
                        // Runs on the worker thread, so the update is posted to the UI. The
                        // percentage uses integer division: 3 done of 8 gives 300 / 8 = 37. A
                        // total of 0 shows 100 rather than dividing by zero.
                        this.Dispatcher.BeginInvoke(new Action(delegate{ this.ProgressBar.Value = (total != 0) ? (done * 100 / total) : 100; this.ProgressText.Text = "正在迁移 " + done + " / " + total; }));
                    }, includeArchives, includeDocs);
                    // Settings are saved only here, so a failed attempt keeps the previously
                    // stored connection values. The skipped-documents clause is left out when its
                    // count is zero.
                    this.Dispatcher.BeginInvoke(new Action(delegate{ this.SaveSettings(); this.ProgressText.Text = "迁移完成。"; this.ResultText.Text = "迁移完成：商品 " + result.Products + "，客户 " + result.Customers + "，供应商 " + result.Suppliers + "，结算账户 " + result.Accounts + "，仓库 " + result.Warehouses + "，员工 " + result.Employees + "，计量单位 " + result.Units + "；\r\n单据 " + result.Documents + " 张（明细 " + result.DetailLines + " 行），期初库存 " + result.InventoryRows + " 行；" + ((result.SkippedDocuments > 0) ? ("未迁移类型单据 " + result.SkippedDocuments + " 张；") : string.Empty) + "\r\n已在 NEWERP 数据库生效，可直接打开 NEWERP 查询验证。"; MessageBox.Show("迁移完成。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); }));
                }
                catch (Exception ex)
                {
                    // On failure the progress panel is hidden. On success it stays visible with
                    // the completion text.
                    this.Dispatcher.BeginInvoke(new Action(delegate{ this.ProgressPanel.Visibility = Visibility.Collapsed; MessageBox.Show("迁移失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }));
                    return;
                }
                finally
                {
                    // The finally block still runs after the return above. Its BeginInvoke is
                    // queued after the success or failure update, so the button comes back after
                    // that update.
                    this.Dispatcher.BeginInvoke(new Action(delegate{ this.MigrateButton.IsEnabled = true; }));
                }
            });
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            UIHelper.RequestCloseCurrentTab();
        }
    }
}
