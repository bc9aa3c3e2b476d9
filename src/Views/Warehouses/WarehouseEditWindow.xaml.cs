/*
 * Edits the passed Warehouse in place: fields are filled from it, and only a save with a non-empty
 * trimmed name writes Name, Location and Remark back and closes with true. Cancel writes nothing,
 * and storing the object is left to the caller.
 */
using System.Windows;
using AltaVo.Models;

namespace AltaVo.Views.Warehouses
{
    /// <summary>
    /// 仓库编辑对话框，对象是传进来的那一行；保存成功才用 DialogResult = true 关闭。
    /// </summary>
    public partial class WarehouseEditWindow : Window
    {
        /// <summary>
        /// The caller's object itself; it is changed only in Save_Click, after validation passes.
        /// </summary>
        private readonly Warehouse _warehouse;

        public WarehouseEditWindow(Warehouse warehouse, bool isNew)
        {
            InitializeComponent();
            _warehouse = warehouse;
            Title = isNew ? "新增仓库" : "修改仓库";

            NameBox.Text = warehouse.Name;
            LocationBox.Text = warehouse.Location;
            RemarkBox.Text = warehouse.Remark;

            // Focus is set once the window has loaded, with the caret placed after any existing
            // name.
            Loaded += (s, e) =>
            {
                NameBox.Focus();
                NameBox.CaretIndex = NameBox.Text.Length;
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = NameBox.Text.Trim();
            if (name.Length == 0)
            {
                ShowError("请填写仓库名称。");
                NameBox.Focus();
                return;
            }

            // The name is stored trimmed, so surrounding spaces never reach the caller.
            _warehouse.Name = name;
            _warehouse.Location = NullIfEmpty(LocationBox);
            _warehouse.Remark = NullIfEmpty(RemarkBox);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Trimmed blank text becomes null, so optional fields are stored as null rather than as
        /// empty strings.
        /// </summary>
        private static string NullIfEmpty(System.Windows.Controls.TextBox box)
        {
            var text = box.Text.Trim();
            return text.Length == 0 ? null : text;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
