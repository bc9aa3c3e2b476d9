/*
 * Lets the logged-in operator change their own password. OK checks, in order, that a user is
 * logged in, that the old password verifies and that both new entries match. It stops at the first
 * failure with a warning. Otherwise it saves through SystemService, confirms, and closes the tab.
 */
using System.Windows;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    /// <summary>修改密码</summary>
    public partial class ChangePasswordView
    {
        public ChangePasswordView()
        {
            InitializeComponent();
            UserText.Text = App.CurrentUserName;
            // A non-positive id means nobody is logged in, so this placeholder replaces the name
            // set just above.
            if (App.CurrentUserId <= 0) UserText.Text = "（未登录）";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (App.CurrentUserId <= 0) { Warn("当前没有登录的操作员。"); return; }
            if (!SystemService.VerifyPassword(App.CurrentUserId, OldBox.Password)) { Warn("原密码不正确。"); return; }
            // Only equality is checked here, so two empty boxes pass this step.
            if (NewBox.Password != ConfirmBox.Password) { Warn("两次输入的新密码不一致。"); return; }
            SystemService.ChangePassword(App.CurrentUserId, NewBox.Password);
            MessageBox.Show("密码修改成功。", "修改密码", MessageBoxButton.OK, MessageBoxImage.Information);
            UIHelper.RequestCloseCurrentTab();
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => UIHelper.RequestCloseCurrentTab();

        private static void Warn(string message)
        {
            MessageBox.Show(message, "修改密码", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
