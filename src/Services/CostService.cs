/*
 * Computes moving weighted-average cost per product, summed over all warehouses, by replaying
 * goods document lines in date order. Build reads each product's starting cost and current stock,
 * then makes two passes over the lines. The first works back from current stock to the opening
 * quantity. The second moves forward, updating the average on priced incoming lines and recording
 * it for each sale and sale-return line. Replay keeps the result under a lock until
 * InvalidateCache clears it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace AltaVo.Services
{
    /// <summary>
    /// 移动加权平均成本：按日期顺序重演全部出入库明细（按商品跨仓库计算），结果缓存到
    /// InvalidateCache 为止。期初成本取 opening_price（大于 0 时，系统结存写入），否则取建档采购价；
    /// 期初数量 = 现存库存 − 单据净出入。进货（及带价格的其它入库）按 单价 × 折扣 加权进入，
    /// 出库一律按当时的平均成本转出。
    /// </summary>
    public static class CostService
    {
        /// <summary>
        /// Result of one replay; the same instance goes to every Replay caller until the cache is
        /// cleared, so its dictionaries are shared.
        /// </summary>
        public class CostSnapshot
        {
            /// <summary>重演结束时每个商品的平均成本，key=商品id。</summary>
            public Dictionary<long, double> Average { get; } = new Dictionary<long, double>();
            /// <summary>每条销售/销售退货明细发生时的平均成本，key=document_items.id。</summary>
            public Dictionary<long, double> ItemAverage { get; } = new Dictionary<long, double>();
        }

        private class CostLine
        {
            public long ItemId;
            public string Type;
            public long ProductId;
            public double Quantity;
            /// <summary>
            /// Recorded quantity before a stocktake; only read for 盘点单 lines.
            /// </summary>
            public double BookQuantity;
            public double Price;
        }

        private static readonly object CacheLock = new object();
        private static CostSnapshot _cache;

        public static void InvalidateCache()
        {
            lock (CacheLock)
            {
                _cache = null;
            }
        }

        public static CostSnapshot Replay()
        {
            lock (CacheLock)
            {
                // Build runs inside the lock, so concurrent callers wait for one build rather than
                // each querying the database.
                if (_cache == null) _cache = Build();
                return _cache;
            }
        }

        /// <summary>快照里有大于 0 的平均成本时取它，否则回退 basis（快照可为 null）。</summary>
        public static double AverageOf(CostSnapshot snapshot, long productId, double basis)
        {
            double average;
            if (snapshot != null && snapshot.Average.TryGetValue(productId, out average) && average > 0)
                return average;
            return basis;
        }

        private static CostSnapshot Build()
        {
            var snapshot = new CostSnapshot();
            var quantity = new Dictionary<long, double>();
            List<CostLine> lines;
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            {
                using (var cmd = new SQLiteCommand(
                    "SELECT p.id, IFNULL(p.opening_price,0), IFNULL(p.price_purchase,0), " +
                    "IFNULL((SELECT SUM(quantity) FROM inventory i WHERE i.product_id=p.id),0) FROM products p", conn))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long id = reader.GetInt64(0);
                        double opening = reader.GetDouble(1);
                        // Starting cost is opening_price when above 0, else the purchase price; a
                        // product with neither starts at 0.
                        snapshot.Average[id] = opening > 0 ? opening : reader.GetDouble(2);
                        quantity[id] = reader.GetDouble(3);
                    }
                }
                lines = LoadLines(conn);
            }

            // 现存库存减去单据净出入，得到重演起点的期初数量
            foreach (CostLine line in lines)
            {
                double stock;
                quantity.TryGetValue(line.ProductId, out stock);
                // Subtracting every line's net effect from current stock gives the quantity before
                // the first line; e.g. stock 10 after a purchase of 8 and a sale of 3 starts at 10
                // − (8 − 3) = 5.
                quantity[line.ProductId] = stock - NetIn(line);
            }

            foreach (CostLine line in lines)
            {
                double average;
                snapshot.Average.TryGetValue(line.ProductId, out average);
                double stock;
                quantity.TryGetValue(line.ProductId, out stock);
                double netIn = NetIn(line);
                bool weighsIn = (line.Type == "进货单" || line.Type == "其它入库单") && line.Price > 0 && netIn > 0;
                if (weighsIn)
                {
                    // 库存为负或为零时，本次进价即为新的平均成本
                    double held = Math.Max(stock, 0);
                    // E.g. 5 held at 2.00 plus 8 bought at 3.00 gives (10 + 24) / 13 ≈ 2.615; sale
                    // returns and unpriced receipts add quantity without changing the average.
                    average = (held * average + netIn * line.Price) / (held + netIn);
                    snapshot.Average[line.ProductId] = average;
                }
                if (line.Type == "销售单" || line.Type == "销售退货单")
                    snapshot.ItemAverage[line.ItemId] = average;
                quantity[line.ProductId] = stock + netIn;
            }
            return snapshot;
        }

        /// <summary>明细对该商品总库存的净入库数量（调拨在仓库间移动，总量不变）。</summary>
        private static double NetIn(CostLine line)
        {
            switch (line.Type)
            {
                case "销售单":
                case "进货退货单":
                case "其它出库单":
                    return -line.Quantity;
                case "盘点单":
                    // A stocktake moves stock by counted minus booked quantity, e.g. 7 counted
                    // against 9 booked is −2.
                    return line.Quantity - line.BookQuantity;
                case "调拨单":
                    return 0;
                default:
                    return line.Quantity;
            }
        }

        private static List<CostLine> LoadLines(SQLiteConnection conn)
        {
            var lines = new List<CostLine>();
            // The price already includes the line discount, with a missing or non-positive
            // discount treated as 1, so price 10 at discount 0.9 gives 9. Ordering by date, then
            // document id, then line id fixes the replay order for same-day lines.
            using (var cmd = new SQLiteCommand(@"
SELECT i.id, d.type, i.product_id, IFNULL(i.quantity,0), IFNULL(i.book_quantity,0),
       IFNULL(i.price,0) * (CASE WHEN IFNULL(i.discount,1) <= 0 THEN 1 ELSE IFNULL(i.discount,1) END)
FROM document_items i JOIN documents d ON d.id = i.document_id
WHERE i.product_id IS NOT NULL
  AND d.type IN (@sale, @saleReturn, @purchase, @purchaseReturn,
                 @stocktaking, @transfer, @otherIn, @otherOut)
ORDER BY d.date, d.id, i.id", conn))
            {
                // The eight type parameters in the IN list are bound here, before the reader runs.
                StockFlowService.AddGoodsDocTypeParameters(cmd);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lines.Add(new CostLine
                        {
                            ItemId = reader.GetInt64(0),
                            Type = reader.GetString(1),
                            ProductId = reader.GetInt64(2),
                            Quantity = reader.GetDouble(3),
                            BookQuantity = reader.GetDouble(4),
                            Price = reader.GetDouble(5)
                        });
                    }
                }
            }
            return lines;
        }
    }
}
