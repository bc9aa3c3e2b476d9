/*
 * Stores and changes business documents such as sales, purchases, returns, stocktakes, transfers
 * and other stock movements, and keeps the inventory table in step with them. Every kind of
 * document shares the documents header table and the document_items line table, told apart by the
 * type column. Insert, Update and Delete each run on one connection inside one transaction. The
 * stock effect of the stored document is undone first, the rows are rewritten, and then the new
 * stock effect is applied. The cost cache is dropped only after a commit that did not throw.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>
    /// 单据（销售、进货、退货、盘点、调拨、其它出入库等）的持久化服务。
    /// 各类单据共用表 documents + document_items（按 type 区分），保存、修改、删除时同步调整库存。
    /// </summary>
    public static class SalesOrderService
    {
        /// <summary>
        /// Columns and parameter names must match AddHeaderParameters, which also supplies the
        /// values for UpdateHeader.
        /// </summary>
        private const string InsertHeaderSql =
            "INSERT INTO documents (type, code, date, party_id, party_type, warehouse_id, to_warehouse_id, handler, account_id, "
            + "total_amount, paid_amount, discount, remark, delivery_address, created_at) "
            + "VALUES (@type, @code, @date, @party, @partytype, @warehouse, @towarehouse, @handler, @account, "
            + "@total, @paid, @discount, @remark, @delivery, @created)";

        /// <summary>按单据日期生成下一个单据编号（前缀 + yyyyMMdd + 三位流水号），当前库中该前缀的最大流水号 + 1。</summary>
        public static string NextCode(DateTime date, SalesDocKind kind = SalesDocKind.Sale)
        {
            // The prefix is the kind's code prefix followed by the document date. The sequence
            // number is looked up per prefix, so each kind starts again at 001 on each date.
            string prefix = SalesOrder.CodePrefixOf(kind) + date.ToString("yyyyMMdd");
            string maxCode;
            using (var conn = DatabaseService.CreateConnection())
            // Longest code first, so "X202403051000" ranks above "X20240305999" as a number would.
            using (var cmd = new SQLiteCommand("SELECT IFNULL((SELECT code FROM documents WHERE code LIKE @prefix ORDER BY LENGTH(code) DESC, code DESC LIMIT 1), '')", conn))
            {
                // The trailing "%" matches every code that starts with the prefix, whatever the
                // sequence length.
                cmd.Parameters.AddWithValue("@prefix", prefix + "%");
                // When no code matches, the IFNULL in the SQL returns an empty string rather than
                // NULL, which leads to sequence 1 below.
                maxCode = Convert.ToString(cmd.ExecuteScalar());
            }
            int next = 1;
            int seq;
            // Example: with prefix P20240305 and a stored maximum of P20240305007, the suffix
            // "007" parses to 7 and the result is P20240305008. A suffix that does not parse as an
            // int falls back to 001.
            if (!string.IsNullOrEmpty(maxCode) && maxCode.Length > prefix.Length
                && int.TryParse(maxCode.Substring(prefix.Length), out seq))
            {
                next = seq + 1;
            }
            // D3 pads to at least three digits but does not truncate, so 999 + 1 yields the
            // four-digit "1000".
            return prefix + next.ToString("D3");
        }

        /// <summary>查询同一类型的单据（按日期倒序），关键字匹配单据编码与往来单位名称。</summary>
        public static List<SalesOrder> Query(string keyword, SalesDocKind kind = SalesDocKind.Sale)
        {
            var list = new List<SalesOrder>();
            bool hasKeyword = !string.IsNullOrWhiteSpace(keyword);

            // The correlated subquery sums the item quantities of each document into
            // TotalQuantity. The LEFT JOINs keep documents whose party, warehouse or account row
            // is missing, and IFNULL turns those names into empty strings.
            string sql =
                "SELECT d.id, IFNULL(d.code,''), IFNULL(d.date,''), d.party_id, IFNULL(u.name,''), "
                + "       d.warehouse_id, IFNULL(w.name,''), IFNULL(d.total_amount,0), IFNULL(d.remark,''), "
                + "       IFNULL((SELECT SUM(i.quantity) FROM document_items i "
                + "               WHERE i.document_id = d.id), 0), "
                + "       IFNULL(d.handler,''), d.account_id, IFNULL(a.name,''), IFNULL(d.paid_amount,0), "
                + "       d.to_warehouse_id, IFNULL(tw.name,''), IFNULL(d.delivery_address,''), IFNULL(d.discount,0) "
                + "FROM documents d "
                + "LEFT JOIN units u ON u.id = d.party_id "
                + "LEFT JOIN warehouses w ON w.id = d.warehouse_id "
                + "LEFT JOIN warehouses tw ON tw.id = d.to_warehouse_id "
                + "LEFT JOIN accounts a ON a.id = d.account_id "
                + "WHERE d.type = @type" + (hasKeyword ? " AND (d.code LIKE @k OR u.name LIKE @k)" : "")
                + " ORDER BY d.date DESC, d.id DESC";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@type", SalesOrder.DocTypeOf(kind));
                if (hasKeyword)
                    cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string warehouseName = ReadString(reader, 6);
                        string toName = ReadString(reader, 15);
                        // For transfer kinds, the list shows the route in WarehouseName, for
                        // example "A → B". ToWarehouseName still holds the target name alone.
                        if (SalesOrder.IsTransferKind(kind))
                            warehouseName = warehouseName + " → " + toName;
                        list.Add(new SalesOrder
                        {
                            Kind = kind,
                            Id = reader.GetInt64(0),
                            Code = ReadString(reader, 1),
                            Date = ReadString(reader, 2),
                            CustomerId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                            CustomerName = ReadString(reader, 4),
                            WarehouseId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                            WarehouseName = warehouseName,
                            TotalAmount = reader.IsDBNull(7) ? 0d : reader.GetDouble(7),
                            Remark = ReadString(reader, 8),
                            TotalQuantity = reader.IsDBNull(9) ? 0d : reader.GetDouble(9),
                            Handler = ReadString(reader, 10),
                            AccountId = reader.IsDBNull(11) ? (long?)null : reader.GetInt64(11),
                            AccountName = ReadString(reader, 12),
                            PaidAmount = reader.IsDBNull(13) ? 0d : reader.GetDouble(13),
                            ToWarehouseId = reader.IsDBNull(14) ? (long?)null : reader.GetInt64(14),
                            ToWarehouseName = toName,
                            DeliveryAddress = ReadString(reader, 16),
                            Discount = reader.IsDBNull(17) ? 0d : reader.GetDouble(17)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>按单据 id 读取明细（商品信息 + 单价 + 数量 + 备注）。</summary>
        public static List<SalesOrderItem> GetItems(long documentId)
        {
            var list = new List<SalesOrderItem>();
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(
                "SELECT i.id, i.product_id, IFNULL(p.name,''), IFNULL(p.unit,''), "
                + "       IFNULL(i.quantity,0), IFNULL(i.price,0), IFNULL(i.remark,''), IFNULL(p.code,''), "
                + "       IFNULL(p.spec,''), IFNULL(p.model,''), IFNULL(p.origin,''), IFNULL(p.barcode,''), "
                + "       IFNULL(i.book_quantity,0), IFNULL(i.discount,1) "
                + "FROM document_items i LEFT JOIN products p ON p.id = i.product_id "
                + "WHERE i.document_id = @id ORDER BY i.id", conn))
            {
                cmd.Parameters.AddWithValue("@id", documentId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new SalesOrderItem
                        {
                            Id = reader.GetInt64(0),
                            ProductId = reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1),
                            ProductName = ReadString(reader, 2),
                            UnitName = ReadString(reader, 3),
                            Quantity = reader.IsDBNull(4) ? 0d : reader.GetDouble(4),
                            Price = reader.IsDBNull(5) ? 0d : reader.GetDouble(5),
                            Remark = ReadString(reader, 6),
                            ProductCode = ReadString(reader, 7),
                            Spec = ReadString(reader, 8),
                            Model = ReadString(reader, 9),
                            Origin = ReadString(reader, 10),
                            Barcode = ReadString(reader, 11),
                            BookQuantity = reader.IsDBNull(12) ? 0d : reader.GetDouble(12),
                            Discount = reader.IsDBNull(13) ? 1d : reader.GetDouble(13)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Writes the header, then every item, then the stock changes, all in one transaction. A
        /// failure at any step rolls back everything, and order.Id is assigned only after the
        /// commit succeeds.
        /// </summary>
        public static void Insert(SalesOrder order)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var transaction = conn.BeginTransaction())
            {
                long id = InsertHeader(conn, transaction, order);
                foreach (SalesOrderItem item in order.Items)
                    InsertItem(conn, transaction, id, item);
                // The stock effect is computed from the order held in memory, with the same kind,
                // warehouses and item quantities that were just written.
                ApplyOrderInventory(conn, transaction, order.Kind, order.WarehouseId, order.ToWarehouseId, order.Items, reverse: false);
                transaction.Commit();
                order.Id = id;
            }
            // This runs only when the transaction committed without an exception, so cached costs
            // are dropped after the stored data has changed.
            CostService.InvalidateCache();
        }

        /// <summary>
        /// Undoes the stock effect of the stored version of the document, then replaces the header
        /// and all item rows, then applies the stock effect of the new version. Item rows are
        /// deleted and inserted again, so they receive new ids.
        /// </summary>
        public static void Update(SalesOrder order)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var transaction = conn.BeginTransaction())
            {
                // The old kind, warehouses and items are read from the database, not from the
                // incoming order. This step must come before the item rows are deleted, or the
                // reversal would have nothing to undo.
                long? oldWarehouseId = ReadWarehouseId(conn, transaction, order.Id);
                long? oldToWarehouseId = ReadToWarehouseId(conn, transaction, order.Id);
                SalesDocKind oldKind = ReadKind(conn, transaction, order.Id);
                List<SalesOrderItem> oldItems = ReadItems(conn, transaction, order.Id);
                // The reversal uses the old kind and warehouses. A document whose kind or
                // warehouse changed therefore gives the stock back to the place it was taken from.
                ApplyOrderInventory(conn, transaction, oldKind, oldWarehouseId, oldToWarehouseId, oldItems, reverse: true);

                using (var delItems = new SQLiteCommand(
                    "DELETE FROM document_items WHERE document_id=@id", conn, transaction))
                {
                    delItems.Parameters.AddWithValue("@id", order.Id);
                    delItems.ExecuteNonQuery();
                }

                UpdateHeader(conn, transaction, order);

                foreach (SalesOrderItem item in order.Items)
                    InsertItem(conn, transaction, order.Id, item);
                ApplyOrderInventory(conn, transaction, order.Kind, order.WarehouseId, order.ToWarehouseId, order.Items, reverse: false);
                transaction.Commit();
            }
            CostService.InvalidateCache();
        }

        /// <summary>
        /// Uses the same reversal as Update, then removes the item rows before the header row, all
        /// inside one transaction.
        /// </summary>
        public static void Delete(long documentId)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var transaction = conn.BeginTransaction())
            {
                long? warehouseId = ReadWarehouseId(conn, transaction, documentId);
                long? toWarehouseId = ReadToWarehouseId(conn, transaction, documentId);
                // A missing row or an unrecognised type string reads as Sale, so the stored items
                // are then reversed as a sale.
                SalesDocKind kind = ReadKind(conn, transaction, documentId);
                List<SalesOrderItem> items = ReadItems(conn, transaction, documentId);
                ApplyOrderInventory(conn, transaction, kind, warehouseId, toWarehouseId, items, reverse: true);

                using (var delItems = new SQLiteCommand(
                    "DELETE FROM document_items WHERE document_id=@id", conn, transaction))
                {
                    delItems.Parameters.AddWithValue("@id", documentId);
                    delItems.ExecuteNonQuery();
                }
                using (var delHeader = new SQLiteCommand(
                    "DELETE FROM documents WHERE id=@id", conn, transaction))
                {
                    delHeader.Parameters.AddWithValue("@id", documentId);
                    delHeader.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            CostService.InvalidateCache();
        }

        /// <summary>单据的库存影响：按单据类型应用/撤销（盘点单按差额调整，调拨在两个仓库间移动）。</summary>
        private static void ApplyOrderInventory(SQLiteConnection conn, SQLiteTransaction transaction, SalesDocKind kind,
            long? warehouseId, long? toWarehouseId, IEnumerable<SalesOrderItem> items, bool reverse)
        {
            // Reversing multiplies every change by -1. Applying a document and then reversing it
            // leaves inventory unchanged.
            double sign = reverse ? -1d : 1d;
            foreach (SalesOrderItem it in items)
            {
                // Items without a product have no inventory row to adjust.
                if (it.ProductId == null)
                    continue;
                if (SalesOrder.IsTransferKind(kind))
                {
                    // 调拨：源仓库扣减、目标仓库增加
                    if (warehouseId != null)
                        ApplyInventory(conn, transaction, it.ProductId.Value, warehouseId.Value, -sign * it.Quantity);
                    if (toWarehouseId != null)
                        ApplyInventory(conn, transaction, it.ProductId.Value, toWarehouseId.Value, sign * it.Quantity);
                }
                else if (warehouseId != null)
                {
                    // For kinds other than transfers, a document without a warehouse changes no
                    // stock.
                    ApplyInventory(conn, transaction, it.ProductId.Value, warehouseId.Value, sign * ItemDelta(kind, it));
                }
            }
        }

        private static long InsertHeader(SQLiteConnection conn, SQLiteTransaction transaction, SalesOrder order)
        {
            using (var cmd = new SQLiteCommand(InsertHeaderSql, conn, transaction))
            {
                AddHeaderParameters(cmd, order);
                cmd.ExecuteNonQuery();
            }
            // last_insert_rowid is per connection, so it returns the header row just inserted on
            // this same connection.
            using (var idCmd = new SQLiteCommand("SELECT last_insert_rowid()", conn, transaction))
                return Convert.ToInt64(idCmd.ExecuteScalar());
        }

        private static void UpdateHeader(SQLiteConnection conn, SQLiteTransaction transaction, SalesOrder order)
        {
            using (var cmd = new SQLiteCommand(
                "UPDATE documents SET type=@type, code=@code, date=@date, party_id=@party, party_type=@partytype, warehouse_id=@warehouse, to_warehouse_id=@towarehouse, "
                + "handler=@handler, account_id=@account, total_amount=@total, paid_amount=@paid, discount=@discount, remark=@remark, delivery_address=@delivery WHERE id=@id", conn, transaction))
            {
                AddHeaderParameters(cmd, order);
                // @id is added after the shared parameters, because AddHeaderParameters does not
                // supply it.
                cmd.Parameters.AddWithValue("@id", order.Id);
                cmd.ExecuteNonQuery();
            }
        }

        private static void AddHeaderParameters(SQLiteCommand cmd, SalesOrder order)
        {
            cmd.Parameters.AddWithValue("@type", order.DocTypeName);
            // Null references and empty nullable ids are stored as SQL NULL. The numeric totals
            // are always written as values.
            cmd.Parameters.AddWithValue("@code", (object)order.Code ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@date", (object)order.Date ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@party", (object)order.CustomerId ?? DBNull.Value);
            // Purchase kinds record the party as a supplier; every other kind records it as a
            // customer.
            cmd.Parameters.AddWithValue("@partytype", SalesOrder.IsPurchaseKind(order.Kind) ? "供应商" : "客户");
            cmd.Parameters.AddWithValue("@warehouse", (object)order.WarehouseId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@towarehouse", (object)order.ToWarehouseId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@handler", (object)order.Handler ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@account", (object)order.AccountId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@total", order.TotalAmount);
            cmd.Parameters.AddWithValue("@paid", order.PaidAmount);
            cmd.Parameters.AddWithValue("@discount", order.Discount);
            cmd.Parameters.AddWithValue("@remark", (object)order.Remark ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@delivery", (object)order.DeliveryAddress ?? DBNull.Value);
            // The creation time is local time in the text form yyyy-MM-dd HH:mm:ss.
            cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private static void InsertItem(SQLiteConnection conn, SQLiteTransaction transaction, long documentId, SalesOrderItem item)
        {
            using (var cmd = new SQLiteCommand(
                "INSERT INTO document_items (document_id, product_id, quantity, price, amount, remark, book_quantity, discount) "
                + "VALUES (@doc, @product, @quantity, @price, @amount, @remark, @book, @discount)", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@doc", documentId);
                cmd.Parameters.AddWithValue("@product", (object)item.ProductId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@quantity", item.Quantity);
                cmd.Parameters.AddWithValue("@price", item.Price);
                // Amount is taken from the item as it is, not recomputed from quantity, price and
                // discount here.
                cmd.Parameters.AddWithValue("@amount", item.Amount);
                cmd.Parameters.AddWithValue("@remark", (object)item.Remark ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@book", item.BookQuantity);
                cmd.Parameters.AddWithValue("@discount", item.Discount);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the signed stock change of one item before the reverse sign is applied. For a
        /// stocktake it is counted minus book quantity: counting 8 against a book quantity of 10
        /// gives -2. Every other kind uses the kind's inventory sign times the quantity.
        /// </summary>
        private static double ItemDelta(SalesDocKind kind, SalesOrderItem item)
        {
            if (SalesOrder.IsStocktakingKind(kind))
                return item.Quantity - item.BookQuantity;
            return SalesOrder.InventorySignOf(kind) * item.Quantity;
        }

        private static SalesDocKind ReadKind(SQLiteConnection conn, SQLiteTransaction transaction, long documentId)
        {
            string type = null;
            using (var cmd = new SQLiteCommand("SELECT type FROM documents WHERE id=@id", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@id", documentId);
                object v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value) type = Convert.ToString(v);
            }
            // The stored type strings are matched exactly (ordinal, case-sensitive) back to kinds.
            // Anything else, including NULL, falls through to Sale.
            if (string.Equals(type, "销售退货单", StringComparison.Ordinal)) return SalesDocKind.SaleReturn;
            if (string.Equals(type, "进货单", StringComparison.Ordinal)) return SalesDocKind.Purchase;
            if (string.Equals(type, "进货退货单", StringComparison.Ordinal)) return SalesDocKind.PurchaseReturn;
            if (string.Equals(type, "盘点单", StringComparison.Ordinal)) return SalesDocKind.Stocktaking;
            if (string.Equals(type, "调拨单", StringComparison.Ordinal)) return SalesDocKind.Transfer;
            if (string.Equals(type, "其它入库单", StringComparison.Ordinal)) return SalesDocKind.OtherIn;
            if (string.Equals(type, "其它出库单", StringComparison.Ordinal)) return SalesDocKind.OtherOut;
            return SalesDocKind.Sale;
        }

        private static long? ReadWarehouseId(SQLiteConnection conn, SQLiteTransaction transaction, long documentId)
        {
            using (var cmd = new SQLiteCommand("SELECT warehouse_id FROM documents WHERE id=@id", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@id", documentId);
                object v = cmd.ExecuteScalar();
                return (v == null || v == DBNull.Value) ? (long?)null : Convert.ToInt64(v);
            }
        }

        private static long? ReadToWarehouseId(SQLiteConnection conn, SQLiteTransaction transaction, long documentId)
        {
            using (var cmd = new SQLiteCommand("SELECT to_warehouse_id FROM documents WHERE id=@id", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@id", documentId);
                object v = cmd.ExecuteScalar();
                return (v == null || v == DBNull.Value) ? (long?)null : Convert.ToInt64(v);
            }
        }

        /// <summary>
        /// Loads only the fields that ApplyOrderInventory needs to undo a document, namely the
        /// product, the quantity and the book quantity, inside the caller's transaction.
        /// </summary>
        private static List<SalesOrderItem> ReadItems(SQLiteConnection conn, SQLiteTransaction transaction, long documentId)
        {
            var list = new List<SalesOrderItem>();
            using (var cmd = new SQLiteCommand(
                "SELECT product_id, IFNULL(quantity,0), IFNULL(book_quantity,0) FROM document_items WHERE document_id=@id", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@id", documentId);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        list.Add(new SalesOrderItem
                        {
                            ProductId = reader.IsDBNull(0) ? (long?)null : reader.GetInt64(0),
                            Quantity = reader.IsDBNull(1) ? 0d : reader.GetDouble(1),
                            BookQuantity = reader.IsDBNull(2) ? 0d : reader.GetDouble(2)
                        });
            }
            return list;
        }

        /// <summary>
        /// Adds delta to the product's stock row for that warehouse. When no row exists, it inserts
        /// one with delta as the quantity, so a first outbound movement creates a negative stock
        /// row. Zero rows updated is the only sign that the row is missing.
        /// </summary>
        private static void ApplyInventory(SQLiteConnection conn, SQLiteTransaction transaction, long productId, long warehouseId, double delta)
        {
            bool updated;
            using (var update = new SQLiteCommand(
                "UPDATE inventory SET quantity = quantity + @delta WHERE product_id=@product AND warehouse_id=@warehouse", conn, transaction))
            {
                update.Parameters.AddWithValue("@delta", delta);
                update.Parameters.AddWithValue("@product", productId);
                update.Parameters.AddWithValue("@warehouse", warehouseId);
                updated = update.ExecuteNonQuery() > 0;
            }
            if (!updated)
            {
                using (var insert = new SQLiteCommand(
                    "INSERT INTO inventory (product_id, warehouse_id, quantity) VALUES (@product, @warehouse, @delta)", conn, transaction))
                {
                    insert.Parameters.AddWithValue("@product", productId);
                    insert.Parameters.AddWithValue("@warehouse", warehouseId);
                    insert.Parameters.AddWithValue("@delta", delta);
                    insert.ExecuteNonQuery();
                }
            }
        }

        private static string ReadString(SQLiteDataReader reader, int index)
        {
            // Returns null for SQL NULL. Most columns read through this helper are already wrapped
            // in IFNULL, so they arrive as empty strings instead.
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }
    }
}
