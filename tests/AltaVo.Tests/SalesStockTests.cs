/*
 * Drives SalesOrderService, InventoryService and ReportService the way the entry view uses them,
 * with one product and two warehouses created fresh after TestDb.Reset. Every document goes
 * through Save, which takes a code from NextCode, adds one line for the product, sums TotalAmount
 * and calls Insert. Stock then reads the product's quantity per warehouse. The tests cover how
 * each kind moves stock, how update and delete undo earlier effects, code numbering, and the
 * sales, purchase, profit and stock reports. They also cover which change notifications a line
 * raises when an amount is typed.
 */
using System;
using System.Linq;
using AltaVo.Models;
using AltaVo.Services;
using Xunit;

namespace AltaVo.Tests
{
    /// <summary>Sales, purchase and stock documents as SalesOrderEntryView saves them, one test per stock rule.</summary>
    public class SalesStockTests
    {
        /// <summary>
        /// Ids filled in by Insert in the constructor. _a is 主仓 and _b is 分仓, which the transfer
        /// list text relies on.
        /// </summary>
        private readonly long _product;
        private readonly long _a;
        private readonly long _b;

        public SalesStockTests()
        {
            TestDb.Reset();
            // PricePurchase 5 is the catalogue price that the profit test shows is not used as
            // cost once a purchase exists.
            var product = new Product { Code = ProductService.GenerateNextCode(), Name = "螺丝", Unit = "盒", PricePurchase = 5 };
            ProductService.Insert(product);
            _product = product.Id;
            var a = new Warehouse { Name = "主仓" };
            var b = new Warehouse { Name = "分仓" };
            WarehouseService.Insert(a);
            WarehouseService.Insert(b);
            _a = a.Id;
            _b = b.Id;
        }

        /// <summary>As the view's 保存 does for a new document: code from NextCode, one product line, Insert.</summary>
        private SalesOrder Save(SalesDocKind kind, long warehouse, double quantity, double price = 0, string date = "2024-01-10",
            long? toWarehouse = null, double book = 0, double discount = 1)
        {
            // The code depends on both date and kind, so two saves of one kind on one day get
            // consecutive numbers.
            var order = new SalesOrder { Kind = kind, Code = SalesOrderService.NextCode(DateTime.Parse(date), kind), Date = date, WarehouseId = warehouse, ToWarehouseId = toWarehouse };
            order.Items.Add(new SalesOrderItem { ProductId = _product, Quantity = quantity, Price = price, BookQuantity = book, Discount = discount });
            // TotalAmount sums DiscountedAmount; 4 × 10 with discount 0.9 stores 36.
            order.TotalAmount = order.Items.Sum(i => i.DiscountedAmount);
            SalesOrderService.Insert(order);
            return order;
        }

        /// <summary>
        /// A warehouse with no entry for the product reads as 0, so "no row" and zero look the same
        /// here.
        /// </summary>
        private double Stock(long warehouse) =>
            InventoryService.GetQuantities(warehouse).TryGetValue(_product, out double q) ? q : 0;

        [Fact]
        public void PurchaseBringsStockInAndSaleTakesItOut()
        {
            SalesOrder purchase = Save(SalesDocKind.Purchase, _a, 10, 6);
            Assert.Equal(10, Stock(_a));
            // A second 保存 of the same document updates it: the new id came back from Insert.
            Assert.True(purchase.Id > 0);
            // Updating the unchanged purchase must leave stock at 10, not add another 10.
            SalesOrderService.Update(purchase);
            Assert.Equal(10, Stock(_a));
            Assert.Single(SalesOrderService.Query(null, SalesDocKind.Purchase));
            Save(SalesDocKind.Sale, _a, 3, 10);
            Assert.Equal(7, Stock(_a));
        }

        [Fact]
        public void NextCodeCountsPerKindAndDay()
        {
            var day = new DateTime(2024, 3, 5);
            // A code is a kind prefix (JH for purchase, JHT for purchase return), the date as
            // yyyyMMdd and a three-digit counter. The counter restarts for each kind and each day.
            Assert.Equal("JH20240305001", SalesOrderService.NextCode(day, SalesDocKind.Purchase));
            Save(SalesDocKind.Purchase, _a, 1, date: "2024-03-05");
            Assert.Equal("JH20240305002", SalesOrderService.NextCode(day, SalesDocKind.Purchase));
            Assert.Equal("JHT20240305001", SalesOrderService.NextCode(day, SalesDocKind.PurchaseReturn));
            Assert.Equal("JH20240306001", SalesOrderService.NextCode(day.AddDays(1), SalesDocKind.Purchase));
        }

