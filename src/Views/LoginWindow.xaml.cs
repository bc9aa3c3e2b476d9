/*
 * Lists the operators from SystemService and checks the entered password with
 * SystemService.VerifyPassword. On success it stores the chosen operator's id, name and admin flag
 * in App's static fields, clears cached permissions and closes with DialogResult true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AltaVo.Services;

namespace AltaVo.Views
{
    /// <summary>
    /// 登录窗口（启动、自动锁定、更换操作员共用）：选择操作员并输入密码，成功后设置当前操作员。
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            List<Operator> operators = SystemService.QueryOperators();
            UserBox.ItemsSource = operators;
            // 锁定/换操作员时默认选中当前操作员；启动时无人登录，选中第一个（系统管理员）
            UserBox.SelectedItem = operators.FirstOrDefault(o => o.Id == App.CurrentUserId) ?? operators.FirstOrDefault();
            // Puts the cursor in the password box once the window has loaded.
            Loaded += (s, e) => PasswordBox.Focus();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            var op = UserBox.SelectedItem as Operator;
            if (op == null) { ShowError("请选择操作员。"); return; }
            // A wrong password leaves App's current operator untouched, empties the box and keeps
            // the window open for another try.
            if (!SystemService.VerifyPassword(op.Id, PasswordBox.Password))
            {
                ShowError("密码不正确。");
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }
            App.CurrentUserId = op.Id;
            App.CurrentUserName = op.Username;
            App.IsAdmin = op.IsAdmin;
            // 换了操作员，权限缓存按新操作员重新读取
            PermissionService.Invalidate();
            // Setting DialogResult closes the window and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }

        /// <summary>取消：当前操作员保持不变。</summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
