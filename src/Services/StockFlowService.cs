/*
 * Builds stock-movement reports from goods document lines, so the figures match what the document
 * pages show. LoadLines reads every goods document item in date, document and item order. It turns
 * each item into in and out quantities, splitting each transfer into an out line and an in line,
 * and both public queries start from that list. QuerySummary folds the lines into per-product
 * opening, period and closing quantities and values the closing quantity with CostService's
 * replayed average. It also adds products that have stock or a catalog opening but no lines.
 * QueryDetail walks the same ordered lines, keeping a running balance per product and warehouse.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>产品进销存报表：从单据明细汇总，保证和单据页面的数据一致。</summary>
    public static class StockFlowService
    {
        /// <summary>
        /// One movement of one product in one warehouse, built by LoadLines. At most one of
        /// InQuantity and OutQuantity is nonzero, and both are zero for a stocktaking count equal
        /// to its book quantity.
        /// </summary>
        private class FlowLine
        {
            /// <summary>
            /// Document date kept as text; period tests compare it ordinally with the from and to
            /// arguments, so both must use the same sortable format.
            /// </summary>
            public string Date;
            /// <summary>
            /// The stored document type, or for transfers one of the two out/in labels set in
            /// LoadLines.
            /// </summary>
            public string DocType;
            public string Code;
            public string PartyName;
            public string Remark;
            /// <summary>
            /// 0 when the item row has no product id, because the query wraps it in IFNULL.
            /// </summary>
            public long ProductId;
            public string ProductCode;
            public string ProductName;
            public string Spec;
            public string Unit;
            /// <summary>
            /// For a transfer, the source warehouse on the out line and the destination warehouse
            /// on the in line; 0 when unset.
            /// </summary>
            public long WarehouseId;
            public string WarehouseName;
            public double InQuantity;
            public double OutQuantity;
        }

        /// <summary>
        /// A product with a nonzero inventory sum or catalog opening quantity. QuerySummary uses it
        /// to list products that have no document lines at all.
        /// </summary>
        private class StockedProduct
        {
            public long ProductId;
            public string Code;
            public string Name;
            public string Spec;
            public string Unit;
            /// <summary>
            /// Summed inventory quantity, or the catalog opening quantity when that sum is zero.
            /// </summary>
            public double Quantity;
        }

        /// <summary>按时间段、按产品汇总进销存。</summary>
        public static List<ReportRow> QuerySummary(string from, string to, string keyword)
        {
            // The first pass only buckets each line. A line dated before from adds in minus out to
            // the opening balance, a line within from..to adds to period in and out, and a line
            // after to is ignored. An empty from puts nothing before the period, and an empty to
            // puts nothing after it.
            List<FlowLine> lines = LoadLines();
            var beginBalances = new Dictionary<long, double>();
            var periodIn = new Dictionary<long, double>();
            var periodOut = new Dictionary<long, double>();
            var result = new Dictionary<long, ReportRow>();
            // Every product with any line, even lines outside the period. The stock-snapshot pass
            // skips these, so no product is filled from both sources.
            var withLines = new HashSet<long>();

            foreach (FlowLine line in lines)
            {
                withLines.Add(line.ProductId);
                if (IsBefore(line.Date, from))
                {
                    AddTo(beginBalances, line.ProductId, line.InQuantity - line.OutQuantity);
                }
                else if (!IsAfter(line.Date, to))
                {
                    AddTo(periodIn, line.ProductId, line.InQuantity);
                    AddTo(periodOut, line.ProductId, line.OutQuantity);
                }
            }

            // 加权平均成本由进销明细重演得出；明细未覆盖的产品再用目录成本回退
            CostService.CostSnapshot snapshot = CostService.Replay();
            // Catalog purchase price per product, passed as the fallback argument to AverageOf; a
            // product missing from the map passes 0.
            Dictionary<long, double> priceBook = LoadCatalogPrices();
            // Holds only products whose catalog opening quantity is non-null and nonzero.
            Dictionary<long, double> catalogOpenings = LoadOpeningQuantities();

            foreach (FlowLine line in lines)
            {
                // The second pass walks the lines again only to visit each product once, taking
                // code, name, spec and unit from its first line. A product rejected by the zero
                // check below is not recorded, so its later lines repeat the same check with the
                // same totals.
                if (result.ContainsKey(line.ProductId))
                {
                    continue;
                }
                double begin;
                beginBalances.TryGetValue(line.ProductId, out begin);
                double periodInQty;
                periodIn.TryGetValue(line.ProductId, out periodInQty);
                double periodOutQty;
                periodOut.TryGetValue(line.ProductId, out periodOutQty);

                // 资料登记的期初库存算进期初
                double catalogOpen;
                if (catalogOpenings.TryGetValue(line.ProductId, out catalogOpen))
                {
                    begin += catalogOpen;
                }

                // A product with zero opening and no period movement gets no row. For example, in
                // 3 and out 3 before from with nothing inside is dropped, while opening 5 with no
                // movement still shows.
                if (begin == 0 && periodInQty == 0 && periodOutQty == 0)
                {
                    continue;
                }

                // Closing quantity is opening plus in minus out, rounded to 3 decimals: opening
                // 10, in 5 and out 3 give 12. EndAmount multiplies that rounded figure by the
                // average cost and rounds to 2 decimals. Amount is the period's net change.
                double end = Math.Round(begin + periodInQty - periodOutQty, 3);
                double catalogPrice;
                priceBook.TryGetValue(line.ProductId, out catalogPrice);
                double average = CostService.AverageOf(snapshot, line.ProductId, catalogPrice);
                result[line.ProductId] = new ReportRow
                {
                    ProductCode = line.ProductCode,
                    ProductName = line.ProductName,
                    Spec = line.Spec,
                    Unit = line.Unit,
                    BeginQuantity = Math.Round(begin, 3),
                    InQuantity = Math.Round(periodInQty, 3),
                    OutQuantity = Math.Round(periodOutQty, 3),
                    EndQuantity = end,
                    CostPrice = average,
                    EndAmount = Math.Round(end * average, 2),
                    Amount = Math.Round(periodInQty - periodOutQty, 3)
                };
            }

            // 数据库里的在库库存对账补全：缺进销明细的，按库存快照显示
            foreach (StockedProduct stocked in LoadStockedProducts())
            {
                // Skips products already covered by lines, and products whose snapshot quantity is
                // zero. The snapshot has no dates, so the row shows the same figure as opening and
                // closing whatever from and to are, with no period movement.
                if (withLines.Contains(stocked.ProductId) || stocked.Quantity == 0)
                {
                    continue;
                }
                double catalogPrice;
                priceBook.TryGetValue(stocked.ProductId, out catalogPrice);
                double average = CostService.AverageOf(snapshot, stocked.ProductId, catalogPrice);
                result[stocked.ProductId] = new ReportRow
                {
                    ProductCode = stocked.Code,
                    ProductName = stocked.Name,
                    Spec = stocked.Spec,
                    Unit = stocked.Unit,
                    BeginQuantity = stocked.Quantity,
                    InQuantity = 0,
                    OutQuantity = 0,
                    EndQuantity = stocked.Quantity,
                    CostPrice = average,
                    EndAmount = Math.Round(stocked.Quantity * average, 2),
                    Amount = 0
                };
            }

            // The keyword filter keeps a row when the trimmed keyword occurs, ignoring case, in
            // its code, name or spec. A null or blank keyword keeps every row.
            var list = new List<ReportRow>(result.Values);
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                string k = keyword.Trim();
                list.RemoveAll(delegate (ReportRow r)
                {
                    return !Contains(r.ProductCode, k) && !Contains(r.ProductName, k) && !Contains(r.Spec, k);
                });
            }
            // Ordinal order by product code; a null code is treated as empty, so it sorts first.
            list.Sort(delegate (ReportRow a, ReportRow b)
            {
                return string.CompareOrdinal(a.ProductCode ?? "", b.ProductCode ?? "");
            });
            return list;
        }

        /// <summary>进销存明细：按时间顺序逐笔，附带库房结存。</summary>
        public static List<ReportRow> QueryDetail(string from, string to, string keyword)
        {
            // Relies on LoadLines returning lines in date order. The balance builds up line by
            // line, and the loop stops at the first line dated after to.
            List<FlowLine> lines = LoadLines();
            var list = new List<ReportRow>();
            // 各产品、库房的结存从资料登记的期初库存起算
            Dictionary<string, double> running = LoadOpeningStock();

            foreach (FlowLine line in lines)
            {
                if (IsAfter(line.Date, to))
                {
                    break;
                }
                // Balances are kept under "productId|warehouseId", the same key shape
                // LoadOpeningStock builds. For example, an opening of 20 for product 7 in
                // warehouse 3 is picked up under "7|3".
                string key = line.ProductId + "|" + line.WarehouseId;
                double before;
                running.TryGetValue(key, out before);
                // The balance moves before the from test, so lines before the period still count
                // toward it but produce no row. For example, opening 20, an out of 5 before from
                // and an in of 8 inside give one row with balance 23.
                double end = before + line.InQuantity - line.OutQuantity;
                running[key] = end;

                if (IsBefore(line.Date, from))
                {
                    continue;
                }
                list.Add(new ReportRow
                {
                    Date = line.Date,
                    TypeText = line.DocType,
                    Code = line.Code,
                    PartyName = line.PartyName,
                    WarehouseName = line.WarehouseName,
                    Remark = line.Remark,
                    ProductCode = line.ProductCode,
                    ProductName = line.ProductName,
                    Spec = line.Spec,
                    Unit = line.Unit,
                    InQuantity = line.InQuantity,
                    OutQuantity = line.OutQuantity,
                    EndQuantity = Math.Round(end, 3)
                });
            }

            // The detail filter also matches document code, party, warehouse and remark, so a
            // document number or party name finds all of its lines.
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                string k = keyword.Trim();
                list.RemoveAll(delegate (ReportRow r)
                {
                    return !Contains(r.ProductCode, k) && !Contains(r.ProductName, k) && !Contains(r.Code, k)
                        && !Contains(r.PartyName, k) && !Contains(r.WarehouseName, k) && !Contains(r.Remark, k);
                });
            }

            return list;
        }

        /// <summary>
        /// Reads every item of the eight goods document types. Ordering by date, document id and
        /// item id gives both queries their chronological order. IFNULL turns missing joined rows
        /// into empty strings or 0.
        /// </summary>
        private static List<FlowLine> LoadLines()
        {
            var lines = new List<FlowLine>();
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT d.date, d.type, IFNULL(d.code,''), IFNULL(u.name,''), IFNULL(d.remark,''),
       IFNULL(i.product_id,0), IFNULL(p.code,''), IFNULL(p.name,''),
       IFNULL(p.spec,''), IFNULL(p.unit,''),
       IFNULL(i.quantity,0), IFNULL(i.book_quantity,0), IFNULL(i.remark,''),
       IFNULL(d.warehouse_id,0), IFNULL(w.name,''),
       IFNULL(d.to_warehouse_id,0), IFNULL(w2.name,'')
FROM document_items i JOIN documents d ON d.id = i.document_id
LEFT JOIN products p ON p.id = i.product_id
LEFT JOIN units u ON u.id = d.party_id
LEFT JOIN warehouses w ON w.id = d.warehouse_id
LEFT JOIN warehouses w2 ON w2.id = d.to_warehouse_id
WHERE d.type IN (@sale, @saleReturn, @purchase, @purchaseReturn,
                 @stocktaking, @transfer, @otherIn, @otherOut)
ORDER BY d.date, d.id, i.id", conn))
            {
                // Supplies the eight type values for the IN list in the query.
                AddGoodsDocTypeParameters(cmd);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column indexes follow the SELECT order: 10 is the item quantity and 11
                        // the book quantity, which only stocktaking uses.
                        string type = Str(reader, 1);
                        double qty = Dbl(reader, 10);
                        double book = Dbl(reader, 11);
                        // A transfer item becomes two lines with the same date and quantity: an
                        // out from the source warehouse (columns 13 and 14), then an in to the
                        // destination (columns 15 and 16). The pair nets to zero for the product,
                        // so QuerySummary's closing figure is unchanged, though both halves appear
                        // in its period in and out.
                        if (type == "调拨单")
                        {
                            lines.Add(new FlowLine
                            {
                                Date = Str(reader, 0),
                                DocType = "调拨出库",
                                Code = Str(reader, 2),
                                PartyName = Str(reader, 3),
                                Remark = Str(reader, 12),
                                ProductId = Num(reader, 5),
                                ProductCode = Str(reader, 6),
                                ProductName = Str(reader, 7),
                                Spec = Str(reader, 8),
                                Unit = Str(reader, 9),
                                WarehouseId = Num(reader, 13),
                                WarehouseName = Str(reader, 14),
                                OutQuantity = qty
                            });
                            lines.Add(new FlowLine
                            {
                                Date = Str(reader, 0),
                                DocType = "调拨入库",
                                Code = Str(reader, 2),
                                PartyName = Str(reader, 3),
                                Remark = Str(reader, 12),
                                ProductId = Num(reader, 5),
                                ProductCode = Str(reader, 6),
                                ProductName = Str(reader, 7),
                                Spec = Str(reader, 8),
                                Unit = Str(reader, 9),
                                WarehouseId = Num(reader, 15),
                                WarehouseName = Str(reader, 16),
                                InQuantity = qty
                            });
                            continue;
                        }

                        double inQty;
                        double outQty;
                        // The sale, purchase-return and other-out types move stock out, and
                        // stocktaking moves by a difference. Every other type reaching the switch
                        // (sale return, purchase, other-in) counts as in.
                        switch (type)
                        {
                            case "销售单":
                            case "进货退货单":
                            case "其它出库单":
                                inQty = 0;
                                outQty = qty;
                                break;
                            case "盘点单":
                                {
                                    // Stocktaking posts counted minus book quantity. Counted 12
                                    // against book 10 is an in of 2; counted 7 against book 10 is
                                    // an out of 3.
                                    double diff = qty - book;
                                    inQty = diff > 0 ? diff : 0;
                                    outQty = diff < 0 ? -diff : 0;
                                    break;
                                }
                            default:
                                inQty = qty;
                                outQty = 0;
                                break;
                        }
                        lines.Add(new FlowLine
                        {
                            Date = Str(reader, 0),
                            DocType = type,
                            Code = Str(reader, 2),
                            PartyName = Str(reader, 3),
                            Remark = Str(reader, 12),
                            ProductId = Num(reader, 5),
                            ProductCode = Str(reader, 6),
                            ProductName = Str(reader, 7),
                            Spec = Str(reader, 8),
                            Unit = Str(reader, 9),
                            WarehouseId = Num(reader, 13),
                            WarehouseName = Str(reader, 14),
                            InQuantity = inQty,
                            OutQuantity = outQty
                        });
                    }
                }
            }
            return lines;
        }

        /// <summary>绑定进销存明细查询里 8 种货品单据的类型参数（@sale … @otherOut）。</summary>
        internal static void AddGoodsDocTypeParameters(SQLiteCommand cmd)
        {
            // These values must equal the type text stored in documents and the literals LoadLines
            // tests. The method is internal, so any query in the assembly using the same eight
            // placeholder names can bind them.
            cmd.Parameters.AddWithValue("@sale", "销售单");
            cmd.Parameters.AddWithValue("@saleReturn", "销售退货单");
            cmd.Parameters.AddWithValue("@purchase", "进货单");
            cmd.Parameters.AddWithValue("@purchaseReturn", "进货退货单");
            cmd.Parameters.AddWithValue("@stocktaking", "盘点单");
            cmd.Parameters.AddWithValue("@transfer", "调拨单");
            cmd.Parameters.AddWithValue("@otherIn", "其它入库单");
            cmd.Parameters.AddWithValue("@otherOut", "其它出库单");
        }

        private static Dictionary<long, double> LoadCatalogPrices()
        {
            // Maps every product id to its purchase price; a null price becomes 0 through IFNULL.
            var map = new Dictionary<long, double>();
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT id, IFNULL(price_purchase,0) FROM products", conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    map[reader.GetInt64(0)] = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                }
            }
            return map;
        }

        /// <summary>产品资料里登记的期初库存。</summary>
        private static Dictionary<long, double> LoadOpeningQuantities()
        {
            // Keyed by product id alone, ignoring the opening warehouse. QuerySummary adds the
            // value to the opening balance of products that have lines.
            var map = new Dictionary<long, double>();
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT id, opening_quantity FROM products WHERE opening_quantity IS NOT NULL AND opening_quantity <> 0", conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    map[reader.GetInt64(0)] = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                }
            }
            return map;
        }

        /// <summary>资料登记的期初库存，按“产品|期初库房”。</summary>
        private static Dictionary<string, double> LoadOpeningStock()
        {
            // Key is "productId|openingWarehouseId", with a missing warehouse read as 0, matching
            // QueryDetail's running keys. Only non-null, nonzero openings are loaded.
            var map = new Dictionary<string, double>();
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT id, IFNULL(opening_warehouse_id,0), opening_quantity FROM products WHERE opening_quantity IS NOT NULL AND opening_quantity <> 0", conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    map[reader.GetInt64(0) + "|" + reader.GetInt64(1)] = reader.GetDouble(2);
                }
            }
            return map;
        }

        /// <summary>数据库里有库存或期初的产品（在进销存里应列出）。</summary>
        private static List<StockedProduct> LoadStockedProducts()
        {
            // The left join keeps products with no inventory rows. Quantities are summed across
            // warehouses per product, and HAVING keeps those with a nonzero sum or a nonzero
            // catalog opening.
            var list = new List<StockedProduct>();
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT p.id, IFNULL(p.code,''), IFNULL(p.name,''), IFNULL(p.spec,''), IFNULL(p.unit,''),
       IFNULL(SUM(inv.quantity),0), IFNULL(p.opening_quantity,0)
FROM products p LEFT JOIN inventory inv ON inv.product_id = p.id
GROUP BY p.id, p.code, p.name, p.spec, p.unit, p.opening_quantity
HAVING IFNULL(SUM(inv.quantity),0) <> 0 OR IFNULL(p.opening_quantity,0) <> 0", conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    double quantity = Dbl(reader, 5);
                    // A zero inventory sum falls back to the catalog opening: sum 0 with opening
                    // 15 gives 15, while sum 4 ignores the opening.
                    if (quantity == 0)
                    {
                        quantity = Dbl(reader, 6);
                    }
                    list.Add(new StockedProduct
                    {
                        ProductId = Num(reader, 0),
                        Code = Str(reader, 1),
                        Name = Str(reader, 2),
                        Spec = Str(reader, 3),
                        Unit = Str(reader, 4),
                        Quantity = quantity
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Adds value to the key's running total, starting from 0 when the key is absent.
        /// </summary>
        private static void AddTo(Dictionary<long, double> map, long key, double value)
        {
            double old;
            map.TryGetValue(key, out old);
            map[key] = old + value;
        }

        private static bool IsBefore(string date, string from)
        {
            // An empty from means no lower bound. The comparison is ordinal on the text, so dates
            // must be zero-padded in one format for the ordering to hold.
            return !string.IsNullOrEmpty(from) && string.CompareOrdinal(date, from) < 0;
        }

        private static bool IsAfter(string date, string to)
        {
            // An empty to means no upper bound. A date equal to to is not after it, so the period
            // includes both ends.
            return !string.IsNullOrEmpty(to) && string.CompareOrdinal(date, to) > 0;
        }

        private static bool Contains(string text, string keyword)
        {
            // Null or empty text never matches; the match is a substring search that ignores case.
            return !string.IsNullOrEmpty(text) && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Str(SQLiteDataReader reader, int index)
        {
            // Str, Num and Dbl turn a database null into an empty string, 0 or 0.0 before reading
            // the column.
            return reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
        }

        private static long Num(SQLiteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? 0 : reader.GetInt64(index);
        }

        private static double Dbl(SQLiteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? 0 : reader.GetDouble(index);
        }
    }
}
