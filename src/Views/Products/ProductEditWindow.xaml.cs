/*
 * Edits the product object it is given, either a new one or an existing one. The constructor
 * copies the product into the text boxes and loads the warehouse list. For an existing product it
 * also fetches per-warehouse stock and shows the opening quantity and opening warehouse as
 * read-only, while for a new product those two fields stay editable. Save_Click checks the name,
 * the unit, the three prices, the opening stock (new products only) and code uniqueness in that
 * order, stopping at the first failure. It writes the results back into the same Product instance
 * and sets DialogResult to true, so the caller sees the changes on the object it passed in.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Models;
using AltaVo.Services;

namespace AltaVo.Views.Products
{
    /// <summary>商品新增 / 修改窗口 —— 商品名称、计量单位为必填项目。</summary>
    public partial class ProductEditWindow : Window
    {
        /// <summary>
        /// A gray border brush for the read-only opening box, created once and shared by every
        /// window.
        /// </summary>
        private static readonly System.Windows.Media.Brush ReadOnlyBorder =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xE5, 0xE5, 0xE5));

        private readonly Product _product;
        private readonly bool _isNew;

        /// <summary>各仓库现存量（仓库 Id → 数量）—— 修改商品时在窗口载入时取出，
        /// 用来在缺少期初记录时推断期初仓库与期初数量。</summary>
        private Dictionary<long, double> _stock = new Dictionary<long, double>();

        /// <summary>
        /// isNew sets the title, decides whether stock is fetched, and decides whether the opening
        /// fields stay editable.
        /// </summary>
        public ProductEditWindow(Product product, bool isNew)
        {
            InitializeComponent();
            _product = product;
            _isNew = isNew;
            Title = isNew ? "新增商品" : "修改商品";

            CodeBox.Text = product.Code;
            NameBox.Text = product.Name;
            SpecBox.Text = product.Spec;
            ModelBox.Text = product.Model;
            OriginBox.Text = product.Origin;
            UnitBox.Text = product.Unit;
            // Prices are shown with two decimals, for example 12.5 displays as "12.50".
            RetailBox.Text = product.PriceRetail.ToString("0.00");
            WholesaleBox.Text = product.PriceWholesale.ToString("0.00");
            PurchaseBox.Text = product.PricePurchase.ToString("0.00");
            BarcodeBox.Text = product.Barcode;
            RemarkBox.Text = product.Remark;

            if (!isNew)
            {
                // New products keep the empty dictionary, so ShowOpeningReadOnly never sees their
                // stock.
                _stock = InventoryService.GetQuantitiesOfProduct(product.Id);
            }
            // Warehouses must be loaded before ShowOpeningReadOnly runs, because SelectWarehouse
            // searches the combo items.
            LoadWarehouses();

            if (isNew)
            {
                // The Loaded handler below runs later and moves focus to NameBox anyway.
                OpeningBox.Focus();
            }
            else
            {
                ShowOpeningReadOnly();
            }
            Loaded += (s, e) =>
            {
                NameBox.Focus();
                // Puts the caret after the existing name instead of at the start.
                NameBox.CaretIndex = NameBox.Text.Length;
            };
        }

        /// <summary>加载仓库列表 —— 期初库存必须落进某个仓库。</summary>
        private void LoadWarehouses()
        {
            // Each item's Tag holds the warehouse Id as a long, which SelectWarehouse and
            // TryReadOpening read back with a long pattern.
            foreach (Warehouse warehouse in WarehouseService.Query(null))
            {
                OpeningWarehouseCombo.Items.Add(new ComboBoxItem
                {
                    Content = warehouse.Name,
                    Tag = warehouse.Id
                });
            }
        }

        /// <summary>按仓库 Id 选中仓库下拉框里对应的项；null 或找不到时选中第一项。</summary>
        private void SelectWarehouse(long? warehouseId)
        {
            int index = 0;
            if (warehouseId.HasValue)
            {
                // Linear search; if no item matches, index stays 0 and the first warehouse is
                // selected.
                for (int i = 0; i < OpeningWarehouseCombo.Items.Count; i++)
                {
                    if (OpeningWarehouseCombo.Items[i] is ComboBoxItem item
                        && item.Tag is long id
                        && id == warehouseId.Value)
                    {
                        index = i;
                        break;
                    }
                }
            }
            // 一个仓库都没有时什么都不选（保持下拉框为空）
            if (OpeningWarehouseCombo.Items.Count > 0)
            {
                OpeningWarehouseCombo.SelectedIndex = index;
            }
        }

        /// <summary>
        /// 修改商品时把「期初库存」「期初仓库」显示成只读。
        /// 优先取商品行上原有记录到的期初仓库与期初数量；期初数量为 null 时，
        /// 就从现存量明细里推断（各仓库里量的绝对值最大的那个，量正负都接受）。
        /// </summary>
        private void ShowOpeningReadOnly()
        {
            double quantity;
            // The stored warehouse is kept only when OpeningQuantity has a value; otherwise both
            // values are inferred together.
            long? warehouseId = _product.OpeningWarehouseId;
            if (_product.OpeningQuantity.HasValue)
            {
                quantity = _product.OpeningQuantity.Value;
            }
            else
            {
                quantity = 0;
                warehouseId = null;
                foreach (KeyValuePair<long, double> pair in _stock)
                {
                    // The first pair always wins, and later pairs replace it only on a strictly
                    // larger absolute value; with stock {1: 3, 2: -8, 5: 0}, warehouse 1 with 3 is
                    // replaced by warehouse 2 with -8, and 0 changes nothing. Empty stock leaves
                    // quantity 0 and no warehouse.
                    if (!warehouseId.HasValue || System.Math.Abs(pair.Value) > System.Math.Abs(quantity))
                    {
                        warehouseId = pair.Key;
                        quantity = pair.Value;
                    }
                }
            }
            SelectWarehouse(warehouseId);
            // Shows up to three decimals, so 2.5 displays as "2.5" and 3 as "3".
            OpeningBox.Text = quantity.ToString("0.###");
            OpeningBox.IsReadOnly = true;
            OpeningBox.IsTabStop = false;
            OpeningBox.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88));
            OpeningBox.BorderBrush = ReadOnlyBorder;
            OpeningBox.ToolTip = "期初库存在新建商品时登记，之后不可修改。";
            OpeningWarehouseCombo.IsEnabled = false;
            OpeningWarehouseCombo.ToolTip = "期初仓库在新建商品时登记，之后不可修改。";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            if (name.Length == 0)
            {
                ShowError("请填写商品名称。");
                NameBox.Focus();
                return;
            }
            string unit = UnitBox.Text.Trim();
            if (unit.Length == 0)
            {
                ShowError("请填写计量单位。");
                UnitBox.Focus();
                return;
            }
            if (!TryReadPrice(RetailBox, "零售价", out double retail)
                || !TryReadPrice(WholesaleBox, "批发价", out double wholesale)
                || !TryReadPrice(PurchaseBox, "进价", out double purchase))
            {
                return;
            }
            // Existing products skip this step and keep their stored opening values untouched.
            if (_isNew && !TryReadOpening())
            {
                return;
            }
            // Checks the code the product already carries, since CodeBox text is never read back.
            // TryReadOpening has already written the opening fields at this point, even if this
            // check fails.
            if (ProductService.CodeExists(_product.Code, _product.Id))
            {
                ShowError($"商品编码「{_product.Code}」已存在，请关闭后重新新增。");
                return;
            }

            // Fields are written only after every check passes; blank optional text is stored as
            // null.
            _product.Name = name;
            _product.Spec = NullIfEmpty(SpecBox);
            _product.Model = NullIfEmpty(ModelBox);
            _product.Origin = NullIfEmpty(OriginBox);
            _product.Unit = unit;
            _product.PriceRetail = retail;
            _product.PriceWholesale = wholesale;
            _product.PricePurchase = purchase;
            _product.Barcode = NullIfEmpty(BarcodeBox);
            _product.Remark = NullIfEmpty(RemarkBox);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// 新建商品时读取「期初库存」「期初仓库」两个字段：
        /// 期初库存留空按 0（与读取价格一致）处理；非空时必须是不小于 0 的数字。
        /// 期初库存为正时必须选中期初仓库 —— 否则这个字段就落不到任何一行台帐上。
        /// </summary>
        private bool TryReadOpening()
        {
            // A blank box leaves the quantity at 0.
            double quantity = 0;
            string raw = OpeningBox.Text.Trim();
            if (raw.Length > 0)
            {
                if (!double.TryParse(raw, out quantity) || quantity < 0)
                {
                    ShowError("期初库存请填写不小于 0 的数字。");
                    OpeningBox.Focus();
                    OpeningBox.SelectAll();
                    return false;
                }
            }

            ComboBoxItem chosen = OpeningWarehouseCombo.SelectedItem as ComboBoxItem;
            // No selection, or a Tag that is not a long, gives 0, which counts as no warehouse.
            long warehouseId = chosen?.Tag is long id ? id : 0L;
            // A quantity of 0 is accepted without a warehouse; only a positive quantity requires
            // one.
            if (quantity > 0 && warehouseId == 0)
            {
                ShowError("请先在「仓库信息」里建立仓库，再选择期初库存所属的期初仓库。");
                return false;
            }

            _product.OpeningQuantity = quantity;
            // A warehouse Id of 0 is stored as null.
            _product.OpeningWarehouseId = warehouseId > 0 ? (long?)warehouseId : null;
            return true;
        }

        /// <summary>价格留空 = 0；填了非数字或负数则报错并把焦点还给这个框。</summary>
        private bool TryReadPrice(TextBox box, string label, out double value)
        {
            string raw = box.Text.Trim();
            if (raw.Length == 0)
            {
                value = 0;
                return true;
            }
            // A negative value such as "-1" is rejected even though it parses.
            if (!double.TryParse(raw, out value) || value < 0)
            {
                ShowError($"{label}请填写不小于 0 的数字。");
                box.Focus();
                box.SelectAll();
                return false;
            }
            return true;
        }

        private static string NullIfEmpty(TextBox box)
        {
            string text = box.Text.Trim();
            // Whitespace-only input is stored as null too, because of the Trim.
            return text.Length == 0 ? null : text;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
