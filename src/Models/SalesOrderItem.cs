/*
 * Editable detail line that raises change notifications so bound grid cells refresh. Quantity,
 * BookQuantity, Price and Discount are stored values. Amount, DiscountedPrice, DiscountedAmount
 * and Difference are computed from the backing fields, so each setter also announces every derived
 * value that depends on it. Amount can also be written: doing so back-solves Price from the
 * current Quantity, or sets Quantity to 1 when Quantity is zero.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AltaVo.Models
{
    public class SalesOrderItem : INotifyPropertyChanged
    {
        private long? _productId;
        private string _productName;
        private string _productCode;
        private string _spec;
        private string _model;
        private string _origin;
        private string _barcode;
        private string _unitName;
        private double _quantity;
        private double _bookQuantity;   // 账面数量（盘点等场景），与实际数量 Quantity 相对
        private double _price;
        private string _remark;
        private int _rowNo;

        /// <summary>
        /// Id raises no PropertyChanged, so changing it does not refresh bindings that read it.
        /// </summary>
        public long Id { get; set; }

        public int RowNo
        {
            get => _rowNo;
            set
            {
                // The equality check skips notification when the value is unchanged. Every
                // notifying setter and SetText use the same guard.
                if (_rowNo == value) return;
                _rowNo = value;
                OnPropertyChanged(nameof(RowNo));
            }
        }

        public string Remark
        {
            get => _remark;
            set
            {
                if (_remark == value) return;
                _remark = value;
                OnPropertyChanged(nameof(Remark));
            }
        }

        public long? ProductId
        {
            get => _productId;
            set
            {
                if (_productId == value) return;
                _productId = value;
                OnPropertyChanged(nameof(ProductId));
            }
        }

        public string ProductName
        {
            get => _productName;
            set
            {
                if (_productName == value) return;
                _productName = value;
                OnPropertyChanged(nameof(ProductName));
            }
        }

        public string ProductCode
        {
            get => _productCode;
            set
            {
                if (_productCode == value) return;
                _productCode = value;
                OnPropertyChanged(nameof(ProductCode));
            }
        }

        public string UnitName
        {
            get => _unitName;
            set
            {
                if (_unitName == value) return;
                _unitName = value;
                OnPropertyChanged(nameof(UnitName));
            }
        }

        public string Spec
        {
            get => _spec;
            set => SetText(ref _spec, value, nameof(Spec));
        }

        public string Model
        {
            get => _model;
            set => SetText(ref _model, value, nameof(Model));
        }

        public string Origin
        {
            get => _origin;
            set => SetText(ref _origin, value, nameof(Origin));
        }

        public string Barcode
        {
            get => _barcode;
            set => SetText(ref _barcode, value, nameof(Barcode));
        }

        public double Quantity
        {
            get => _quantity;
            set
            {
                // Amount, DiscountedAmount and Difference depend on quantity, so all three are
                // announced. DiscountedPrice does not depend on quantity and is left out.
                if (_quantity.Equals(value)) return;
                _quantity = value;
                OnPropertyChanged(nameof(Quantity));
                OnPropertyChanged(nameof(Amount));
                OnPropertyChanged(nameof(DiscountedAmount));
                OnPropertyChanged(nameof(Difference));
            }
        }

        /// <summary>账面数量（盘点单据使用）</summary>
        public double BookQuantity
        {
            get => _bookQuantity;
            set
            {
                if (_bookQuantity.Equals(value)) return;
                _bookQuantity = value;
                OnPropertyChanged(nameof(BookQuantity));
                OnPropertyChanged(nameof(Difference));
            }
        }

        /// <summary>盘点差异 = 实际数量 - 账面数量（只读派生，不入库）</summary>
        public double Difference => Math.Round(_quantity - _bookQuantity, 3);

        public double Price
        {
            get => _price;
            set
            {
                // Price feeds Amount, DiscountedPrice and DiscountedAmount, but it does not affect
                // Difference.
                if (_price.Equals(value)) return;
                _price = value;
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(Amount));
                OnPropertyChanged(nameof(DiscountedPrice));
                OnPropertyChanged(nameof(DiscountedAmount));
            }
        }

        /// <summary>
        /// Starts at 1, meaning no discount, so a new item's discounted values equal its full-price
        /// values.
        /// </summary>
        private double _discount = 1;

        /// <summary>单项折扣率（1 = 无折扣；0.8 = 八折）。小于等于 0 时视为 1。</summary>
        public double Discount
        {
            get => _discount;
            set
            {
                // Zero or negative input becomes 1 before the equality check, so setting 0 on an
                // item whose discount is already 1 raises nothing. For example, a discount of 0.8
                // on a price of 10 gives a DiscountedPrice of 8.
                double discount = value > 0 ? value : 1;
                if (_discount.Equals(discount)) return;
                _discount = discount;
                OnPropertyChanged(nameof(Discount));
                OnPropertyChanged(nameof(DiscountedPrice));
                OnPropertyChanged(nameof(DiscountedAmount));
            }
        }

        /// <summary>折后（成交）单价 = Price × Discount（只读派生）</summary>
        public double DiscountedPrice => Math.Round(_price * _discount, 4);

        /// <summary>折后金额 = Quantity × Price × Discount（只读派生）</summary>
        public double DiscountedAmount => Math.Round(_quantity * _price * _discount, 2);

        public double Amount
        {
            // The getter returns Quantity × Price rounded to 2 decimals and ignores Discount.
            get => Math.Round(_quantity * _price, 2);
            set
            {
                double amount = Math.Round(value, 2);
                // Zero quantity cannot be divided into, so a positive amount becomes Quantity 1 at
                // that price (for example, 25 gives Quantity 1 and Price 25). A zero or negative
                // amount returns early and changes nothing.
                if (Math.Abs(_quantity) < 0.0000001)
                {
                    if (amount <= 0) return;
                    _quantity = 1;
                    OnPropertyChanged(nameof(Quantity));
                    OnPropertyChanged(nameof(Difference));
                    _price = amount;
                    OnPropertyChanged(nameof(Price));
                }
                else
                {
                    // Price is back-solved to 4 decimals. For example, an amount of 10 over
                    // quantity 3 gives 3.3333, which reads back as Amount 10.00. If the result
                    // equals the current price, nothing is raised.
                    double price = Math.Round(amount / _quantity, 4);
                    if (_price.Equals(price)) return;
                    _price = price;
                    OnPropertyChanged(nameof(Price));
                }
                // Both branches change Price, so Amount and the two discounted values are
                // announced after either branch.
                OnPropertyChanged(nameof(Amount));
                OnPropertyChanged(nameof(DiscountedPrice));
                OnPropertyChanged(nameof(DiscountedAmount));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared guard-assign-notify helper used by Spec, Model, Origin and Barcode.
        /// </summary>
        private void SetText(ref string field, string value, string name)
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged(string name)
        {
            // The null-conditional call makes notification a no-op when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
