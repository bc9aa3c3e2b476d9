/*
 * Reads, filters and writes rows of the order_entries table through short-lived SQLite connections
 * from DatabaseService. Query builds its WHERE clause from a keyword and two optional date bounds,
 * and maps each row to an OrderEntry. Insert, InsertMany and Update bind the same entry parameters
 * through AddParameters, and each caller adds its own @created or @id afterwards. Insert and
 * InsertMany copy the generated row id back onto each entry object.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>
    /// Data access for the order-entry module.
    /// </summary>
    public static class OrderEntryService
    {
        /// <summary>query-filter field label -> database column (for 字段搜索).</summary>
        private static readonly Dictionary<string, string> FieldColumns =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "物料编码", "material_code" },
                { "报价书编码", "quote_code" },
                { "物料描述", "material_desc" },
                { "计划申报人", "applicant" },
                { "计划申报部门", "department" },
                { "备注1", "remark" },
                { "备注2", "remark2" }
            };

        /// <summary>
        /// Query entries. field: null for 全字段搜索 (any column),
        /// otherwise one of the labels in FieldColumns.
        /// dateFrom / dateTo filter on quote_start_date; pass null to skip.
        /// </summary>
        public static List<OrderEntry> Query(string field, string keyword, string dateFrom, string dateTo)
        {
            var list = new List<OrderEntry>();
            // The column order here fixes the ordinals read back when OrderEntry objects are built
            // below.
            var sql = "SELECT id, material_code, quote_code, material_desc, quote_start_date, unit, quantity, price, total, applicant, department, remark, remark2, created_at FROM order_entries";

            var where = string.Empty;
            // The keyword test ignores whitespace-only input, but the date tests below only skip
            // null or empty strings, so a date of " " still adds a filter.
            var hasKeyword = !string.IsNullOrWhiteSpace(keyword);
            if (hasKeyword)
            {
                string col;
                // A null field, or a label missing from FieldColumns, falls back to searching all
                // seven text columns. The column name pasted into the SQL only ever comes from
                // FieldColumns values.
                if (field != null && FieldColumns.TryGetValue(field, out col))
                {
                    where = " WHERE " + col + " LIKE @k";
                }
                else
                {
                    where = " WHERE (material_code LIKE @k OR quote_code LIKE @k OR material_desc LIKE @k"
                          + " OR applicant LIKE @k OR department LIKE @k OR remark LIKE @k OR remark2 LIKE @k)";
                }
            }
            // Each date clause starts with WHERE when nothing precedes it, otherwise with AND. For
            // example, no keyword plus both dates gives " WHERE quote_start_date >= @from AND
            // quote_start_date <= @to".
            if (!string.IsNullOrEmpty(dateFrom))
                where = where + (where.Length == 0 ? " WHERE" : " AND") + " quote_start_date >= @from";
            if (!string.IsNullOrEmpty(dateTo))
                where = where + (where.Length == 0 ? " WHERE" : " AND") + " quote_start_date <= @to";
            // Rows come back in id order, which for inserted rows follows insertion order.
            sql = sql + where + " ORDER BY id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // These three conditions must match the ones that built the WHERE clause, so every
                // placeholder in the SQL gets exactly one bound value.
                if (hasKeyword)
                    cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
                if (!string.IsNullOrEmpty(dateFrom))
                    cmd.Parameters.AddWithValue("@from", dateFrom);
                if (!string.IsNullOrEmpty(dateTo))
                    cmd.Parameters.AddWithValue("@to", dateTo);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The ordinals 0 to 13 follow the SELECT list, so adding or reordering a
                        // column there means shifting these indexes. Id is read without a NULL
                        // check.
                        list.Add(new OrderEntry
                        {
                            Id = reader.GetInt64(0),
                            MaterialCode = ReadString(reader, 1),
                            QuoteCode = ReadString(reader, 2),
                            MaterialDesc = ReadString(reader, 3),
                            QuoteStartDate = ReadString(reader, 4),
                            Unit = ReadString(reader, 5),
                            Quantity = ReadDouble(reader, 6),
                            Price = ReadDouble(reader, 7),
                            Total = ReadDouble(reader, 8),
                            Applicant = ReadString(reader, 9),
                            Department = ReadString(reader, 10),
                            Remark = ReadString(reader, 11),
                            Remark2 = ReadString(reader, 12),
                            CreatedAt = ReadString(reader, 13)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>Insert a new row; the new Id is stored back onto the entry.</summary>
        public static void Insert(OrderEntry entry)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(
                "INSERT INTO order_entries (material_code, quote_code, material_desc, quote_start_date, unit, quantity, price, total, applicant, department, remark, remark2, created_at) "
                + "VALUES (@code, @quote, @desc, @date, @unit, @quantity, @price, @total, @applicant, @department, @remark, @remark2, @created)", conn))
            {
                // The caller supplies @created, so inserted rows record local time and created_at
                // is never taken from the entry.
                AddParameters(cmd, entry);
                cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();
                // LastInsertRowId is read on the same connection right after the insert, before
                // the connection is disposed.
                entry.Id = conn.LastInsertRowId;
            }
        }

        /// <summary>
        /// Insert many rows inside one transaction (batch add). Each entry's Id is
        /// set back in the same order as entries. Empty/null list is a no-op.
        /// </summary>
        public static void InsertMany(IList<OrderEntry> entries)
        {
            // A null or empty list returns before any connection or transaction is opened.
            if (entries == null || entries.Count == 0) return;
            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                // One timestamp is taken before the loop, so every row in the batch gets the same
                // created_at.
                var created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                foreach (var entry in entries)
                {
                    using (var cmd = new SQLiteCommand(
                        "INSERT INTO order_entries (material_code, quote_code, material_desc, quote_start_date, unit, quantity, price, total, applicant, department, remark, remark2, created_at) "
                        + "VALUES (@code, @quote, @desc, @date, @unit, @quantity, @price, @total, @applicant, @department, @remark, @remark2, @created)", conn, tx))
                    {
                        AddParameters(cmd, entry);
                        cmd.Parameters.AddWithValue("@created", created);
                        cmd.ExecuteNonQuery();
                    }
                    // Ids are assigned as each row is inserted. If a later insert throws, the
                    // transaction is disposed without Commit and its rows are rolled back, but Ids
                    // already set stay on the earlier entry objects.
                    entry.Id = conn.LastInsertRowId;
                }
                tx.Commit();
            }
        }

        /// <summary>Update an existing row by its Id.</summary>
        public static void Update(OrderEntry entry)
        {
            // The SET list leaves created_at out, so an update keeps the original creation time.
            // An Id that matches no row updates nothing and raises no error.
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(
                "UPDATE order_entries SET material_code=@code, quote_code=@quote, material_desc=@desc, quote_start_date=@date, unit=@unit, quantity=@quantity, price=@price, total=@total, applicant=@applicant, department=@department, remark=@remark, remark2=@remark2 WHERE id=@id", conn))
            {
                AddParameters(cmd, entry);
                cmd.Parameters.AddWithValue("@id", entry.Id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Delete the row with the given Id.</summary>
        public static void Delete(long id)
        {
            // Deleting an id that does not exist affects zero rows and does not throw.
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("DELETE FROM order_entries WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        private static void AddParameters(SQLiteCommand cmd, OrderEntry entry)
        {
            cmd.Parameters.AddWithValue("@code", (object)entry.MaterialCode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@quote", (object)entry.QuoteCode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@desc", (object)entry.MaterialDesc ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@date", (object)entry.QuoteStartDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@unit", (object)entry.Unit ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@quantity", entry.Quantity);
            cmd.Parameters.AddWithValue("@price", entry.Price);
            cmd.Parameters.AddWithValue("@total", entry.Total);
            cmd.Parameters.AddWithValue("@applicant", (object)entry.Applicant ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@department", (object)entry.Department ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@remark", (object)entry.Remark ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@remark2", (object)entry.Remark2 ?? DBNull.Value);
        }

        private static string ReadString(SQLiteDataReader reader, int index)
        {
            // A NULL column reads back as a null string, which mirrors the DBNull mapping used on
            // write.
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }

        private static double ReadDouble(SQLiteDataReader reader, int index)
        {
            // A NULL numeric column reads back as 0.0, so after loading, a stored NULL cannot be
            // told apart from a stored zero.
            return reader.IsDBNull(index) ? 0.0 : reader.GetDouble(index);
        }
    }
}
