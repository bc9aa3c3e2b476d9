/*
 * Edit dialog for one employee. The constructor copies the employee's fields into the text boxes.
 * Save_Click checks the name and the code, then writes the trimmed values back into the same
 * object and closes with DialogResult true. Storing the changes is left to the caller, and
 * cancelling leaves the object unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using AltaVo.Models;
using AltaVo.Services;

namespace AltaVo.Views.Employees
{
    /// <summary>新增 / 修改员工的弹出浮层。</summary>
    public partial class EmployeeEditWindow : Window
    {
        private readonly Employee _employee;

        public EmployeeEditWindow(Employee employee, bool isNew)
        {
            InitializeComponent();
            _employee = employee;
            Title = isNew ? "新增员工" : "修改员工";

            CodeBox.Text = employee.Code;
            NameBox.Text = employee.Name;
            DepartmentBox.Text = employee.Department;
            PhoneBox.Text = employee.Phone;
            RemarkBox.Text = employee.Remark;

            Loaded += (s, e) =>
            {
                NameBox.Focus();
                // Putting the caret after the existing text lets the user append to the name
                // rather than overwrite it.
                NameBox.CaretIndex = NameBox.Text.Length;
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string code = _employee.Code;              // 编号不在此处修改，仅作查重
            string name = NameBox.Text.Trim();
            if (name.Length == 0) { ShowError("请填写姓名。"); NameBox.Focus(); return; }
            // The record's own Id goes to the duplicate check along with the code.
            if (EmployeeService.CodeExists(code, _employee.Id))
            { ShowError("员工编号「" + code + "」已存在，请关闭后重新新增。"); return; }

            _employee.Name = name;
            // Blank optional fields are stored as null, not as empty strings.
            _employee.Department = NullIfEmpty(DepartmentBox);
            _employee.Phone = NullIfEmpty(PhoneBox);
            _employee.Remark = NullIfEmpty(RemarkBox);

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private static string NullIfEmpty(TextBox box)
        {
            string value = box.Text.Trim();
            return value.Length == 0 ? null : value;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
