/*
 * Reads and writes rows of the products table, opening a fresh connection from DatabaseService on
 * each call. New product codes come from GenerateNextCode, which scans every stored code, takes
 * the largest number after the prefix and formats the next one. The batch writes (InsertMany,
 * SetOpeningStock and AdjustPrices) run all their statements in one transaction that is committed
 * after the last row, so an exception part-way leaves none of that batch's rows written. Update
 * and AdjustPrices call CostService.InvalidateCache after writing prices; Insert, SetOpeningStock
 * and Delete do not.
 */
using System;
using System.Collections.Generic;
using AltaVo.Models;
using System.Data.SQLite;

namespace AltaVo.Services
{
    public static class ProductService
    {
        /// <summary>
        /// The prefix is matched case-insensitively when stored codes are read back, but BuildCode
        /// always writes it in this case.
        /// </summary>
        private const string CodePrefix = "SP";
        private const string InsertSql = "INSERT INTO products (code, name, spec, model, origin, barcode, unit, price_retail, price_wholesale, price_purchase, remark, opening_quantity, opening_warehouse_id) " +
                                         "VALUES (@code, @name, @spec, @model, @origin, @barcode, @unit, @retail, @wholesale, @purchase, @remark, @openingquantity, @openingwarehouse)";

        /// <summary>
        /// Stored codes SP00007, sp00012 and X1 give a maximum of 12, so the result is SP00013. An
        /// empty table gives SP00001.
        /// </summary>
        public static string GenerateNextCode()
        {
            return BuildCode(MaxCodeNumber(GetAllCodes()) + 1);
        }

        /// <summary>
        /// "D5" pads to at least five digits and never truncates: 42 becomes SP00042, while 123456
        /// becomes SP123456.
        /// </summary>
        public static string BuildCode(int number)
        {
            return CodePrefix + number.ToString("D5");
        }

        /// <summary>
        /// Null and empty codes are filtered in SQL, and MaxCodeNumber skips such values again, so
        /// it also handles lists that come from elsewhere.
        /// </summary>
        public static List<string> GetAllCodes()
        {
            var list = new List<string>();
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("SELECT code FROM products WHERE code IS NOT NULL AND code<>''", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read()) list.Add(reader.GetString(0));
            }
            return list;
        }

