/*
 * Edits one Unit in a modal form and, on save, writes the values back into that same object, then
 * closes with DialogResult true. The constructor copies the unit into the controls and picks the
 * type radio, and ApplyOpeningLabel keeps the opening-balance caption in step with that radio.
 * Save_Click checks the name and the amount before assigning anything, so a cancelled or rejected
 * save leaves the unit unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Models;

namespace AltaVo.Views.Units
{
    /// <summary>单位新增 / 修改窗口。<c>DialogResult</c> 不为 true 时调用方应丢弃传入的对象。</summary>
    public partial class UnitEditWindow : Window
    {
        /// <summary>
        /// The caller's object, edited in place; nothing is assigned to it until both checks in
        /// Save_Click pass.
        /// </summary>
        private readonly Unit _unit;

        public UnitEditWindow(Unit unit, bool isNew)
        {
            InitializeComponent();
            _unit = unit;

            Title = isNew ? "新增单位" : "修改单位";
            // Any other type value, including null on a new unit, selects the customer radio.
            if (unit.Type == "供应商")
                SupplierRadio.IsChecked = true;
            else
                CustomerRadio.IsChecked = true;

            NameBox.Text = unit.Name;
            ContactBox.Text = unit.Contact;
            PhoneBox.Text = unit.Phone;
            AddressBox.Text = unit.Address;
            OpeningReceivableBox.Text = unit.OpeningReceivable.ToString("0.00");
            RemarkBox.Text = unit.Remark;

            ApplyOpeningLabel();

            // Focus is deferred to Loaded, after the window is shown; the caret goes after the
            // existing name so typing appends to it.
            Loaded += delegate { NameBox.Focus(); NameBox.CaretIndex = NameBox.Text.Length; };
        }

        private bool IsSupplier { get { return SupplierRadio.IsChecked == true; } }

        private void UnitType_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early while the label field is still null, as when a radio event fires while
            // InitializeComponent is still building the named controls.
            if (OpeningLabel != null) ApplyOpeningLabel();
        }

        /// <summary>客户开账是应收，供应商开账是应付，标签要跟着变。</summary>
        private void ApplyOpeningLabel()
        {
            OpeningLabel.Text = IsSupplier ? "期初应付" : "期初应收";
            OpeningHint.Text  = IsSupplier ? "开账时欠供应商的货款，不填按 0 计算"
                                          : "开账时的应收款余额，不填按 0 计算";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            if (name.Length == 0)
            {
                ShowError("请填写单位名称。");
                NameBox.Focus();
                return;
            }

            double opening;
            if (!TryParseOpeningReceivable(out opening))
            {
                // The message is prefixed with the current caption, so it names payable or
                // receivable to match the radio.
                ShowError(OpeningLabel.Text + "请填写数字。");
                OpeningReceivableBox.Focus();
                return;
            }

            _unit.Type = IsSupplier ? "供应商" : "客户";
            _unit.Name = name;
            // Optional fields go through NullIfEmpty, so blank or whitespace-only input is stored
            // as null rather than as an empty string.
            _unit.Contact = NullIfEmpty(ContactBox);
            _unit.Phone = NullIfEmpty(PhoneBox);
            _unit.Address = NullIfEmpty(AddressBox);
            _unit.OpeningReceivable = opening;
            _unit.Remark = NullIfEmpty(RemarkBox);
            DialogResult = true;
        }

        /// <summary>期初往来：按客户填就是期初应收、按供应商填就是期初应付；不填按 0。</summary>
        private bool TryParseOpeningReceivable(out double value)
        {
            value = 0;
            string text = OpeningReceivableBox.Text.Trim();
            if (text.Length == 0) return true;      // 没填按 0
            double parsed;
            // Parsing uses the current culture; the result is then cut to two places, e.g.
            // "12.3456" is stored as 12.35.
            if (!double.TryParse(text, out parsed)) return false;
            value = Math.Round(parsed, 2);
            return true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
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
