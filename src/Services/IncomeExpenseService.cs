/*
 * Stores income and expense items, each with a name, a type and a remark, in the
 * income_expense_items table. Query builds its WHERE clause only from the filters that are
 * present. Inserts go through a single transactional batch path, and updates reuse the same
 * parameter binding. NormalizeType maps free text onto the two type labels, and a null type is
 * stored as 收入 on write.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>
    /// 收支项目的增删改查。
    /// </summary>
    public static class IncomeExpenseService
    {
        /// <summary>把参数规整成 收入/支出 两个口径。</summary>
        public static string NormalizeType(string text)
        {
            // Null input becomes an empty string before trimming, and empty text falls through to
            // 收入.
            string value = (text ?? string.Empty).Trim();
            // Any of 支, 付 or 出 anywhere in the text selects 支出. For example, 付款 gives 支出, while 收款
            // or 其他 gives 收入.
            return (value.Contains("支") || value.Contains("付") || value.Contains("出")) ? "支出" : "收入";
        }

        /// <summary>
        /// Filters are combined with AND. The type is matched exactly, so callers are expected to
        /// pass one of the stored labels.
        /// </summary>
        public static List<IncomeExpenseItem> Query(string keyword, string type)
        {
            var list = new List<IncomeExpenseItem>();
            string sql = "SELECT id, name, type, remark FROM income_expense_items";
            var where = new List<string>();
            bool hasKeyword = !string.IsNullOrWhiteSpace(keyword);
            bool hasType = !string.IsNullOrWhiteSpace(type);
            if (hasKeyword) where.Add("(name LIKE @k OR remark LIKE @k)");
            if (hasType) where.Add("type=@type");
            // With both filters the SQL ends "WHERE (name LIKE @k OR remark LIKE @k) AND
            // type=@type ORDER BY id". The parentheses keep the OR inside the keyword filter.
            if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
            sql += " ORDER BY id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // The keyword is trimmed and wrapped in % so it matches as a substring of name or
                // remark.
                if (hasKeyword) cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
                // The type is bound as given, without trimming, unlike the keyword.
                if (hasType) cmd.Parameters.AddWithValue("@type", type);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new IncomeExpenseItem
                        {
                            Id = reader.GetInt64(0),
                            Name = ReadString(reader, 1),
                            Type = ReadString(reader, 2),
                            Remark = ReadString(reader, 3)
                        });
                    }
                }
            }
            return list;
        }

        private const string InsertSql =
            "INSERT INTO income_expense_items (name, type, remark) VALUES (@name, @type, @remark)";

        public static void Insert(IncomeExpenseItem item)
        {
            // A single item goes through the batch path and gets its own one-row transaction.
            InsertMany(new[] { item });
        }

        /// <summary>一次插入多条（整批作为一个事务，用于导入）。</summary>
        public static void InsertMany(IList<IncomeExpenseItem> items)
        {
            // A null or empty list returns without opening a connection.
            if (items == null || items.Count == 0) return;
            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                // If any row fails, Commit is skipped and disposing the transaction rolls back
                // every row of the batch.
                foreach (var item in items)
                {
                    using (var cmd = new SQLiteCommand(InsertSql, conn, tx))
                    {
                        AddParameters(cmd, item);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
        }

        public static void Update(IncomeExpenseItem item)
        {
            // Overwrites all three columns on the matching id. An unknown id changes nothing and
            // raises no error.
            const string sql = "UPDATE income_expense_items SET name=@name, type=@type, remark=@remark WHERE id=@id";
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddParameters(cmd, item);
                cmd.Parameters.AddWithValue("@id", item.Id);
                cmd.ExecuteNonQuery();
            }
        }

        public static void Delete(long id)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("DELETE FROM income_expense_items WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        private static void AddParameters(SQLiteCommand cmd, IncomeExpenseItem item)
        {
            cmd.Parameters.AddWithValue("@name", (object)item.Name ?? DBNull.Value);
            // A null type is written as 收入, which matches NormalizeType's default, so this class
            // never writes NULL to the type column. Name and remark may still be NULL.
            cmd.Parameters.AddWithValue("@type", item.Type ?? "收入");
            cmd.Parameters.AddWithValue("@remark", (object)item.Remark ?? DBNull.Value);
        }

        /// <summary>
        /// Turns a database NULL into a C# null instead of letting GetString throw.
        /// </summary>
        private static string ReadString(SQLiteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }
    }
}
