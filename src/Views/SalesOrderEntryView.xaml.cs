/*
 * Edits one stock or trade document of the kind in Kind; ApplyKind lays out panels and columns on
 * every Loaded, and a new order is opened there only when no code has been loaded yet. Header ids
 * chosen in pickers are held in private fields, and lines in _lines, whose blank last row opens
 * the product picker. BuildOrder assembles a SalesOrder from the screen for Save and Print; Save
 * checks warehouses and, when negative stock is not allowed, FindShortage before Insert or Update.
 * CreatePrintData arranges an order by the default print template for the view's Kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AltaVo.Models;
using AltaVo.Models.Printing;
using AltaVo.Services;
using AltaVo.Views.Accounts;
using AltaVo.Views.Employees;
using AltaVo.Views.Products;
using AltaVo.Views.Shared;
using AltaVo.Views.Units;
using AltaVo.Views.Warehouses;

namespace AltaVo.Views
{
    /// <summary>销售/进货及其退货单、盘点单、调拨单、其它入库/出库单共用的录入视图。
    /// Kind 由调用方在对象初始化器里设置，所以按种类摆界面、取新单号都放到 Loaded 里做。
    /// 保存即生效：新单 Insert，已保存的单据 Update，库存由 SalesOrderService 同步调整。</summary>
    public partial class SalesOrderEntryView : UserControl
    {
        /// <summary>单据种类（默认销售单）。</summary>
        public SalesDocKind Kind { get; set; }

        /// <summary>当前单据的 id；0 表示还没保存过的新单。</summary>
        private long _id;
        /// <summary>
        /// Ids of the party, warehouse, transfer target warehouse and account, set by the pickers
        /// or a loaded order; null means not chosen.
        /// </summary>
        private long? _partyId;
        private long? _warehouseId;
        private long? _toWarehouseId;
        private long? _accountId;
        /// <summary>本单上次保存（或读入）时的仓库，修改单据时判断负库存用。</summary>
        private long? _savedWarehouseId;

        /// <summary>明细行；最后一行是空白行（序号为 0），点它弹出商品选择窗口。</summary>
        private readonly ObservableCollection<SalesOrderItem> _lines = new ObservableCollection<SalesOrderItem>();

        public SalesOrderEntryView()
        {
            InitializeComponent();
            LinesGrid.ItemsSource = _lines;
            Loaded += (s, e) =>
            {
                // ApplyKind runs on every Loaded, after the caller's initializer has set Kind.
                ApplyKind();
                // 没有读入单据（LoadOrder 已填好单据编号）时开一张新单；切换标签页再次 Loaded 时不重开
                if (string.IsNullOrEmpty(CodeBox.Text)) NewOrder();
            };
        }

        private string DocTitle => SalesOrder.DocTypeOf(Kind);

        /// <summary>销售单与销售退货单（有送货地址）。</summary>
        private bool IsSalesKind => Kind == SalesDocKind.Sale || Kind == SalesDocKind.SaleReturn;

        /// <summary>商品选择窗口的调价方式：销售按零售价，进货按进价，其余按成本均价。</summary>
        private ProductPriceMode PriceMode => IsSalesKind
            ? ProductPriceMode.Retail
            : SalesOrder.IsPurchaseKind(Kind) ? ProductPriceMode.Purchase : ProductPriceMode.Cost;

        /// <summary>仓库一项的标题（与打印的仓库字段同一套）。</summary>
        private static string WarehouseLabelOf(SalesDocKind kind) => kind switch
        {
            SalesDocKind.Stocktaking => "盘点仓库",
            SalesDocKind.Transfer => "调出仓库",
            SalesDocKind.OtherIn => "入库仓库",
            SalesDocKind.OtherOut => "出库仓库",
            SalesDocKind.Purchase or SalesDocKind.PurchaseReturn => "收货仓库",
            _ => "发货仓库",
        };

        /// <summary>调拨单的查询结果把仓库名改写成「调出 → 调入」，这里只取调出仓库。</summary>
        private static string SourceWarehouseName(SalesOrder order)
        {
            // Example: a transfer whose name reads "A → B" with ToWarehouseName "B" gives "A";
            // names without that ending, and other kinds, come back unchanged, with null read as
            // empty.
            string name = order.WarehouseName ?? string.Empty;
            string suffix = " → " + order.ToWarehouseName;
            return SalesOrder.IsTransferKind(order.Kind) && name.EndsWith(suffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - suffix.Length)
                : name;
        }

        /// <summary>按单据种类摆界面：往来单位、调入仓库、送货地址、收付款和各列的取舍。</summary>
        private void ApplyKind()
        {
            // trade marks kinds with a party, which also get money and discount fields; priced
            // excludes stocktaking and transfer, which show no price or amount.
            bool trade = !SalesOrder.HasNoParty(Kind);
            bool stocktaking = SalesOrder.IsStocktakingKind(Kind);
            bool priced = !stocktaking && !SalesOrder.IsTransferKind(Kind);
            TitleText.Text = DocTitle;
            PartyLabel.Text = SalesOrder.IsPurchaseKind(Kind) ? "供应商" : "客户";
            PaidLabel.Text = SalesOrder.IsPurchaseKind(Kind) ? "付款金额" : "收款金额";
            WarehouseLabel.Text = WarehouseLabelOf(Kind);
            PartyPanel.Visibility = trade ? Visibility.Visible : Visibility.Collapsed;
            MoneyPanel.Visibility = trade ? Visibility.Visible : Visibility.Collapsed;
            DeliveryPanel.Visibility = IsSalesKind ? Visibility.Visible : Visibility.Collapsed;
            ToWarehousePanel.Visibility = SalesOrder.IsTransferKind(Kind) ? Visibility.Visible : Visibility.Collapsed;
            QuantityColumn.Header = stocktaking ? "盘点数量" : "数量";
            BookColumn.Visibility = stocktaking ? Visibility.Visible : Visibility.Collapsed;
            DifferenceColumn.Visibility = stocktaking ? Visibility.Visible : Visibility.Collapsed;
            PriceColumn.Visibility = priced ? Visibility.Visible : Visibility.Collapsed;
            AmountColumn.Visibility = priced ? Visibility.Visible : Visibility.Collapsed;
            DiscountColumn.Visibility = trade ? Visibility.Visible : Visibility.Collapsed;
            DiscountedAmountColumn.Visibility = trade ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>开一张空白新单，单据编号按今天取下一个。</summary>
        private void NewOrder()
        {
            // The new order has Id 0 and no warehouse, so ShowOrder resets _id and
            // _savedWarehouseId with it.
            ShowOrder(new SalesOrder { Kind = Kind, Code = SalesOrderService.NextCode(DateTime.Today, Kind) }, new List<SalesOrderItem>());
        }

        /// <summary>读入一张已保存的单据（单据查询中心修改时调用）；查询结果不带明细，按 id 读出。</summary>
        public void LoadOrder(SalesOrder order)
        {
            // Kind is not read from the order here, so the view's Kind set by the caller still
            // drives layout, totals and printing.
            ShowOrder(order, SalesOrderService.GetItems(order.Id));
        }

        private void ShowOrder(SalesOrder order, List<SalesOrderItem> items)
        {
            _id = order.Id;
            _partyId = order.CustomerId;
            // _savedWarehouseId remembers the warehouse stored with the order, which FindShortage
            // compares against when the order is edited.
            _warehouseId = _savedWarehouseId = order.WarehouseId;
            _toWarehouseId = order.ToWarehouseId;
            _accountId = order.AccountId;
            CodeBox.Text = order.Code;
            // A missing or unparseable date falls back to today.
            DateBox.SelectedDate = DateTime.TryParse(order.Date, out DateTime date) ? date : DateTime.Today;
            PartyBox.Text = order.CustomerName;
            WarehouseBox.Text = SourceWarehouseName(order);
            ToWarehouseBox.Text = order.ToWarehouseName;
            HandlerBox.Text = order.Handler;
            DeliveryBox.Text = order.DeliveryAddress;
            RemarkBox.Text = order.Remark;
            AccountBox.Text = order.AccountName;
            // Discount and paid amounts are shown with two decimals, e.g. 0 as 0.00; ReadNumber
            // parses them back.
            DiscountBox.Text = order.Discount.ToString("0.00");
            PaidBox.Text = order.PaidAmount.ToString("0.00");
            SetLines(items);
        }

        private void SetLines(IEnumerable<SalesOrderItem> items)
        {
            _lines.Clear();
            foreach (SalesOrderItem item in items) AddLine(item);
            // A fresh blank row ends the list; it is left out of numbering and dropped by
            // BuildOrder.
            _lines.Add(new SalesOrderItem());
            Renumber();
        }

        /// <summary>把一行加在空白行之前，并跟着它的改动刷新合计。</summary>
        private void AddLine(SalesOrderItem line)
        {
            line.PropertyChanged += Line_PropertyChanged;
            // Inserts at index Count - 1, just before the last row: with two lines and the blank
            // row, the new line goes to index 2. An empty list takes it at index 0.
            _lines.Insert(Math.Max(0, _lines.Count - 1), line);
        }

        /// <summary>
        /// Every property change on a line, such as a quantity or price edit, recomputes the
        /// totals.
        /// </summary>
        private void Line_PropertyChanged(object sender, PropertyChangedEventArgs e) => UpdateTotals();

        private void Renumber()
        {
            // Stops one short of the end so the blank last row keeps RowNo 0.
            for (int i = 0; i < _lines.Count - 1; i++) _lines[i].RowNo = i + 1;
            UpdateTotals();
        }

        private void UpdateTotals()
        {
            double quantity = _lines.Sum(l => l.Quantity);
            double amount = _lines.Sum(l => l.DiscountedAmount);
            // Stocktaking and transfer documents show only the quantity total; others also show
            // the discounted amount in N2 form.
            bool priced = !SalesOrder.IsStocktakingKind(Kind) && !SalesOrder.IsTransferKind(Kind);
            TotalText.Text = priced ? $"合计：数量 {quantity:0.###}，金额 {amount:N2}" : $"合计：数量 {quantity:0.###}";
        }

        /// <summary>按界面内容拼出要保存/打印的单据（不含空白行）。</summary>
        private SalesOrder BuildOrder()
        {
            // Commits a cell still in edit so its value is on the line before it is read.
            LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Items keeps only lines with a product, which drops the blank row; Discount and
            // PaidAmount read as 0 when empty or not numeric.
            var order = new SalesOrder
            {
                Kind = Kind,
                Id = _id,
                Code = CodeBox.Text,
                Date = (DateBox.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                CustomerId = _partyId,
                CustomerName = PartyBox.Text,
                WarehouseId = _warehouseId,
                WarehouseName = WarehouseBox.Text,
                ToWarehouseId = _toWarehouseId,
                ToWarehouseName = ToWarehouseBox.Text,
                Handler = HandlerBox.Text,
                DeliveryAddress = DeliveryBox.Text,
                AccountId = _accountId,
                AccountName = AccountBox.Text,
                Discount = ReadNumber(DiscountBox),
                PaidAmount = ReadNumber(PaidBox),
                Remark = RemarkBox.Text,
                Items = _lines.Where(l => l.ProductId != null).ToList()
            };
            // Totals are rounded, so a float sum such as 0.1 + 0.2 is stored as 0.3 and amounts to
            // cents.
            order.TotalQuantity = Math.Round(order.Items.Sum(l => l.Quantity), 3);
            order.TotalAmount = Math.Round(order.Items.Sum(l => l.DiscountedAmount), 2);
            return order;
        }

        /// <summary>空或非数字按 0。</summary>
        private static double ReadNumber(TextBox box) =>
            double.TryParse((box.Text ?? string.Empty).Trim(), out double value) ? value : 0d;

        #region 单据头选择

        private void PickParty_Click(object sender, RoutedEventArgs e)
        {
            // Purchase kinds pick a supplier, all others a customer.
            var picker = new UnitPickerWindow
            {
                UnitType = SalesOrder.IsPurchaseKind(Kind) ? Unit.TypeSupplier : Unit.TypeCustomer,
                Owner = Window.GetWindow(this)
            };
            if (picker.ShowDialog() != true) return;
            _partyId = picker.SelectedUnit.Id;
            PartyBox.Text = picker.SelectedUnit.Name;
        }

        private void PickWarehouse_Click(object sender, RoutedEventArgs e)
        {
            Warehouse warehouse = PickWarehouse();
            // Cancelling, or picking the warehouse already set, changes nothing, so stocktaking
            // lines are not rebuilt for the same warehouse.
            if (warehouse == null || warehouse.Id == _warehouseId) return;
            _warehouseId = warehouse.Id;
            WarehouseBox.Text = warehouse.Name;
            if (!SalesOrder.IsStocktakingKind(Kind)) return;
            // 盘点单：还没有明细时列出该仓库所有有库存的商品，盘点数量先填账面数量；已有明细时改取新仓库的账面数量
            if (_lines.Count == 1)
            {
                // Only the blank row is present, so the list is replaced by the warehouse's stock
                // query, with book and counted quantity both set to the stock and price to cost.
                SetLines(InventoryService.Query(null, _warehouseId, true).Select(p => new SalesOrderItem
                {
                    ProductId = p.ProductId, ProductCode = p.Code, ProductName = p.Name, Spec = p.Spec, Model = p.Model,
                    Origin = p.Origin, Barcode = p.Barcode, UnitName = p.Unit, Price = p.CostPrice,
                    BookQuantity = p.Quantity, Quantity = p.Quantity
                }));
                return;
            }
            // Otherwise existing lines keep their counted quantity and only take the new
            // warehouse's book quantity; a product missing from that warehouse gets 0.
            Dictionary<long, double> stock = InventoryService.GetQuantities(_warehouseId);
            foreach (SalesOrderItem line in _lines.Where(l => l.ProductId != null))
            {
                stock.TryGetValue(line.ProductId.Value, out double book);
                line.BookQuantity = book;
            }
        }

        private void PickToWarehouse_Click(object sender, RoutedEventArgs e)
        {
            Warehouse warehouse = PickWarehouse();
            if (warehouse == null) return;
            // Picking the target does not touch lines or book quantities; Save rejects a target
            // equal to the source.
            _toWarehouseId = warehouse.Id;
            ToWarehouseBox.Text = warehouse.Name;
        }

        private Warehouse PickWarehouse()
        {
            var picker = new WarehousePickerWindow { Owner = Window.GetWindow(this) };
            return picker.ShowDialog() == true ? picker.SelectedWarehouse : null;
        }

        private void PickHandler_Click(object sender, RoutedEventArgs e)
        {
            var picker = new EmployeePickerWindow { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() == true) HandlerBox.Text = picker.SelectedEmployee.Name;
        }

        private void PickAccount_Click(object sender, RoutedEventArgs e)
        {
            var picker = new AccountPickerWindow { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true) return;
            _accountId = picker.SelectedAccount.Id;
            AccountBox.Text = picker.SelectedAccount.Name;
        }

        #endregion

        #region 明细

        /// <summary>点空白行的任一格，或已有行的商品编码/名称格，弹出商品选择窗口。</summary>
        private void LinesGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to the first DataGridCell; the loop ends at the
            // first node that is not a Visual, such as null above the root.
            for (var node = e.OriginalSource as DependencyObject; node is Visual; node = VisualTreeHelper.GetParent(node))
            {
                if (!(node is DataGridCell cell)) continue;
                // Only the first cell found decides: a blank row opens the picker from any column,
                // a filled row only from the code or name column.
                if (cell.DataContext is SalesOrderItem line
                    && (line.ProductId == null || cell.Column == CodeColumn || cell.Column == NameColumn))
                    PickProducts(line);
                return;
            }
        }

        /// <summary>在空白行上选的商品都加成新行；在已有行上选时第一个商品换掉这一行，其余加在后面。</summary>
        private void PickProducts(SalesOrderItem target)
        {
            // The picker gets the current warehouse id and the price mode from PriceMode.
            var picker = new ProductPickerWindow(_warehouseId, PriceMode) { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true) return;
            // On a filled row the first pick overwrites that row; replace then turns false, so
            // later picks become new lines with quantity 1 inserted before the blank row.
            bool replace = target.ProductId != null;
            foreach (ProductPickRow row in picker.SelectedProducts)
            {
                SalesOrderItem line = replace ? target : new SalesOrderItem { Quantity = 1 };
                line.ProductId = row.Id;
                line.ProductCode = row.Code;
                line.ProductName = row.Name;
                line.Spec = row.Spec;
                line.Model = row.Model;
                line.Origin = row.Origin;
                line.Barcode = row.Barcode;
                line.UnitName = row.Unit;
                // The line price is the product's retail, purchase or cost price, following
                // PriceMode.
                line.Price = PriceMode == ProductPriceMode.Retail ? row.PriceRetail
                    : PriceMode == ProductPriceMode.Purchase ? row.PricePurchase : row.CostPrice;
                // 盘点单：账面数量取所选仓库的库存，盘点数量先填账面数量
                if (SalesOrder.IsStocktakingKind(Kind)) line.BookQuantity = line.Quantity = row.Stock;
                // A replaced row already sits in _lines and keeps its handler, so only new lines
                // go through AddLine.
                if (!replace) AddLine(line);
                replace = false;
            }
            Renumber();
        }

        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selection or when the blank row is selected, so the blank
            // row stays last.
            if (!(LinesGrid.SelectedItem is SalesOrderItem line) || line.ProductId == null) return;
            // The handler is removed so the dropped line no longer refreshes totals.
            line.PropertyChanged -= Line_PropertyChanged;
            _lines.Remove(line);
            Renumber();
        }

        #endregion

        #region 新增 / 保存 / 删除 / 打印

        /// <summary>
        /// Opens a new order at once; unsaved changes are dropped without a prompt.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e) => NewOrder();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SalesOrder order = BuildOrder();
            // Checks run in order: source warehouse, transfer target and its difference from the
            // source, then stock shortage; the first failure stops the save.
            if (order.WarehouseId == null) { Warn("请选择" + WarehouseLabelOf(Kind) + "。"); return; }
            if (SalesOrder.IsTransferKind(Kind))
            {
                if (order.ToWarehouseId == null) { Warn("请选择调入仓库。"); return; }
                if (order.ToWarehouseId == order.WarehouseId) { Warn("调出仓库和调入仓库不能相同。"); return; }
            }
            string shortName = FindShortage(order);
            if (shortName != null) { Warn($"「{shortName}」库存不足，系统配置不允许负库存，不能保存。"); return; }
            try
            {
                if (_id == 0) SalesOrderService.Insert(order);
                else SalesOrderService.Update(order);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // 记下新单的 id，再点保存就是修改这张单，不会重复新增
            _id = order.Id;
            // The saved warehouse is remembered so a later edit adds this order's old quantities
            // back to the right warehouse in FindShortage.
            _savedWarehouseId = order.WarehouseId;
            Warn($"{DocTitle}「{order.Code}」已保存。");
        }

        /// <summary>系统配置不允许负库存时，出库的单据（销售、进货退货、其它出库，调拨的调出仓库）不能让仓库里的商品少于零：
        /// 返回第一个库存不够的商品名，够则返回 null。</summary>
        private string FindShortage(SalesOrder order)
        {
            // Only kinds whose stock sign is negative, plus transfers, can run short; the setting
            // defaults to true, so negative stock is allowed when it is not set.
            bool takesOut = SalesOrder.InventorySignOf(Kind) < 0 || SalesOrder.IsTransferKind(Kind);
            if (!takesOut || SettingsService.GetBool(SystemService.KeyAllowNegative, true)) return null;
            Dictionary<long, double> stock = InventoryService.GetQuantities(order.WarehouseId);
            // 修改已保存的单据：本单原先从同一仓库出的数量先算回库存
            if (_id > 0 && _savedWarehouseId == order.WarehouseId)
            {
                // The stored lines are added back only when the warehouse has not changed, since
                // they were taken from that same warehouse.
                foreach (SalesOrderItem old in SalesOrderService.GetItems(_id).Where(l => l.ProductId != null))
                {
                    stock.TryGetValue(old.ProductId.Value, out double held);
                    stock[old.ProductId.Value] = held + old.Quantity;
                }
            }
            // Lines are subtracted cumulatively, so two lines of one product count together: stock
            // 5 with lines of 3 and 3 leaves -1 on the second, which returns that product's name.
            foreach (SalesOrderItem line in order.Items)
            {
                stock.TryGetValue(line.ProductId.Value, out double held);
                stock[line.ProductId.Value] = held - line.Quantity;
                // The small tolerance keeps rounding error in double sums from being reported as a
                // shortage.
                if (held - line.Quantity < -0.0000001) return line.ProductName;
            }
            return null;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // An order never saved has _id 0 and cannot be deleted.
            if (_id == 0) { Warn($"本{DocTitle}还没有保存。"); return; }
            if (MessageBox.Show($"确定要删除{DocTitle}「{CodeBox.Text}」吗？", "删除确认",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            try { SalesOrderService.Delete(_id); }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // After deletion the view starts a fresh order instead of closing.
            NewOrder();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Prints whatever is on screen without the save checks, including an unsaved order.
            new PrintPreviewWindow(CreatePrintData(BuildOrder())) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        #endregion

        #region 打印数据

        /// <summary>按本视图的单据种类把单据排成打印数据（单据头、明细列、合计、单据尾，同 PrintSampleData 的一套键）。
        /// 单据查询中心打印时视图没有显示过，单据来自查询结果、不带明细，按 id 读出。</summary>
        public PrintData CreatePrintData(SalesOrder order)
        {
            if (order == null) return null;
            // The template key and labels follow the view's Kind, not order.Kind, so the caller
            // must set Kind to match the order.
            string docKey = "Sales." + Kind;
            bool purchase = SalesOrder.IsPurchaseKind(Kind);
            bool trade = !SalesOrder.HasNoParty(Kind);
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Orders from the query center have no items but an Id, so their lines are loaded; an
            // unsaved order with no lines prints none.
            List<SalesOrderItem> items = order.Items.Count == 0 && order.Id > 0 ? SalesOrderService.GetItems(order.Id) : order.Items;
            // 往来单位的电话与累计应收（应付）
            Unit party = trade && order.CustomerId != null
                ? UnitService.Query(null, purchase ? Unit.TypeSupplier : Unit.TypeCustomer).Find(u => u.Id == order.CustomerId)
                : null;
            // party above stays null for non-trade kinds, for an order with no party, or for an id
            // not found among units of that type; Phone and TotalReceivable are then empty.
            PrintTemplate template = PrintTemplateService.GetDefault(docKey);
            var data = new PrintData { DocKey = docKey, Title = DocTitle, Remark = order.Remark };

            // 单据头
            foreach (PrintFieldSetting setting in template.Header)
            {
                // Only keys present in the template header are added, in the template's order;
                // unknown keys map to null and are skipped.
                string[] field = setting.Key switch
                {
                    "DocCode" => new[] { "单据编号", order.Code },
                    "DocDate" => new[] { "单据日期", order.Date },
                    "Party" => new[] { purchase ? "供货单位" : "购买单位", order.CustomerName },
                    "Handler" => new[] { "经手人", order.Handler },
                    "DeliveryAddress" => new[] { "送货地址", order.DeliveryAddress },
                    "Phone" => new[] { "电话", party?.Phone },
                    "Warehouse" => new[] { WarehouseLabelOf(Kind), SourceWarehouseName(order) },
                    "ToWarehouse" => new[] { "调入仓库", order.ToWarehouseName },
                    "Remark" => new[] { "备注", order.Remark },
                    _ => null,
                };
                if (field != null) data.Header.Add(new PrintField { Key = setting.Key, Label = field[0], Value = field[1] });
            }

            // 明细列头 + 每行按列键取值
            foreach (PrintColumnSetting setting in template.Columns)
                data.Columns.Add(new PrintColumnData { Key = setting.Key, Header = PrintTemplateService.ColumnHeaderOf(setting.Key) });
            for (int i = 0; i < items.Count; i++)
            {
                SalesOrderItem it = items[i];
                var row = new Dictionary<string, string>();
                foreach (PrintColumnData column in data.Columns)
                {
                    // Each row holds a value for every template column, and unknown keys get an
                    // empty string. Quantity and TakeQuantity share the counted quantity, and
                    // Difference carries a sign, e.g. 2.5 as +2.5, -1 as -1, 0 as 0.
                    row[column.Key] = column.Key switch
                    {
                        "No" => (i + 1).ToString(inv),
                        "ProductCode" => it.ProductCode,
                        "ProductName" => it.ProductName,
                        "Spec" => it.Spec,
                        "Model" => it.Model,
                        "Origin" => it.Origin,
                        "Barcode" => it.Barcode,
                        "UnitName" => it.UnitName,
                        "Quantity" or "TakeQuantity" => it.Quantity.ToString("0.###", inv),
                        "Price" => it.Price.ToString("0.00", inv),
                        "Amount" => it.Amount.ToString("0.00", inv),
                        "Discount" => it.Discount.ToString("0.###", inv),
                        "DiscountedPrice" => it.DiscountedPrice.ToString("0.00", inv),
                        "DiscountedAmount" => it.DiscountedAmount.ToString("0.00", inv),
                        "BookQuantity" => it.BookQuantity.ToString("0.###", inv),
                        "Difference" => it.Difference.ToString("+0.###;-0.###;0", inv),
                        "ItemRemark" => it.Remark,
                        _ => string.Empty,
                    };
                }
                data.Rows.Add(row);
            }

            // 合计行
            data.Totals.Add(new PrintField { Key = "Quantity", Value = items.Sum(l => l.Quantity).ToString("0.###", inv) });
            // All three totals are added for every kind, summed from the items as invariant text.
            data.Totals.Add(new PrintField { Key = "Amount", Value = items.Sum(l => l.Amount).ToString("0.00", inv) });
            data.Totals.Add(new PrintField { Key = "DiscountedAmount", Value = items.Sum(l => l.DiscountedAmount).ToString("0.00", inv) });

            // 单据尾：销售/进货及其退货单有收付款、账户、优惠、应收应付与签字
            if (trade)
            {
                // Labels switch between purchase and sale wording by Kind.
                data.Footer.Add(new PrintField { Key = "Paid", Label = purchase ? "付款金额" : "收款金额", Value = order.PaidAmount.ToString("0.00", inv) });
                data.Footer.Add(new PrintField { Key = "Account", Label = purchase ? "付款账户" : "收款账户", Value = order.AccountName });
                data.Footer.Add(new PrintField { Key = "Discount", Label = "优惠金额", Value = order.Discount.ToString("0.00", inv) });
                // This order's receivable is SettleAmount minus PaidAmount, e.g. 500 and 300 give
                // 200.00; the running total comes from the party and is empty when party is null.
                data.Footer.Add(new PrintField { Key = "DocReceivable", Label = purchase ? "本单应付" : "本单应收",
                    Value = (order.SettleAmount - order.PaidAmount).ToString("0.00", inv) });
                data.Footer.Add(new PrintField { Key = "TotalReceivable", Label = purchase ? "累计应付" : "累计应收",
                    Value = party?.Receivable.ToString("0.00", inv) });
                // The signature field has an empty value, leaving a blank to sign on the printout.
                data.Footer.Add(new PrintField { Key = "Signature", Label = purchase ? "供应商签字" : "客户签字", Value = string.Empty });
            }
            // The handler closes every footer, trade or not.
            data.Footer.Add(new PrintField { Key = "Handler", Label = "经手人", Value = order.Handler });
            return data;
        }

        #endregion

        private void Warn(string message) =>
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
