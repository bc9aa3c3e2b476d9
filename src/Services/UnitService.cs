/*
 * Reads and writes customer and supplier rows in the units table and computes each one's running
 * balance in SQL. Query splices ReceivableExpression into its select list and binds the type
 * parameters it needs through AddDocTypeParameters. The write methods share AddParameters, which
 * passes the type through NormalizeType, so stored types are only ever the two Unit constants.
 * Insert goes through InsertMany, so single and batch inserts run the same transactional code.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>
    /// 往来单位（客户/供应商）：基本资料的增删改查与当前应收。
    /// </summary>
    public static class UnitService
    {
        // 客户/供应商：期初应收 + 各类单据未结金额 = 当前往来余额。
        // The same formula is used for customers and suppliers. For a supplier the positive sign on
        // purchases means the result is what is owed to that supplier. Reads alias u (units) and
        // needs the document type parameters bound by AddDocTypeParameters.
        public const string ReceivableExpression =
            "IFNULL(u.opening_receivable, 0) " +
            "  + IFNULL((SELECT SUM(d.total_amount - IFNULL(d.discount,0) - IFNULL(d.paid_amount,0)) " +
            "             FROM documents d WHERE d.party_id=u.id AND d.type=@sale), 0) " +
            "  - IFNULL((SELECT SUM(d.total_amount - IFNULL(d.discount,0) - IFNULL(d.paid_amount,0)) " +
            "             FROM documents d WHERE d.party_id=u.id AND d.type=@saleReturn), 0) " +
            "  + IFNULL((SELECT SUM(d.total_amount - IFNULL(d.discount,0) - IFNULL(d.paid_amount,0)) " +
            "             FROM documents d WHERE d.party_id=u.id AND d.type=@purchase), 0) " +
            "  - IFNULL((SELECT SUM(d.total_amount - IFNULL(d.discount,0) - IFNULL(d.paid_amount,0)) " +
            "             FROM documents d WHERE d.party_id=u.id AND d.type=@purchaseReturn), 0) " +
            "  - IFNULL((SELECT SUM(d.total_amount - IFNULL(d.discount,0)) " +
            "             FROM documents d WHERE d.party_id=u.id AND d.type=@receipt), 0) " +
            "  - IFNULL((SELECT SUM(d.total_amount - IFNULL(d.discount,0)) " +
            "             FROM documents d WHERE d.party_id=u.id AND d.type=@payment), 0) ";

        /// <summary>绑定 ReceivableExpression 用到的单据类型参数。</summary>
        public static void AddDocTypeParameters(SQLiteCommand cmd)
        {
            // Every command that embeds ReceivableExpression must call this, since all six of
            // these parameters appear in it.
            cmd.Parameters.AddWithValue("@sale", "销售单");
            cmd.Parameters.AddWithValue("@saleReturn", "销售退货单");
            cmd.Parameters.AddWithValue("@purchase", "进货单");
            cmd.Parameters.AddWithValue("@purchaseReturn", "进货退货单");
            cmd.Parameters.AddWithValue("@receipt", "收款单");
            cmd.Parameters.AddWithValue("@payment", "付款单");
        }

        /// <summary>“供应商”：文字含“供”；其余（含留空）按客户处理。</summary>
        public static string NormalizeType(string text)
        {
            // Any text containing 供 counts as supplier; null, empty or anything else becomes
            // customer.
            return (text ?? string.Empty).Contains("供") ? Unit.TypeSupplier : Unit.TypeCustomer;
        }

        public static List<Unit> Query(string keyword, string type)
        {
            var list = new List<Unit>();
            // The expression ends with a space, which keeps FROM apart from it. E.g. opening 100,
            // a sale of 500 with discount 20 and 300 paid adds 180, and a receipt of 150 subtracts
            // 150, giving 130; receipts and payments count their whole amount less discount, not
            // paid_amount.
            string sql = "SELECT u.id, u.type, u.name, u.contact, u.phone, u.address, u.remark, IFNULL(u.opening_receivable, 0), "
                         + ReceivableExpression + "FROM units u";
            var where = new List<string>();
            bool hasKeyword = !string.IsNullOrWhiteSpace(keyword);
            // The single @k parameter is reused for all five columns, so a keyword matching any of
            // them selects the unit.
            if (hasKeyword) where.Add("(u.name LIKE @k OR u.contact LIKE @k OR u.phone LIKE @k OR u.address LIKE @k OR u.remark LIKE @k)");
            bool hasType = !string.IsNullOrWhiteSpace(type);
            // The type filter is an exact match on the stored text and is not normalized.
            if (hasType) where.Add("u.type=@type");
            if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
            sql += " ORDER BY u.id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddDocTypeParameters(cmd);
                // The keyword is trimmed and wrapped in % for a substring LIKE.
                if (hasKeyword) cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
                if (hasType) cmd.Parameters.AddWithValue("@type", type);
                // Columns 0 to 7 are stored fields; column 8 is the computed balance, read as 0
                // when NULL.
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new Unit
                        {
                            Id = reader.GetInt64(0),
                            Type = ReadString(reader, 1),
                            Name = ReadString(reader, 2),
                            Contact = ReadString(reader, 3),
                            Phone = ReadString(reader, 4),
                            Address = ReadString(reader, 5),
                            Remark = ReadString(reader, 6),
                            OpeningReceivable = reader.GetDouble(7),
                            Receivable = reader.IsDBNull(8) ? 0 : reader.GetDouble(8)
                        });
                    }
                }
            }
            return list;
        }

        private const string InsertSql =
            "INSERT INTO units (type, name, contact, phone, address, remark, opening_receivable) " +
            "VALUES (@type, @name, @contact, @phone, @address, @remark, @opening)";

        public static void Insert(Unit unit)
        {
            InsertMany(new[] { unit });
        }

        /// <summary>一次插入多条（整批作为一个事务，用于导入）；新编号写回每一行。</summary>
        public static void InsertMany(IList<Unit> units)
        {
            // Null or empty input returns without opening a connection.
            if (units == null || units.Count == 0) return;
            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var unit in units)
                {
                    using (var cmd = new SQLiteCommand(InsertSql, conn, tx))
                    {
                        AddParameters(cmd, unit);
                        cmd.ExecuteNonQuery();
                    }
                    // LastInsertRowId is read on the same connection right after each insert, so
                    // each object receives its own new id.
                    unit.Id = conn.LastInsertRowId;
                }
                // Commit happens only after every row is inserted; if any insert throws, the
                // transaction is disposed uncommitted and none of the batch is kept.
                tx.Commit();
            }
        }

        public static void Update(Unit unit)
        {
            const string sql =
                "UPDATE units SET type=@type, name=@name, contact=@contact, phone=@phone, address=@address, " +
                "remark=@remark, opening_receivable=@opening WHERE id=@id";
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddParameters(cmd, unit);
                cmd.Parameters.AddWithValue("@id", unit.Id);
                // Matches by Id only; an Id with no row changes nothing and raises no error.
                cmd.ExecuteNonQuery();
            }
        }

        public static void Delete(long id)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("DELETE FROM units WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                // Only the units row is removed; documents referring to it through party_id are
                // not touched by this method.
                cmd.ExecuteNonQuery();
            }
        }

        private static void AddParameters(SQLiteCommand cmd, Unit unit)
        {
            cmd.Parameters.AddWithValue("@type", NormalizeType(unit.Type));
            // Null strings are stored as NULL, which ReadString turns back into null on reading.
            cmd.Parameters.AddWithValue("@name", (object)unit.Name ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@contact", (object)unit.Contact ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@phone", (object)unit.Phone ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@address", (object)unit.Address ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@remark", (object)unit.Remark ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@opening", unit.OpeningReceivable);
        }

        private static string ReadString(SQLiteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }
    }
}
