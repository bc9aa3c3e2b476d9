/*
 * Lists sales, purchase, stock and money documents in one grid whose columns, rows and status line
 * follow the type combo box. The combo's selected index is the only shared state: index 0 (or
 * none) merges every kind, 1 to 8 pick sales-side kinds and 9 to 13 pick money kinds. A type
 * change runs ApplyColumnLayout and then Reload, while search edits and Refresh only run Reload.
 * The add, edit, delete and print handlers branch on the same three cases, and in the merged case
 * they use the kind stored in the selected DocListRow rather than the combo.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaVo.Helpers;
using AltaVo.Models;
using AltaVo.Models.Printing;
using AltaVo.Services;
using AltaVo.Views.Money;
using AltaVo.Views.Shared;

namespace AltaVo.Views.Sales
{
    /// <summary>销售/采购/库存单据与往来款单的列表。
    /// 类型框首项「全部」把各类销售、采购、库存单据与往来款单合并到一张表里。
    /// 工具栏里的「新增 / 修改 / 删除 / 打印」跟随当前选中的类型——在哪个类型下操作，就是哪张单。
    /// 销售/采购共用同一种列布局，往来单位列标题改写为客户或供应商；往来款单按类型显示往来单位、已收款/已付款、优惠等列，没有「数量」列。</summary>
    public partial class SalesOrderListView : UserControl
    {
        /// <summary>类型框里从这一项起是往来款单。</summary>
        private const int FirstMoneyIndex = 9;

        /// <summary>「全部」下要合并铺开的单据种类。</summary>
        private static readonly SalesDocKind[] AllOrderKinds = new[]
        {
            SalesDocKind.Sale, SalesDocKind.SaleReturn, SalesDocKind.Purchase, SalesDocKind.PurchaseReturn,
            SalesDocKind.Stocktaking, SalesDocKind.Transfer, SalesDocKind.OtherIn, SalesDocKind.OtherOut,
        };
        /// <summary>
        /// These five money kinds are queried in ReloadAll after AllOrderKinds, and together the
        /// two arrays give 13 queries per reload. The final row order comes from the sort in
        /// ReloadAll, not from the order of these arrays.
        /// </summary>
        private static readonly MoneyDocKind[] AllMoneyKinds = new[]
        {
            MoneyDocKind.Receipt, MoneyDocKind.Payment, MoneyDocKind.Income, MoneyDocKind.Expense, MoneyDocKind.Transfer,
        };

        /// <summary>
        /// Kind maps combo indices 2 to 8 explicitly, and every other index falls back to Sale, so
        /// a money index such as 9 reads as Sale and the merged index 0 does too. MoneyKind
        /// likewise falls back to Receipt for index 9 and below. The derived flags IsStocktaking,
        /// IsTransfer, IsOther and ShowPartyColumn test !IsMoneyDoc first so the Sale fallback does
        /// not reach money layouts.
        /// </summary>
        public SalesOrderListView()
        {
            InitializeComponent();
            // Reload returns early until IsLoaded is true, so this handler runs the first real
            // query. The layout is applied again here because a selection change during XAML
            // loading may have reached ApplyColumnLayout while its column fields were still null.
            Loaded += (_, _) => { ApplyColumnLayout(); Reload(); };
        }

        /// <summary>当前是不是「全部」——这时候列布局和单据读写都不读类型，改为按行里的种类来处理。</summary>
        private bool IsAll => TypeCombo.SelectedIndex <= 0;

        /// <summary>类型框选中了哪种销售单据（只读取数据时用）。</summary>
        private SalesDocKind Kind => TypeCombo.SelectedIndex switch
        {
            2 => SalesDocKind.SaleReturn,
            3 => SalesDocKind.Purchase,
            4 => SalesDocKind.PurchaseReturn,
            5 => SalesDocKind.Stocktaking,
            6 => SalesDocKind.Transfer,
            7 => SalesDocKind.OtherIn,
            8 => SalesDocKind.OtherOut,
            _ => SalesDocKind.Sale,
        };

        /// <summary>类型框选中的是不是往来款单。</summary>
        private bool IsMoneyDoc => TypeCombo.SelectedIndex >= FirstMoneyIndex;

        /// <summary>类型框选中了哪种往来款单据（只读取数据时用）。</summary>
        private MoneyDocKind MoneyKind => TypeCombo.SelectedIndex switch
        {
            10 => MoneyDocKind.Payment,
            11 => MoneyDocKind.Income,
            12 => MoneyDocKind.Expense,
            13 => MoneyDocKind.Transfer,
            _ => MoneyDocKind.Receipt,
        };

        /// <summary>当前类型的标题，用于提示与删除确认（「全部」时是占位词）。</summary>
        private string DocTitle => IsAll
            ? "单据"
            : IsMoneyDoc ? MoneyDoc.DocTypeOf(MoneyKind) : SalesOrder.DocTypeOf(Kind);

        /// <summary>盘点单：不显示金额、优惠、结算金额列，仓库列显示为盘点仓库。</summary>
        private bool IsStocktaking => !IsMoneyDoc && SalesOrder.IsStocktakingKind(Kind);

        /// <summary>调货单：在两个仓库之间移动商品，不显示金额列，仓库列改写为「调出 → 调入」。</summary>
        private bool IsTransfer => !IsMoneyDoc && SalesOrder.IsTransferKind(Kind);

        /// <summary>其他入库/出库单。</summary>
        private bool IsOther => !IsMoneyDoc && SalesOrder.IsOtherKind(Kind);

        /// <summary>销售/库存单据下往来单位列要不要出现。</summary>
        private bool ShowPartyColumn => !IsMoneyDoc && !SalesOrder.HasNoParty(Kind);

        /// <summary>金额列要不要出现——盘点单和调货单不记金额。</summary>
        private bool ShowAmountColumn => !IsStocktaking && !IsTransfer;

        /// <summary>状态栏只报张数、不报金额合计的单据：盘点单和调货单。</summary>
        private bool ReportOnlyCount => IsStocktaking || IsTransfer;

        /// <summary>往来单位那一项当前类型显示成什么标题（销售/采购共用一种单据布局）。</summary>
        private string PartyColumnName => SalesOrder.IsPurchaseKind(Kind) ? "供应商" : "客户";

        /// <summary>仓库那一项当前类型显示成什么标题（盘点单显示盘点仓库，调货单显示成调出 → 调入，其他入库/出库单显示入库/出库仓库）。</summary>
        private string WarehouseColumnName => IsStocktaking
            ? "盘点仓库"
            : IsTransfer ? "调出 → 调入"
            : Kind == SalesDocKind.OtherIn ? "入库仓库"
            : Kind == SalesDocKind.OtherOut ? "出库仓库"
            : SalesOrder.IsPurchaseKind(Kind) ? "收货仓库" : "发货仓库";

        /// <summary>删除确认里的库存说明，按当前类型取。</summary>
        private string DeleteInventoryTip => DeleteInventoryTipOf(Kind);

        /// <summary>按单据种类说明删除后库存如何变化（「全部」下按行的种类取）。</summary>
        private static string DeleteInventoryTipOf(SalesDocKind kind) => SalesOrder.IsStocktakingKind(kind)
            ? "删除后本单的盈亏会从库存中撤销（库存回到盘点前的数量）。"
            : SalesOrder.IsTransferKind(kind)
                ? "删除后本单商品会调回原仓库。"
                : SalesOrder.InventorySignOf(kind) < 0 ? "删除后本单商品会退回库存。" : "删除后本单商品会从库存中扣减。";

        /// <summary>
        /// This handler can fire during InitializeComponent. Both called methods guard against that
        /// stage, ApplyColumnLayout through its null check and Reload through IsLoaded.
        /// </summary>
        private void DocType_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyColumnLayout();
            Reload();
        }

        /// <summary>按当前单据类型摆好列表的列——销售单据的往来单位改写为客户/供应商，仓库列按类型改写；往来款单的往来单位列按类型取舍。
        /// 选「全部」时往来单位/仓库成了通用标题，金额列为「金额合计」，已收款列收起，并多出一项「类型」。
        /// 往来款单有优惠时显示「优惠」与「结算金额」两列，否则显示「已收款/已付款」列；往来款单没有仓库和「数量」列。</summary>
        private void ApplyColumnLayout()
        {
            // Named column fields can still be null when the selection-change event fires during
            // XAML loading. The Loaded handler lays the columns out again later.
            if (PartyColumn == null) return;
            // The type column is shown only in the merged view, where rows of different kinds
            // share the grid.
            TypeColumn.Visibility = IsAll ? Visibility.Visible : Visibility.Collapsed;
            if (IsAll)
            {
                PartyColumn.Header = "客户/往来单位"; PartyColumn.Visibility = Visibility.Visible;
                WarehouseColumn.Header = "仓库"; WarehouseColumn.Visibility = Visibility.Visible;
                QuantityColumn.Visibility = Visibility.Visible;
                AmountColumn.Header = "金额合计"; AmountColumn.Visibility = Visibility.Visible;
                // The merged view hides the paid column but keeps discount and settle visible,
                // because every DocListRow carries Discount and SettleAmount whatever its source.
                ReceivedColumn.Visibility = Visibility.Collapsed;
                DiscountColumn.Visibility = Visibility.Visible;
                SettleColumn.Visibility = Visibility.Visible;
                return;
            }
            if (IsMoneyDoc)
            {
                // For a money kind without a party, the party header is still set but the column
                // collapses.
                bool hasParty = MoneyDoc.HasParty(MoneyKind);
                PartyColumn.Header = MoneyDoc.PartyFieldName(MoneyKind);
                PartyColumn.Visibility = hasParty ? Visibility.Visible : Visibility.Collapsed;
                WarehouseColumn.Visibility = Visibility.Collapsed; QuantityColumn.Visibility = Visibility.Collapsed;
                AmountColumn.Header = MoneyAmountHeader; AmountColumn.Visibility = Visibility.Visible;
                ReceivedColumn.Header = MoneyDoc.PaidFieldName(MoneyKind);
                // The paid column and the discount/settle pair are mutually exclusive. A kind with
                // a discount shows discount and settle amount, and a kind without one shows the
                // paid amount.
                bool hasDiscount = MoneyDoc.HasDiscount(MoneyKind);
                ReceivedColumn.Visibility = hasDiscount ? Visibility.Collapsed : Visibility.Visible;
                DiscountColumn.Visibility = hasDiscount ? Visibility.Visible : Visibility.Collapsed;
                SettleColumn.Visibility = hasDiscount ? Visibility.Visible : Visibility.Collapsed;
                return;
            }
            // Sales-side headers depend on the kind. For example, a purchase shows the supplier
            // title and the receiving-warehouse title, while a transfer shows the out → in
            // warehouse title.
            PartyColumn.Header = PartyColumnName; WarehouseColumn.Header = WarehouseColumnName;
            WarehouseColumn.Visibility = Visibility.Visible; QuantityColumn.Visibility = Visibility.Visible;
            AmountColumn.Header = "金额合计";
            PartyColumn.Visibility = ShowPartyColumn ? Visibility.Visible : Visibility.Collapsed;
            AmountColumn.Visibility = ShowAmountColumn ? Visibility.Visible : Visibility.Collapsed;
            ReceivedColumn.Visibility = Visibility.Collapsed;
            // Discount and settle columns need an amount column and are also dropped for other
            // in/out documents. As a result, other in/out shows only the amount, while stocktaking
            // and transfer show neither amount nor discount.
            bool moneyCols = ShowAmountColumn && !SalesOrder.IsOtherKind(Kind);
            DiscountColumn.Visibility = moneyCols ? Visibility.Visible : Visibility.Collapsed;
            SettleColumn.Visibility = moneyCols ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>往来款单金额列的表头，按往来款种类取。</summary>
        private string MoneyAmountHeader => MoneyKind switch
        {
            MoneyDocKind.Payment => "付款合计",
            MoneyDocKind.Income => "收入合计",
            MoneyDocKind.Expense => "支出合计",
            MoneyDocKind.Transfer => "转账合计",
            _ => "收款合计",
        };

        private void Reload()
        {
            // 类型框在界面加载过程中就会触发变化事件，此时部分控件的字段可能仍为 null，
            // 重新查询等「已加载」之后再做即可——Loaded 里还会按当前类型摆一遍列。
            if (!IsLoaded) return;
            // The three branches match the three layouts in ApplyColumnLayout: merged, money kind
            // and sales kind.
            if (IsAll) { ReloadAll(); return; }
            if (IsMoneyDoc)
            {
                var docs = MoneyDocService.Query(SearchBox.Text, MoneyKind);
                // The grid gets a list with a total row appended, but the loop below sums the
                // original query list, so the total row never enters the status sum. The status
                // line sums PaidAmount, a different field from the TotalAmount shown in the total
                // row.
                Grid.ItemsSource = BuildMoneyDisplayRows(docs);
                double sum = 0;
                foreach (var d in docs) sum += d.PaidAmount;
                StatusText.Text = $"共 {docs.Count} 张{DocTitle}，{MoneyDoc.PaidFieldName(MoneyKind)}合计 {sum:N2}";
                return;
            }
            var orders = SalesOrderService.Query(SearchBox.Text, Kind);
            Grid.ItemsSource = BuildOrderDisplayRows(orders);
            // Stocktaking and transfer have no amount column, so their status line reports only
            // the count.
            if (ReportOnlyCount) { StatusText.Text = $"共 {orders.Count} 张{DocTitle}"; return; }
            double total = 0;
            foreach (var o in orders) total += o.TotalAmount;
            StatusText.Text = $"共 {orders.Count} 张{DocTitle}，金额合计 {total:N2}";
        }

        /// <summary>「全部」下的查询——八种销售/采购/库存单据与五种往来款单各查一遍再拼成一张表，显示「类型」列，末尾垫一行合计。</summary>
        private void ReloadAll()
        {
            // Each of the 13 kinds is queried with the same search text, so in the merged view the
            // filter applies to every kind.
            var rows = new List<DocListRow>();
            foreach (var kind in AllOrderKinds)
                foreach (var order in SalesOrderService.Query(SearchBox.Text, kind))
                    rows.Add(DocListRow.FromOrder(order, kind));
            foreach (var kind in AllMoneyKinds)
                foreach (var document in MoneyDocService.Query(SearchBox.Text, kind))
                    rows.Add(DocListRow.FromMoney(document, kind));
            // 按日期、编号倒序排列
            rows.Sort((a, b) => string.CompareOrdinal(b.SortKey, a.SortKey));
            // The sort runs before this point. SortKey is Date, then "|", then Code, compared
            // ordinally with b before a, so rows run from the highest date text down, and equal
            // dates order by code descending. The order follows the text of Date, not a parsed
            // date.
            double quantity = 0, amount = 0, discount = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                // Row numbers are written after sorting, so they follow display order.
                rows[i].RowNo = (i + 1).ToString();
                quantity += rows[i].TotalQuantity;
                amount += rows[i].TotalAmount;
                discount += rows[i].Discount;
            }
            // count is taken before the total row is appended, so the status line reports
            // documents rather than grid rows.
            int count = rows.Count;
            // The total row is added only when there is data. Its settle amount is the summed
            // amount minus the summed discount, not a sum of the rows' SettleAmount values.
            // Example: amounts 100 and 30 with discounts 5 and 0 give a total of 130, a discount
            // of 5 and a settle amount of 125. Quantity is rounded to three places and money to
            // two.
            if (count > 0) rows.Add(new DocListRow { IsTotal = true, RowNo = "合计", TotalQuantity = Math.Round(quantity, 3), TotalAmount = Math.Round(amount, 2), Discount = Math.Round(discount, 2), SettleAmount = Math.Round(amount - discount, 2) });
            Grid.ItemsSource = rows;
            // The status line formats the unrounded amount sum with N2.
            StatusText.Text = $"共 {count} 张单据，金额合计 {amount:N2}";
        }

        /// <summary>「全部」下当前选中的单据行；没有选中或选中的是合计行时提示并返回 null。</summary>
        private DocListRow? SelectedAllRow(string action)
        {
            // The total row is also a DocListRow, so it is rejected here along with an empty
            // selection. Callers stop when this returns null.
            if (Grid.SelectedItem is not DocListRow row || row.IsTotal)
            { Warn($"请先选中要{action}的单据。"); return null; }
            return row;
        }

        /// <summary>给单据编上序号，并在数据行之后垫一行「合计」（数量、金额、优惠）。</summary>
        private static List<SalesOrder> BuildOrderDisplayRows(List<SalesOrder> orders)
        {
            // An empty list is returned as is, without a total row. Otherwise row numbers are
            // written onto the SalesOrder objects themselves before they are added to a new list
            // with room for the total row.
            if (orders.Count == 0) return orders;
            double quantity = 0, amount = 0, discount = 0;
            var rows = new List<SalesOrder>(orders.Count + 1);
            for (int i = 0; i < orders.Count; i++) { orders[i].RowNo = (i + 1).ToString(); rows.Add(orders[i]); quantity += orders[i].TotalQuantity; amount += orders[i].TotalAmount; discount += orders[i].Discount; }
            // The total row is a bare SalesOrder flagged IsTotal. The edit, delete and print
            // handlers each reject it through that flag.
            rows.Add(new SalesOrder { IsTotal = true, RowNo = "合计", TotalQuantity = Math.Round(quantity, 3), TotalAmount = Math.Round(amount, 2), Discount = Math.Round(discount, 2) });
            return rows;
        }

        /// <summary>往来款单的合计垫行——款项单没有数量，只合计金额与优惠。</summary>
        private static List<MoneyDocument> BuildMoneyDisplayRows(List<MoneyDocument> documents)
        {
            // Follows the same shape as BuildOrderDisplayRows, and an empty list likewise gets no
            // total row.
            if (documents.Count == 0) return documents;
            double amount = 0, discount = 0;
            var rows = new List<MoneyDocument>(documents.Count + 1);
            for (int i = 0; i < documents.Count; i++) { documents[i].RowNo = (i + 1).ToString(); rows.Add(documents[i]); amount += documents[i].TotalAmount; discount += documents[i].Discount; }
            // Unlike the sales total row, no quantity is summed here.
            rows.Add(new MoneyDocument { IsTotal = true, RowNo = "合计", TotalAmount = Math.Round(amount, 2), Discount = Math.Round(discount, 2) });
            return rows;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // 「全部」下不知道要新建哪种单据，需先在类型框选定种类
            if (IsAll) { Warn("请先在上方下拉框选择要新增的单据类型。"); return; }
            // DocTitle is the current kind's document type name, handed to UIHelper.OpenFunction
            // to pick what opens.
            UIHelper.OpenFunction(DocTitle);
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (IsAll)
            {
                // 合并铺开时按行的种类打开对应的录入视图（往来款单用款项单视图）
                if (SelectedAllRow("修改") is not { } row) return;
                // Money rows are fetched again by Id through MoneyDocService before editing. Order
                // rows hand the SalesOrder from the query straight to the entry view.
                if (row.IsMoney)
                {
                    var mv = new MoneyDocEntryView();
                    mv.LoadDocument(MoneyDocService.GetDocument(row.Money!.Id));
                    UIHelper.OpenView($"修改{row.TypeName} {row.Code}", mv);
                    return;
                }
                // The entry view's Kind comes from the row, because the combo's Kind reads Sale in
                // the merged view.
                var view = new SalesOrderEntryView { Kind = row.OrderKind };
                view.LoadOrder(row.Order!);
                UIHelper.OpenView($"修改{row.TypeName} {row.Code}", view);
                return;
            }
            if (IsMoneyDoc)
            {
                // The total row is a MoneyDocument as well, so IsTotal is checked alongside the
                // type test.
                if (Grid.SelectedItem is not MoneyDocument document || document.IsTotal) { Warn($"请先选中要修改的{DocTitle}。"); return; }
                var moneyView = new MoneyDocEntryView();
                moneyView.LoadDocument(MoneyDocService.GetDocument(document.Id));
                UIHelper.OpenView($"修改{DocTitle} {document.Code}", moneyView);
                return;
            }
            if (Grid.SelectedItem is not SalesOrder order || order.IsTotal) { Warn($"请先选中要修改的{DocTitle}。"); return; }
            // The sales entry view gets the combo's Kind and the grid's own SalesOrder object, not
            // a refetched copy.
            var salesView = new SalesOrderEntryView { Kind = Kind };
            salesView.LoadOrder(order);
            UIHelper.OpenView($"修改{DocTitle} {order.Code}", salesView);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (IsAll)
            {
                // 往来款单走往来款单的删除，库存单据按行自己的种类给出库存说明后删除
                if (SelectedAllRow("删除") is not { } row) return;
                // Money rows get no inventory note. Order rows get the note for their own kind: a
                // kind whose inventory sign is negative says the goods return to stock, any other
                // sign says they are deducted, and stocktaking and transfer have their own
                // wording.
                string tipAll = row.IsMoney ? string.Empty : "\n" + DeleteInventoryTipOf(row.OrderKind);
                if (MessageBox.Show($"确定要删除{row.TypeName}「{row.Code}」吗？{tipAll}", "删除确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                // On an exception the message is shown and the method returns before Reload,
                // leaving the grid as it was.
                try { if (row.IsMoney) MoneyDocService.Delete(row.Money!.Id); else SalesOrderService.Delete(row.Order!.Id); }
                catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                // Reload queries the merged list again, so numbering and the total row are rebuilt
                // without the deleted document.
                Reload();
                return;
            }
            if (IsMoneyDoc)
            {
                if (Grid.SelectedItem is not MoneyDocument document || document.IsTotal) { Warn($"请先选中要删除的{DocTitle}。"); return; }
                if (MessageBox.Show($"确定要删除{DocTitle}「{document.Code}」吗？", "删除确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                try { MoneyDocService.Delete(document.Id); }
                catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                Reload();
                return;
            }
            if (Grid.SelectedItem is not SalesOrder order || order.IsTotal) { Warn($"请先选中要删除的{DocTitle}。"); return; }
            // DeleteInventoryTip is derived from the combo's Kind, not from the selected order.
            if (MessageBox.Show($"确定要删除{DocTitle}「{order.Code}」吗？\n{DeleteInventoryTip}",
                    "删除确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            try { SalesOrderService.Delete(order.Id); }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // A successful delete reloads, which recomputes the total row and the status sum.
            Reload();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (IsAll)
            {
                // 往来款单用款项单视图排版，其余按单据种类用单据视图排版
                if (SelectedAllRow("打印") is not { } row) return;
                // Printing builds PrintData through a new entry view used only for layout. For
                // money rows the document is first fetched again by Id.
                if (row.IsMoney)
                {
                    var mv = new MoneyDocEntryView();
                    ShowPrintPreview(mv.CreatePrintData(MoneyDocService.GetDocument(row.Money!.Id)));
                    return;
                }
                var view = new SalesOrderEntryView { Kind = row.OrderKind };
                // The row's stored kind decides which document layout the sales entry view prints.
                ShowPrintPreview(view.CreatePrintData(row.Order!));
                return;
            }
            if (IsMoneyDoc)
            {
                if (Grid.SelectedItem is not MoneyDocument document || document.IsTotal) { Warn($"请先选中要打印的{DocTitle}。"); return; }
                // 往来款单的打印排版复用它自己的录入视图
                var moneyView = new MoneyDocEntryView();
                // As in editing, the money document is fetched by Id rather than printed from the
                // grid row.
                ShowPrintPreview(moneyView.CreatePrintData(MoneyDocService.GetDocument(document.Id)));
                return;
            }
            if (Grid.SelectedItem is not SalesOrder order || order.IsTotal) { Warn($"请先选中要打印的{DocTitle}。"); return; }
            // 打印排版复用录入单据的视图
            var salesView = new SalesOrderEntryView { Kind = Kind };
            ShowPrintPreview(salesView.CreatePrintData(order));
        }

        /// <summary>弹出打印预览窗口。</summary>
        private void ShowPrintPreview(PrintData data)
        {
            // A null PrintData opens no window.
            if (data == null) return;
            // ShowDialog is modal, and Owner is set to the window that hosts this control.
            new PrintPreviewWindow(data) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();
        /// <summary>
        /// Every text change reruns the full query; in the merged view that means 13 service
        /// queries per keystroke.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Reload();
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click delegates to Edit_Click, which handles the total row and the current
            // type itself.
            if (Grid.SelectedItem == null) return;
            Edit_Click(sender, e);
        }

        /// <summary>
        /// Shared informational prompt, used for missing selections and for adding while the merged
        /// view is selected.
        /// </summary>
        private void Warn(string message) =>
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>「全部」视图的一行：单据的编号、日期、往来单位、仓库、数量、金额、优惠、结算金额与备注，
    /// 字段名跟销售单据本身是同一套，直接接列绑定；「类型」列标出这一行是哪一类单据。</summary>
    internal class DocListRow
    {
        /// <summary>销售/采购/库存单据那一侧的单据；往来款那一侧另有 <see cref="Money"/>，二者恒有其一不为空。</summary>
        public SalesOrder? Order { get; set; }
        /// <summary>
        /// The factories below set exactly one of Order and Money. The total row built in ReloadAll
        /// sets neither and is filtered out by IsTotal before either is dereferenced.
        /// </summary>
        public MoneyDocument? Money { get; set; }

        /// <summary>销售/采购/库存一侧的单据种类（<see cref="Order"/> 非空时有效）。</summary>
        public SalesDocKind OrderKind { get; set; }

        /// <summary>往来款一侧的种类（<see cref="Money"/> 非空时有效）。</summary>
        public MoneyDocKind MoneyKind { get; set; }

        /// <summary>本行的单据类型名（与单独列表下 <see cref="SalesOrder.DocTypeOf"/>/<see cref="MoneyDoc.DocTypeOf"/> 同一套）。</summary>
        public string? TypeName { get; set; }
        /// <summary>
        /// Holds a text row number, or the total label on the total row.
        /// </summary>
        public string? RowNo { get; set; }
        public string? Code { get; set; }
        /// <summary>
        /// Date is kept as text and forms the first part of SortKey.
        /// </summary>
        public string? Date { get; set; }
        public string? CustomerName { get; set; }
        public string? WarehouseName { get; set; }
        /// <summary>
        /// Money rows leave TotalQuantity at zero, so the merged quantity total counts only
        /// sales-side documents.
        /// </summary>
        public double TotalQuantity { get; set; }
        public double TotalAmount { get; set; }
        public double Discount { get; set; }
        /// <summary>
        /// Copied from the source document on data rows; on the total row it is the rounded amount
        /// minus discount.
        /// </summary>
        public double SettleAmount { get; set; }
        public string? Remark { get; set; }
        /// <summary>
        /// Marks the appended total row, which SelectedAllRow rejects.
        /// </summary>
        public bool IsTotal { get; set; }

        /// <summary>
        /// False for order rows and for the total row, because neither sets Money.
        /// </summary>
        public bool IsMoney => Money != null;

        /// <summary>按日期、编号排序用的比较键。</summary>
        public string SortKey => (Date ?? "") + "|" + (Code ?? "");

        /// <summary>销售/采购/库存单据那一侧的「全部」行。</summary>
        public static DocListRow FromOrder(SalesOrder order, SalesDocKind kind) => new()
        {
            Order = order, OrderKind = kind, TypeName = SalesOrder.DocTypeOf(kind),
            Code = order.Code, Date = order.Date, CustomerName = order.CustomerName,
            WarehouseName = order.WarehouseName, TotalQuantity = order.TotalQuantity,
            TotalAmount = order.TotalAmount, Discount = order.Discount,
            SettleAmount = order.SettleAmount, Remark = order.Remark,
        };

        /// <summary>往来款那一侧的「全部」行——款项单没有仓库和数量。</summary>
        public static DocListRow FromMoney(MoneyDocument document, MoneyDocKind kind) => new()
        {
            Money = document, MoneyKind = kind, TypeName = MoneyDoc.DocTypeOf(kind),
            Code = document.Code, Date = document.Date, CustomerName = document.CustomerName,
            TotalAmount = document.TotalAmount, Discount = document.Discount,
            SettleAmount = document.SettleAmount, Remark = document.Remark,
        };
    }
}
