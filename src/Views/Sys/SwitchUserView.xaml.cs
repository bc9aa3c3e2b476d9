/*
 * Switches the logged-in operator without leaving the program, in two ways. The tab view verifies
 * the chosen operator's password, then rewrites App's current id, name and admin flag and calls
 * PermissionService.Invalidate. The static Prompt shows a LoginWindow instead. Both paths end in
 * MainWindow.RefreshCurrentUser, and nothing changes if the password check fails or the dialog is
 * cancelled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    /// <summary>更换操作员：不退出软件切换登录用户；退出/取消则保持当前操作员。</summary>
    public partial class SwitchUserView : UserControl
    {
        public SwitchUserView()
        {
            InitializeComponent();
            CurrentText.Text = App.CurrentUserName;
            List<Operator> operators = SystemService.QueryOperators();
            UserBox.ItemsSource = operators;
            // This preselects the current operator, falling back to the first operator when the
            // current id is not in the list; an empty list leaves no selection, which OK then
            // reports.
            UserBox.SelectedItem = operators.FirstOrDefault(o => o.Id == App.CurrentUserId) ?? operators.FirstOrDefault();
        }

        /// <summary>用户菜单「更换操作员」：弹出登录框，登录成功后主窗口按新操作员刷新。</summary>
        public static void Prompt(Window owner)
        {
            var login = new LoginWindow { Owner = owner, Title = "更换操作员", WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Only a true dialog result leads to the refresh; any other result leaves the main
            // window as it is.
            if (login.ShowDialog() == true)
                (owner as MainWindow)?.RefreshCurrentUser();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var op = UserBox.SelectedItem as Operator;
            if (op == null) { Warn("请选择操作员。"); return; }
            if (!SystemService.VerifyPassword(op.Id, PasswordBox.Password)) { Warn("密码不正确。"); return; }
            // All three App fields are set before Invalidate and the refresh, so the refresh reads
            // the new operator's id and admin flag together.
            App.CurrentUserId = op.Id;
            App.CurrentUserName = op.Username;
            App.IsAdmin = op.IsAdmin;
            PermissionService.Invalidate();
            // 主窗口刷新时关闭全部选项卡（含本页），按新操作员的权限重建
            (Window.GetWindow(this) as MainWindow)?.RefreshCurrentUser();
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => UIHelper.RequestCloseCurrentTab();

        private static void Warn(string message)
        {
            MessageBox.Show(message, "更换操作员", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
