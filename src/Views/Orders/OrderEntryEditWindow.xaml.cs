/*
 * Edits one order line in a dialog: the constructor copies the passed-in entry into the input
 * boxes, and the total follows quantity × unit price until the user types into the total box,
 * after which it is left alone. Two flags share that state: _totalAutoFilling marks the window's
 * own writes to the total box, and _totalDirty records a hand edit. On save, every number is
 * checked first, and only then are all fields written back to the entry and DialogResult set to
 * true. Cancel and failed checks leave the entry untouched.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Models;

namespace AltaVo.Views.Orders
{
    /// <summary>单条订单编辑：新增或修改一行订单，点“保存”时把输入写回传入的订单对象。</summary>
    public partial class OrderEntryEditWindow : Window
    {
        /// <summary>
        /// The caller's object. It is changed only in Save_Click, after every check has passed.
        /// </summary>
        private readonly OrderEntry _entry;
        /// <summary>
        /// Set once the user has typed into the total box, and never cleared again. From then on,
        /// quantity or price changes no longer overwrite the total.
        /// </summary>
        private bool _totalDirty;
        /// <summary>正在由数量×单价自动回填“总价”时为 true——
        /// 这时总价的变化不算手工改动，不然每次回填都会把总价锁死、之后再也不会自动回填。</summary>
        private bool _totalAutoFilling;

        public OrderEntryEditWindow(OrderEntry entry, bool isNew)
        {
            InitializeComponent();
            _entry = entry;
            Title = isNew ? "新增订单" : "修改订单";

            MaterialCodeBox.Text = entry.MaterialCode;
            QuoteCodeBox.Text = entry.QuoteCode;
            MaterialDescBox.Text = entry.MaterialDesc;
            UnitBox.Text = entry.Unit;
            // Quantity shows up to three decimals with trailing zeros dropped (2.500 shows as
            // "2.5"). Prices show exactly two decimals.
            QuantityBox.Text = entry.Quantity.ToString("0.###");
            PriceBox.Text = entry.Price.ToString("0.00");
            TotalBox.Text = entry.Total.ToString("0.00");
            ApplicantBox.Text = entry.Applicant;
            DepartmentBox.Text = entry.Department;
            RemarkBox.Text = entry.Remark;
            Remark2Box.Text = entry.Remark2;
            DateTime quoteStart;
            // The stored date string is parsed with the current culture. If it is empty or cannot
            // be parsed, the date picker is left unselected.
            if (!string.IsNullOrEmpty(entry.QuoteStartDate)
                && DateTime.TryParse(entry.QuoteStartDate, CultureInfo.CurrentCulture,
                    DateTimeStyles.None, out quoteStart))
            {
                QuoteStartDateBox.SelectedDate = quoteStart;
            }

            // Focus is set after Loaded, and the caret goes to the end of the material code.
            Loaded += (s, e) =>
            {
                MaterialCodeBox.Focus();
                MaterialCodeBox.CaretIndex = MaterialCodeBox.Text.Length;
            };
        }

        private void QuantityPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Once the total has been edited by hand, it is never recomputed.
            if (_totalDirty)
            {
                return;
            }
            double quantity;
            // While the user is typing, a blank, non-numeric or negative value counts as 0, so the
            // total shows 0.00 instead of an error. Real validation happens only in Save_Click.
            if (!double.TryParse(QuantityBox.Text.Trim(), out quantity) || quantity < 0)
            {
                quantity = 0;
            }
            double unitPrice;
            if (!double.TryParse(PriceBox.Text.Trim(), out unitPrice) || unitPrice < 0)
            {
                unitPrice = 0;
            }
            // Setting the flag around the write lets TotalBox_TextChanged tell this write apart
            // from a hand edit. For example, 3 × 1.999 = 5.997 is rounded to 2 decimals and shows
            // "6.00".
            _totalAutoFilling = true;
            TotalBox.Text = Math.Round(quantity * unitPrice, 2).ToString("0.00");
            _totalAutoFilling = false;
        }

        private void TotalBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 只有人手工改的才算“总价已被手工接管”——否则每次联动回填就把总价自己锁死了。
            if (!_totalAutoFilling)
            {
                _totalDirty = true;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string materialCode = MaterialCodeBox.Text.Trim();
            if (materialCode.Length == 0)
            {
                ShowError("请填写物料编码。");
                MaterialCodeBox.Focus();
                return;
            }
            double quantity;
            double unitPrice;
            double total;
            // The checks short-circuit, so only the first bad field is reported and focused. Later
            // fields are not read until it is corrected.
            if (!TryReadNumber(QuantityBox, "采购数量", out quantity)
                || !TryReadNumber(PriceBox, "单价", out unitPrice)
                || !TryReadNumber(TotalBox, "总价", out total))
            {
                return;
            }

            _entry.MaterialCode = materialCode;
            _entry.QuoteCode = NullIfEmpty(QuoteCodeBox);
            _entry.MaterialDesc = NullIfEmpty(MaterialDescBox);
            // 未选日期时存空值
            _entry.QuoteStartDate = QuoteStartDateBox.SelectedDate.HasValue
                ? QuoteStartDateBox.SelectedDate.Value.ToString(@"yyyy-MM-dd")
                : null;
            _entry.Unit = NullIfEmpty(UnitBox);
            _entry.Quantity = quantity;
            _entry.Price = unitPrice;
            _entry.Total = total;
            _entry.Applicant = NullIfEmpty(ApplicantBox);
            _entry.Department = NullIfEmpty(DepartmentBox);
            _entry.Remark = NullIfEmpty(RemarkBox);
            _entry.Remark2 = NullIfEmpty(Remark2Box);
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// A blank box is accepted as 0. Any non-numeric or negative text shows the labelled error,
        /// focuses the box and selects its text so it can be retyped.
        /// </summary>
        private bool TryReadNumber(TextBox box, string label, out double value)
        {
            string text = box.Text.Trim();
            if (text.Length == 0)
            {
                value = 0;
                return true;
            }
            if (double.TryParse(text, out value) && value >= 0)
            {
                return true;
            }
            ShowError(label + "请填写不小于 0 的数字。");
            box.Focus();
            box.SelectAll();
            return false;
        }

        /// <summary>
        /// Text fields are trimmed, and blank ones are stored as null rather than as empty strings.
        /// </summary>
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