        [Fact]
        public void StocktakingSetsTheCountedQuantity()
        {
            Save(SalesDocKind.Purchase, _a, 10, 6);
            // BookQuantity is the current stock, 10. Saving a count of 8 must set the stock to 8,
            // not subtract or add 8.
            SalesOrder count = Save(SalesDocKind.Stocktaking, _a, 8, book: Stock(_a));
            Assert.Equal(8, Stock(_a));
            // The stored lines keep the book quantity the view showed.
            Assert.Equal(10, SalesOrderService.GetItems(count.Id).Single().BookQuantity);
        }

        [Fact]
        public void TransferMovesStockBetweenTwoWarehouses()
        {
            Save(SalesDocKind.Purchase, _a, 10, 6);
            // The transfer takes 4 from _a (10 to 6) and puts 4 into _b (0 to 4).
            SalesOrder transfer = Save(SalesDocKind.Transfer, _a, 4, toWarehouse: _b);
            Assert.Equal(6, Stock(_a));
            Assert.Equal(4, Stock(_b));
            // The list shows "调出 → 调入"; the entry view and print take the source from it.
            Assert.Equal("主仓 → 分仓", SalesOrderService.Query(null, SalesDocKind.Transfer).Single(o => o.Id == transfer.Id).WarehouseName);
        }

        [Fact]
        public void EditedAndDeletedDocumentsRestoreStock()
        {
            Save(SalesDocKind.Purchase, _a, 10, 6);
            SalesOrder sale = Save(SalesDocKind.Sale, _a, 3, 10);
            Assert.Equal(7, Stock(_a));

            // As the list's 修改 does: the order from Query, its lines from GetItems, saved again.
            SalesOrder loaded = SalesOrderService.Query(null, SalesDocKind.Sale).Single();
            loaded.Items = SalesOrderService.GetItems(loaded.Id);
            // Raising the sale from 3 to 5 leaves 10 − 5 = 5 in _a.
            loaded.Items[0].Quantity = 5;
            SalesOrderService.Update(loaded);
            Assert.Equal(5, Stock(_a));
            // Moving the sale to _b gives _a back its 10 and takes 5 from _b, which is allowed to
            // go to −5.
            loaded.WarehouseId = _b;
            SalesOrderService.Update(loaded);
            Assert.Equal(10, Stock(_a));
            Assert.Equal(-5, Stock(_b));
            // 改成另一种单据：库存按新类型记，删除时也按新类型撤回
            loaded.Kind = SalesDocKind.SaleReturn;
            // As a sale return, the line adds to _b instead: the sale's −5 is undone and 5 added,
            // giving 5.
            SalesOrderService.Update(loaded);
            Assert.Equal(5, Stock(_b));

            // Delete undoes the return, not the sale, so _b returns to 0 and _a stays at 10.
            SalesOrderService.Delete(sale.Id);
            Assert.Equal(10, Stock(_a));
            Assert.Equal(0, Stock(_b));
            Assert.Empty(SalesOrderService.Query(null, SalesDocKind.Sale));
        }

        [Fact]
        public void SalesPurchaseAndProfitReportsReadTheDocuments()
        {
            Save(SalesDocKind.Purchase, _a, 10, 6, "2024-01-01");
            Save(SalesDocKind.Sale, _a, 4, 10, "2024-01-02", discount: 0.9);
            Save(SalesDocKind.SaleReturn, _a, 1, 10, "2024-01-03");
            Save(SalesDocKind.Sale, _a, 1, 10, "2024-02-01");

            // Only the January purchase is in range: 10 × 6 = 60.
            var purchases = ReportService.Query(TradeReportKind.Purchase, "2024-01-01", "2024-01-31", null);
            Assert.Equal(60, purchases.Single().Amount);

            var sales = ReportService.Query(TradeReportKind.Sale, "2024-01-01", "2024-01-31", null);
            // The sale shows 4 and 36 (4 × 10 × 0.9). The return counts negative, −1 and −10. The
            // February sale is outside the range.
            Assert.Equal(new[] { 4d, -1d }, sales.Select(r => r.Quantity));
            Assert.Equal(new[] { 36d, -10d }, sales.Select(r => r.Amount));

            // Cost at the purchase's moving average (6), not the catalogue price (5).
            var profit = ReportService.Query(TradeReportKind.Profit, "2024-01-01", "2024-01-31", null);
            // Cost 4 × 6 = 24 and −1 × 6 = −6, so profit is 36 − 24 = 12 and −10 − (−6) = −4.
            Assert.Equal(new[] { 24d, -6d }, profit.Select(r => r.CostAmount));
            Assert.Equal(new[] { 12d, -4d }, profit.Select(r => r.Profit));
        }

