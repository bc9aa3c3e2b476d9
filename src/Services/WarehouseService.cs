/*
 * Stores and lists warehouse rows with name, location and remark. Query builds its SQL from an
 * optional keyword. Insert routes through InsertMany, so single and batch inserts share one
 * transactional path, and every write binds its columns through AddParameters.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>
    /// 仓库信息：基本资料的增删改查。
    /// </summary>
    public static class WarehouseService
    {
        public static List<Warehouse> Query(string keyword)
        {
            var list = new List<Warehouse>();
            string sql = "SELECT id, name, location, remark FROM warehouses";
            bool hasKeyword = !string.IsNullOrWhiteSpace(keyword);
            // The keyword matches a substring of name, location or remark; with no keyword all
            // warehouses are listed by id.
            if (hasKeyword) sql += " WHERE name LIKE @k OR location LIKE @k OR remark LIKE @k";
            sql += " ORDER BY id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // Trimmed before wrapping in %, so surrounding spaces do not affect matching.
                if (hasKeyword) cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new Warehouse
                        {
                            Id = reader.GetInt64(0),
                            Name = ReadString(reader, 1),
                            Location = ReadString(reader, 2),
                            Remark = ReadString(reader, 3)
                        });
                    }
                }
            }
            return list;
        }

        private const string InsertSql =
            "INSERT INTO warehouses (name, location, remark) VALUES (@name, @location, @remark)";

        public static void Insert(Warehouse warehouse)
        {
            InsertMany(new[] { warehouse });
        }

        /// <summary>一次插入多条（整批作为一个事务，用于导入）；新编号写回每一行。</summary>
        public static void InsertMany(IList<Warehouse> warehouses)
        {
            // Null or empty input returns before any connection is opened.
            if (warehouses == null || warehouses.Count == 0) return;
            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var warehouse in warehouses)
                {
                    using (var cmd = new SQLiteCommand(InsertSql, conn, tx))
                    {
                        AddParameters(cmd, warehouse);
                        cmd.ExecuteNonQuery();
                    }
                    // Read on the same connection straight after the insert, so each object gets
                    // the id of its own row.
                    warehouse.Id = conn.LastInsertRowId;
                }
                // Nothing is committed until all rows are in; an exception in any insert leaves
                // the transaction uncommitted and the batch is dropped.
                tx.Commit();
            }
        }

        public static void Update(Warehouse warehouse)
        {
            const string sql = "UPDATE warehouses SET name=@name, location=@location, remark=@remark WHERE id=@id";
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddParameters(cmd, warehouse);
                cmd.Parameters.AddWithValue("@id", warehouse.Id);
                // Matches on Id only; if no row has that Id, nothing changes and no error is
                // raised.
                cmd.ExecuteNonQuery();
            }
        }

        public static void Delete(long id)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("DELETE FROM warehouses WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                // Removes only the warehouses row; nothing here checks other tables for references
                // to it.
                cmd.ExecuteNonQuery();
            }
        }

        private static void AddParameters(SQLiteCommand cmd, Warehouse warehouse)
        {
            // Null text is bound as DBNull so the column stores NULL, which ReadString returns as
            // null.
            cmd.Parameters.AddWithValue("@name", (object)warehouse.Name ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@location", (object)warehouse.Location ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@remark", (object)warehouse.Remark ?? DBNull.Value);
        }

        private static string ReadString(SQLiteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }
    }
}