        /// <summary>
        /// Some codes are skipped and can never raise the maximum: empty ones, the bare prefix,
        /// codes with another start, and codes whose tail is not an integer or is too large for
        /// int. For example, SP12A is skipped. With no usable code the result is 0.
        /// </summary>
        public static int MaxCodeNumber(IEnumerable<string> codes)
        {
            int max = 0;
            foreach (var code in codes)
            {
                if (string.IsNullOrEmpty(code)) continue;
                if (code.Length <= CodePrefix.Length) continue;
                if (!code.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                int n;
                if (!int.TryParse(code.Substring(CodePrefix.Length), out n)) continue;
                if (n > max) max = n;
            }
            return max;
        }

        /// <summary>
        /// A blank or whitespace-only keyword returns every product. Otherwise the trimmed keyword
        /// is wrapped in % and matched with LIKE against code, name, spec, model and barcode, so
        /// any % or _ inside it acts as a wildcard. Results are ordered by id.
        /// </summary>
        public static List<Product> Query(string keyword)
        {
            var list = new List<Product>();
            string sql = "SELECT id, code, name, spec, model, origin, barcode, unit, price_retail, price_wholesale, price_purchase, remark, opening_quantity, opening_warehouse_id FROM products";
            bool hasKeyword = !string.IsNullOrWhiteSpace(keyword);
            if (hasKeyword)
                sql += " WHERE code LIKE @k OR name LIKE @k OR spec LIKE @k OR model LIKE @k OR barcode LIKE @k";
            sql += " ORDER BY id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                if (hasKeyword)
                    cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Null text columns stay null and null prices become 0 through ReadDouble.
                        // The two opening-stock fields stay null rather than 0, which matches the
                        // IS NULL test in SetOpeningStock.
                        list.Add(new Product
                        {
                            Id = reader.GetInt64(0),
                            Code = ReadString(reader, 1),
                            Name = ReadString(reader, 2),
                            Spec = ReadString(reader, 3),
                            Model = ReadString(reader, 4),
                            Origin = ReadString(reader, 5),
                            Barcode = ReadString(reader, 6),
                            Unit = ReadString(reader, 7),
                            PriceRetail = ReadDouble(reader, 8),
                            PriceWholesale = ReadDouble(reader, 9),
                            PricePurchase = ReadDouble(reader, 10),
                            Remark = ReadString(reader, 11),
                            OpeningQuantity = reader.IsDBNull(12) ? (double?)null : reader.GetDouble(12),
                            OpeningWarehouseId = reader.IsDBNull(13) ? (long?)null : reader.GetInt64(13)
                        });
                    }
                }
            }
            return list;
        }

        public static void Insert(Product product)
        {
            // Going through the batch path means a single product also gets its new Id written
            // back.
            InsertMany(new[] { product });
        }

        /// <summary>添加货品 —— 一次性写入一批。</summary>
        public static void InsertMany(IList<Product> products)
        {
            // A null or empty list returns before any connection is opened.
            if (products == null || products.Count == 0) return;

            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var product in products)
                {
                    using (var cmd = new SQLiteCommand(InsertSql, conn, tx))
                    {
                        AddParameters(cmd, product);
                        // The opening fields are bound here rather than in AddParameters, so
                        // Update, which shares AddParameters, never changes them.
                        cmd.Parameters.AddWithValue("@openingquantity", (object)product.OpeningQuantity ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@openingwarehouse", (object)product.OpeningWarehouseId ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                    // LastInsertRowId is read on the same connection straight after this product's
                    // insert, so each object receives the id of its own row. The ids are assigned
                    // before Commit.
                    product.Id = conn.LastInsertRowId;
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Overwrites the descriptive fields and the three prices of the row with product.Id,
        /// leaving both opening-stock columns as they are. An Id that matches no row updates
        /// nothing and raises no error.
        /// </summary>
        public static void Update(Product product)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(
                "UPDATE products SET code=@code, name=@name, spec=@spec, model=@model, origin=@origin, barcode=@barcode, unit=@unit, " +
                "price_retail=@retail, price_wholesale=@wholesale, price_purchase=@purchase, remark=@remark WHERE id=@id", conn))
            {
                AddParameters(cmd, product);
                cmd.Parameters.AddWithValue("@id", product.Id);
                cmd.ExecuteNonQuery();
            }
            // Runs after the connection is disposed, on every call, including when no row matched.
            CostService.InvalidateCache();
        }

        /// <summary>期初商品库存 —— 只回填"从未设置过"的货品，已设置的保持不变。</summary>
        public static void SetOpeningStock(IList<Product> products)
        {
            if (products == null || products.Count == 0) return;

            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var product in products)
                {
                    // Products without a saved id or without a warehouse are skipped. A product
                    // with a warehouse but a null OpeningQuantity writes a NULL quantity, so its
                    // row still passes the IS NULL test on a later call.
                    if (product == null || product.Id <= 0) continue;
                    if (!product.OpeningWarehouseId.HasValue) continue;

                    // The opening_quantity IS NULL condition turns the update into a no-op for
                    // rows that already have an opening quantity, so repeated calls never
                    // overwrite one.
                    using (var cmd = new SQLiteCommand(
                        "UPDATE products SET opening_quantity=@quantity, opening_warehouse_id=@warehouse WHERE id=@id AND opening_quantity IS NULL",
                        conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@quantity", product.OpeningQuantity.HasValue ? (object)product.OpeningQuantity.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@warehouse", product.OpeningWarehouseId.Value);
                        cmd.Parameters.AddWithValue("@id", product.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
        }

        /// <summary>价格调整方式（三种互斥模式）。</summary>
        public enum PriceAdjustMode
        {
            /// <summary>按百分比：值 = 10 表示涨 10%，-10 表示降 10%。</summary>
            Percent = 0,
            /// <summary>按定额金额：`值` 直接加到原价上。</summary>
            Amount = 1,
            /// <summary>直接设定：把价格置为 `值`（取代原价）。</summary>
            Set = 2
        }

        /// <summary>批量调整价格（按选定的价格栏目和方式），结果不低于 0，保留两位小数。</summary>
        public static int AdjustPrices(IList<Product> products, bool adjustRetail, bool adjustWholesale, bool adjustPurchase, PriceAdjustMode mode, double value)
        {
            if (products == null || products.Count == 0) return 0;
            // With no price column selected, nothing is changed and the database is not touched.
            if (!adjustRetail && !adjustWholesale && !adjustPurchase) return 0;

            var changed = new List<Product>();
            foreach (var p in products)
            {
                if (p == null || p.Id <= 0) continue;
                // The caller's Product objects are changed in place. Unselected price columns keep
                // their current values, but all three are still written back below.
                if (adjustRetail) p.PriceRetail = NewPrice(p.PriceRetail, mode, value);
                if (adjustWholesale) p.PriceWholesale = NewPrice(p.PriceWholesale, mode, value);
                if (adjustPurchase) p.PricePurchase = NewPrice(p.PricePurchase, mode, value);
                // Every valid product is counted, even when its prices end up unchanged, for
                // example with Amount mode and a value of 0.
                changed.Add(p);
            }

            if (changed.Count == 0) return 0;

            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var p in changed)
                {
                    using (var cmd = new SQLiteCommand(
                        "UPDATE products SET price_retail=@retail, price_wholesale=@wholesale, price_purchase=@purchase WHERE id=@id", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@retail", p.PriceRetail);
                        cmd.Parameters.AddWithValue("@wholesale", p.PriceWholesale);
                        cmd.Parameters.AddWithValue("@purchase", p.PricePurchase);
                        cmd.Parameters.AddWithValue("@id", p.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            CostService.InvalidateCache();
            // This counts the products with a positive Id, not the rows the updates actually
            // matched.
            return changed.Count;
        }

        /// <summary>
        /// In Percent mode, a value of 10 on a price of 12.34 gives 12.34 × 1.1 = 13.574, which
        /// rounds to 13.57. In Amount mode, -20 on 15 gives -5, which is clamped to 0. Any mode
        /// other than Percent or Amount takes the default branch and sets the price to value.
        /// </summary>
        private static double NewPrice(double current, PriceAdjustMode mode, double value)
        {
            double result;
            switch (mode)
            {
                case PriceAdjustMode.Percent:
                    result = current * (1.0 + value / 100.0);
                    break;
                case PriceAdjustMode.Amount:
                    result = current + value;
                    break;
                default:
                    result = value;
                    break;
            }

            if (result < 0) result = 0;
            // Clamping happens before rounding, so results are never negative and carry at most
            // two decimals. Math.Round uses its default round-half-to-even at exact midpoints.
            return Math.Round(result, 2);
        }

        /// <summary>
        /// Removes only the products row. No cache invalidation or other table work happens here.
        /// </summary>
        public static void Delete(long id)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("DELETE FROM products WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts rows that have the same code and a different id. Passing the edited product's own
        /// Id lets it keep its code without a false clash, while an id that no row has checks the
        /// code against every row.
        /// </summary>
        public static bool CodeExists(string code, long excludeId)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM products WHERE code=@code AND id<>@id", conn))
            {
                cmd.Parameters.AddWithValue("@code", code);
                cmd.Parameters.AddWithValue("@id", excludeId);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        private static void AddParameters(SQLiteCommand cmd, Product product)
        {
            // Null strings are bound as DBNull. The three prices are plain doubles and are always
            // bound as values.
            cmd.Parameters.AddWithValue("@code", product.Code ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@name", product.Name ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@spec", product.Spec ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@model", product.Model ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@origin", product.Origin ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@barcode", product.Barcode ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@unit", product.Unit ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@retail", product.PriceRetail);
            cmd.Parameters.AddWithValue("@wholesale", product.PriceWholesale);
            cmd.Parameters.AddWithValue("@purchase", product.PricePurchase);
            cmd.Parameters.AddWithValue("@remark", product.Remark ?? (object)DBNull.Value);
        }

        private static string ReadString(SQLiteDataReader reader, int index)
        {
            // Returns null for NULL, unlike ReportService.Read, which returns an empty string.
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }

        private static double ReadDouble(SQLiteDataReader reader, int index)
        {
            // Returns 0 for NULL, so a missing price is indistinguishable from a zero price.
            return reader.IsDBNull(index) ? 0 : reader.GetDouble(index);
        }
    }
}