        [Fact]
        public void StockReportsCountEveryStockDocument()
        {
            Save(SalesDocKind.Purchase, _a, 10, 6, "2024-01-01");
            Save(SalesDocKind.Sale, _a, 3, 10, "2024-01-02");
            Save(SalesDocKind.Stocktaking, _a, 8, date: "2024-01-03", book: 7);
            Save(SalesDocKind.Transfer, _a, 2, date: "2024-01-04", toWarehouse: _b);
            Save(SalesDocKind.OtherOut, _b, 1, date: "2024-01-05");

            // Range from 01-02, so BeginQuantity is the 10 bought on 01-01. In is the count
            // raising 7 to 8 (+1) plus the transfer in (2). Out is the sale 3, transfer out 2 and
            // other out 1. The end is 10 + 3 − 6 = 7, one row across both warehouses.
            ReportRow summary = ReportService.Query(TradeReportKind.StockSummary, "2024-01-02", "2024-01-31", null).Single();
            Assert.Equal(10, summary.BeginQuantity);
            Assert.Equal(1 + 2, summary.InQuantity);
            Assert.Equal(3 + 2 + 1, summary.OutQuantity);
            Assert.Equal(7, summary.EndQuantity);
            Assert.Equal(Stock(_a) + Stock(_b), summary.EndQuantity);

            // In 主仓 the balance runs 10, 7 after the sale, 8 after the count and 6 after the
            // transfer out. In 分仓 it is 2 after the transfer in and 1 after the other out. The
            // transfer appears as two rows.
            var detail = ReportService.Query(TradeReportKind.StockDetail, "2024-01-01", "2024-01-31", null);
            Assert.Equal(new[] { "进货单", "销售单", "盘点单", "调拨出库", "调拨入库", "其它出库单" }, detail.Select(r => r.TypeText));
            // Running balance per warehouse.
            Assert.Equal(new[] { 10d, 7d, 8d, 6d, 2d, 1d }, detail.Select(r => r.EndQuantity));
        }

        [Fact]
        public void StockDetailStartsFromTheRegisteredOpeningStock()
        {
            // Registers 100 in _a as opening stock. With no date bounds, the detail's single row
            // starts there: 100 − 10 = 90.
            ProductService.SetOpeningStock(new[] { new Product { Id = _product, OpeningQuantity = 100, OpeningWarehouseId = _a } });
            Save(SalesDocKind.Sale, _a, 10, 10);
            Assert.Equal(90, ReportService.Query(TradeReportKind.StockDetail, null, null, null).Single().EndQuantity);
        }

        [Fact]
        public void StockSummaryBeforeTheFirstDocumentListsNothing()
        {
            Save(SalesDocKind.Purchase, _a, 100, 6, "2024-01-10");
            Save(SalesDocKind.Sale, _a, 10, 10, "2024-01-10");
            // Both documents fall after the range, so the product has no balance or movement in it
            // and no row is listed.
            Assert.Empty(ReportService.Query(TradeReportKind.StockSummary, "2024-01-01", "2024-01-09", null));
        }

        /// <summary>Typing an amount in the entry grid solves the price; every column it feeds is announced.</summary>
        [Fact]
        public void EnteredAmountAnnouncesTheColumnsItChanges()
        {
            // Setting Amount 40 on 4 units solves Price as 40 / 4 = 10. With discount 0.5,
            // DiscountedPrice is 5.
            var line = new SalesOrderItem { Quantity = 4, Price = 5, Discount = 0.5 };
            var raised = new System.Collections.Generic.List<string>();
            line.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            line.Amount = 40;
            Assert.Equal(5, line.DiscountedPrice);
            Assert.Contains("DiscountedPrice", raised);
            Assert.Contains("DiscountedAmount", raised);

            // A line with only BookQuantity 3 is expected to raise exactly this sequence, in this
            // order, so typing an amount here also changes Quantity and Difference.
            var empty = new SalesOrderItem { BookQuantity = 3 };
            raised.Clear();
            empty.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            empty.Amount = 8;
            Assert.Equal(new[] { "Quantity", "Difference", "Price", "Amount", "DiscountedPrice", "DiscountedAmount" }, raised);
        }
    }
}
