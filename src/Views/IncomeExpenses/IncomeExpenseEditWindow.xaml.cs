/*
 * Edits an IncomeExpenseItem in place in a dialog. The constructor copies the item's type, name
 * and remark into the controls. Save_Click checks the trimmed name, writes the values back into
 * the same object and sets DialogResult to true. Cancel_Click only sets it to false, so a
 * cancelled edit leaves the passed item untouched.
 */
using System;
using System.Windows;
using AltaVo.Models;

namespace AltaVo.Views.IncomeExpenses
{
    /// <summary>「新增收支项目」/「修改收支项目」弹窗窗口。</summary>
    public partial class IncomeExpenseEditWindow : Window
    {
        private readonly IncomeExpenseItem _item;

        public IncomeExpenseEditWindow(IncomeExpenseItem item, bool isNew)
        {
            InitializeComponent();
            _item = item;

            Title = isNew ? "新增收支项目" : "修改收支项目";

            // Any type other than "支出", including null or an empty string, opens with the income
            // option checked.
            if (item.Type == "支出")
                ExpenseRadio.IsChecked = true;
            else
                IncomeRadio.IsChecked = true;
            NameBox.Text = item.Name;
            RemarkBox.Text = item.Remark;

            // Focus is set in Loaded because the box is not yet in a shown window during the
            // constructor; the caret is put after any existing name.
            Loaded += (s, e) => { NameBox.Focus(); NameBox.CaretIndex = NameBox.Text.Length; };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            if (name.Length == 0)
            {
                ShowError("请填写项目名称。");
                NameBox.Focus();
                return;
            }

            _item.Name = name;
            _item.Type = ExpenseRadio.IsChecked == true ? "支出" : "收入";
            // A blank or whitespace-only remark is stored as null, not as an empty string.
            _item.Remark = NullIfEmpty(RemarkBox);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static string NullIfEmpty(System.Windows.Controls.TextBox box)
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
