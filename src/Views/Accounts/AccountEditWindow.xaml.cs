/*
 * Shows a modal dialog that edits one Account in place. The constructor copies the account's type,
 * name, balance and remark into the controls. Save_Click checks the inputs, writes them back and
 * closes with DialogResult true. Cancel closes with false and leaves the account as it was,
 * because nothing is written to it before Save.
 */
using System.Windows;
using System.Windows.Controls;
using AltaVo.Models;

namespace AltaVo.Views.Accounts
{
    /// <summary>
    /// 账户编辑窗口（新增 / 修改共用）。
    /// </summary>
    public partial class AccountEditWindow : Window
    {
        private readonly Account _account;

        public AccountEditWindow(Account account, bool isNew)
        {
            InitializeComponent();
            _account = account;

            Title = isNew ? "新增账户" : "修改账户";

            // 账户类型的中文显示值等于库里存的值，不需要换算
            switch (account.Type)
            {
                case "微信":   WechatRadio.IsChecked = true;  break;
                case "支付宝": AlipayRadio.IsChecked = true;  break;
                case "银行":   BankRadio.IsChecked = true;    break;
                case "其他":   OtherRadio.IsChecked = true;   break;
                // Any type not matched above, including "现金", selects the cash option. On save
                // ReadType then returns "现金", so an unrecognised stored type is replaced by it.
                default:      CashRadio.IsChecked = true;    break;
            }
            NameBox.Text = account.Name;
            // Shown with two fixed decimals, e.g. 12.5 appears as "12.50".
            BalanceBox.Text = account.Balance.ToString("0.00");
            RemarkBox.Text = account.Remark;

            Loaded += (s, e) =>
            {
                // Runs once the window is shown, so focus can actually land; the caret goes to the
                // end of the existing name.
                NameBox.Focus();
                NameBox.CaretIndex = NameBox.Text.Length;
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            if (name.Length == 0)
            {
                ShowError("请填写账户名称。");
                NameBox.Focus();
                return;
            }

            double balance;
            // On a bad number TryReadBalance has already shown the error and focused the box, so
            // this just stops without touching the account.
            if (!TryReadBalance(out balance))
                return;

            // 名称必填，期初余额可空（按 0 计）。
            _account.Name = name;
            _account.Type = ReadType();
            _account.Balance = balance;
            _account.Remark = NullIfEmpty(RemarkBox);

            // Setting DialogResult closes the modal window and makes the caller's ShowDialog
            // return true.
            DialogResult = true;
        }

        private string ReadType()
        {
            if (WechatRadio.IsChecked == true) return "微信";
            if (AlipayRadio.IsChecked == true) return "支付宝";
            if (BankRadio.IsChecked == true) return "银行";
            if (OtherRadio.IsChecked == true) return "其他";
            return "现金";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private bool TryReadBalance(out double balance)
        {
            string text = BalanceBox.Text.Trim();
            if (text.Length == 0)
            {
                balance = 0;
                return true;
            }
            // Parses with the current culture's number format; blank input has already been taken
            // as 0 above.
            if (double.TryParse(text, out balance))
                return true;

            ShowError("期初余额请填写数字。");
            BalanceBox.Focus();
            BalanceBox.SelectAll();
            return false;
        }

        private static string NullIfEmpty(TextBox box)
        {
            string text = box.Text.Trim();
            return text.Length == 0 ? null : text;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
