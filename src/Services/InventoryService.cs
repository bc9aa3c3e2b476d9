/*
 * Reads and sets stock quantities kept per product and warehouse in the inventory table, and
 * builds a stock listing with a value for each product. The two lookup methods return dictionaries
 * keyed by product id or by warehouse id, with NULL quantities read as 0. SetQuantity updates the
 * lowest-id row for a product and warehouse pair, or inserts one, then calls
 * CostService.InvalidateCache. Query gets costs from CostService.Replay once per call, then for
 * each product passes them, the product id and its purchase price to CostService.AverageOf, and
 * multiplies the result by the summed quantity.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>库存查询（按仓库、商品汇总数量 + 按加权平均成本计算金额）。</summary>
    public static class InventoryService
    {
        /// <summary>取某仓库下所有商品的数量，key=商品id，value=数量。</summary>
        public static Dictionary<long, double> GetQuantities(long? warehouseId)
        {
            var quantities = new Dictionary<long, double>();
            // With no warehouse the result is an empty dictionary, and the database is not
            // queried.
            if (!warehouseId.HasValue) return quantities;
            const string sql = "SELECT product_id, IFNULL(quantity,0) FROM inventory WHERE warehouse_id=@warehouse";
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@warehouse", warehouseId.Value);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Rows with a NULL product id are skipped because they cannot be used as a
                        // key.
                        if (reader.IsDBNull(0)) continue;
                        // If several rows in this warehouse share a product id, the indexer keeps
                        // the last one read rather than adding them up.
                        quantities[reader.GetInt64(0)] = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                    }
                }
            }
            return quantities;
        }

        /// <summary>取某商品在各仓库下的数量，key=仓库id，value=数量。</summary>
        public static Dictionary<long, double> GetQuantitiesOfProduct(long productId)
        {
            var quantities = new Dictionary<long, double>();
            // A non-positive id returns an empty dictionary without a query.
            if (productId <= 0) return quantities;
            const string sql = "SELECT warehouse_id, IFNULL(quantity,0) FROM inventory WHERE product_id=@product";
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@product", productId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0)) continue;
                        // As in GetQuantities, when a product has several rows in one warehouse,
                        // the last one read wins.
                        quantities[reader.GetInt64(0)] = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                    }
                }
            }
            return quantities;
        }

        /// <summary>把某商品在某仓库下设为指定数量（用于初始化库存）；原无记录且数量为 0 时不新增。</summary>
        public static void SetQuantity(long productId, long warehouseId, double quantity)
        {
            // Non-positive ids return at once, and in that case the cost cache is not invalidated.
            if (productId <= 0 || warehouseId <= 0) return;
            using (var conn = DatabaseService.CreateConnection())
            {
                long existing;
                // MIN(id) picks the lowest-id row for the pair. When there are no rows MIN gives
                // NULL, and IFNULL turns that into 0, which the check below reads as "no row".
                using (var get = new SQLiteCommand("SELECT IFNULL(MIN(id),0) FROM inventory WHERE product_id=@product AND warehouse_id=@warehouse", conn))
                {
                    get.Parameters.AddWithValue("@product", productId);
                    get.Parameters.AddWithValue("@warehouse", warehouseId);
                    existing = Convert.ToInt64(get.ExecuteScalar());
                }
                // Only that one row is updated; any other rows for the same pair are left alone.
                if (existing > 0)
                {
                    using (var upd = new SQLiteCommand("UPDATE inventory SET quantity=@quantity WHERE id=@id", conn))
                    {
                        upd.Parameters.AddWithValue("@quantity", quantity);
                        upd.Parameters.AddWithValue("@id", existing);
                        upd.ExecuteNonQuery();
                    }
                }
                else if (quantity != 0)
                {
                    // Reached only when no row exists and the quantity is non-zero, so setting 0
                    // on a missing pair writes nothing. Negative quantities are inserted as given.
                    using (var ins = new SQLiteCommand("INSERT INTO inventory (product_id, warehouse_id, quantity) VALUES (@product, @warehouse, @quantity)", conn))
                    {
                        ins.Parameters.AddWithValue("@product", productId);
                        ins.Parameters.AddWithValue("@warehouse", warehouseId);
                        ins.Parameters.AddWithValue("@quantity", quantity);
                        ins.ExecuteNonQuery();
                    }
                }
            }
            // Runs after the connection is disposed, whichever branch ran, including when nothing
            // was written.
            CostService.InvalidateCache();
        }

        /// <summary>
        /// 查询库存。CostPrice 取加权平均成本；Amount 为加权平均成本 × 数量（保留两位小数）；
        /// Quantity 即库存现存数量。
        /// </summary>
        public static List<InventoryItem> Query(string keyword, long? warehouseId, bool onlyInStock)
        {
            var list = new List<InventoryItem>();
            // Computed before the SQL runs and then looked up per product inside the read loop.
            var costs = CostService.Replay();

            // The LEFT JOIN keeps products that have no inventory rows. Their SUM is NULL and
            // becomes 0, so they are listed with quantity 0 unless onlyInStock is set.
            string sql =
                "SELECT IFNULL(p.code,''), IFNULL(p.name,''), IFNULL(p.spec,''), IFNULL(p.model,''), " +
                "       IFNULL(p.origin,''), IFNULL(p.barcode,''), IFNULL(p.unit,''), " +
                "       IFNULL(SUM(i.quantity),0), p.id, IFNULL(p.price_purchase,0) " +
                "FROM products p LEFT JOIN inventory i ON i.product_id = p.id";
            // The warehouse filter goes into the ON clause, not WHERE. Only that warehouse's rows
            // are summed, and products with no rows there still appear with 0.
            if (warehouseId.HasValue) sql += " AND i.warehouse_id = @warehouse";

            bool hasKeyword = !string.IsNullOrWhiteSpace(keyword);
            // Appended after the join, so the keyword filters on product columns only; origin and
            // unit are not searched.
            if (hasKeyword) sql += " WHERE p.code LIKE @k OR p.name LIKE @k OR p.spec LIKE @k OR p.model LIKE @k OR p.barcode LIKE @k";

            sql += " GROUP BY p.id";
            // Drops products whose total is exactly 0 but keeps negative totals.
            if (onlyInStock) sql += " HAVING IFNULL(SUM(i.quantity),0) <> 0";
            sql += " ORDER BY p.code";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                if (warehouseId.HasValue) cmd.Parameters.AddWithValue("@warehouse", warehouseId.Value);
                // The keyword is trimmed and wrapped in % for substring matching. Any % or _
                // inside it still acts as a wildcard.
                if (hasKeyword) cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        double qty = reader.IsDBNull(7) ? 0 : reader.GetDouble(7);
                        long productId = reader.IsDBNull(8) ? 0 : reader.GetInt64(8);
                        double purchase = reader.IsDBNull(9) ? 0 : reader.GetDouble(9);
                        // The purchase price from column 9 is passed along with the product id.
                        double cost = CostService.AverageOf(costs, productId, purchase);
                        list.Add(new InventoryItem
                        {
                            Code = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                            Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            Spec = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                            Model = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                            Origin = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                            Barcode = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                            Unit = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                            Quantity = qty,
                            ProductId = productId,
                            CostPrice = cost,
                            Amount = Math.Round(qty * cost, 2)
                        });
                    }
                }
            }
            return list;
        }
    }
}
