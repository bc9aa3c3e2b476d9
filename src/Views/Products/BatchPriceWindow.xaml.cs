/*
 * Collects the settings for a batch price change: whether it covers every queried product or only
 * the selected ones, which of the three price kinds to change, how to change them, and by what
 * number. The constructor puts the counts into the scope labels and fills the mode list with items
 * whose Tag strings drive both the hint text and the final mode. Confirm_Click checks the input in
 * order and stops at the first problem. Only when every check passes does it copy the control
 * state into the read-only public properties and set DialogResult to true, so callers should read
 * them only after a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Services;

namespace AltaVo.Views.Products
{
    public partial class BatchPriceWindow : Window
    {
        /// <summary>为真：作用于当前查询出来的全部商品；为假：只作用于用户选中的商品。</summary>
        public bool ApplyToAll { get; private set; }

        /// <summary>以下三项是用户勾选要调整的价别，可按价别分别调。至少勾选一个。</summary>
        public bool AdjustRetail { get; private set; }
        public bool AdjustWholesale { get; private set; }
        public bool AdjustPurchase { get; private set; }

        public ProductService.PriceAdjustMode Mode { get; private set; }
        public double Value { get; private set; }

        /// <summary>
        /// The two counts are used only for the radio labels; a selectedCount of zero or less
        /// disables the selected-only option.
        /// </summary>
        public BatchPriceWindow(int totalCount, int selectedCount)
        {
            InitializeComponent();

            AllRadio.Content = $"全部商品（当前查询结果 {totalCount} 个）";
            if (selectedCount > 0)
            {
                SelectedRadio.Content = $"仅选中商品（已选 {selectedCount} 个）";
            }
            else
            {
                SelectedRadio.Content = "仅选中商品（请先在列表里选中）";
                SelectedRadio.IsEnabled = false;
            }

            ModeCombo.Items.Add(new ComboBoxItem { Content = "按百分比增减", Tag = "percent" });
            ModeCombo.Items.Add(new ComboBoxItem { Content = "按金额增减", Tag = "amount" });
            ModeCombo.Items.Add(new ComboBoxItem { Content = "直接设为新价", Tag = "set" });
            // Index 0 makes percent the starting mode, which matches the fallback in SelectedMode.
            ModeCombo.SelectedIndex = 0;

            Loaded += (s, e) => ValueBox.Focus();
        }

        private void Mode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while ValueTip is still null, so the handler does nothing until the
            // tip text block exists.
            if (ValueTip == null) return;
            string mode = SelectedMode();
            ValueTip.Text = mode == "amount" ? "正数上调、负数下调，例如 2 表示每件加 2 元。"
                          : mode == "set" ? "所有被调价的商品都统一设为这个新价。"
                          : "正数上调、负数下调，例如 10 表示上浮 10%。";
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so a null state counts as unchecked here as well.
            if (RetailCheck.IsChecked != true
                && WholesaleCheck.IsChecked != true
                && PurchaseCheck.IsChecked != true)
            {
                ShowError("请至少勾选一个要调价的价别。");
                return;
            }

            string text = ValueBox.Text.Trim();
            if (text.Length == 0)
            {
                ShowError("请填写调价数值。");
                ValueBox.Focus();
                return;
            }
            if (!double.TryParse(text, out double value))
            {
                ShowError("调价数值请填写数字。");
                ValueBox.Focus();
                ValueBox.SelectAll();
                return;
            }

            string mode = SelectedMode();
            // Only the set mode rejects negatives; in percent mode -10 lowers prices by 10%, and
            // in amount mode -2 takes 2 off each item.
            if (mode == "set" && value < 0)
            {
                ShowError("新价不能为负数。");
                ValueBox.Focus();
                ValueBox.SelectAll();
                return;
            }

            // ApplyToAll false means the change applies only to the selected products.
            ApplyToAll = AllRadio.IsChecked == true;
            AdjustRetail = RetailCheck.IsChecked == true;
            AdjustWholesale = WholesaleCheck.IsChecked == true;
            AdjustPurchase = PurchaseCheck.IsChecked == true;
            // Any tag other than amount or set maps to Percent.
            Mode = mode == "amount" ? ProductService.PriceAdjustMode.Amount
                 : mode == "set" ? ProductService.PriceAdjustMode.Set
                 : ProductService.PriceAdjustMode.Percent;
            Value = value;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private string SelectedMode()
        {
            // Falls back to "percent" when nothing is selected or the item has no Tag.
            return ModeCombo.SelectedItem is ComboBoxItem item && item.Tag != null
                ? (string)item.Tag : "percent";
        }

        private void ShowError(string message)
        {
            // Nothing here hides ErrorText again, so the latest message stays shown until another
            // one replaces it.
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
