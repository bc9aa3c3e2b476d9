/*
 * Reads and writes rows of the accounts table over connections from
 * DatabaseService.CreateConnection, and numbers accounts with codes made of ZH plus five digits. A
 * new code is found by scanning all stored codes for the highest ZH number and adding one. Query
 * adds BalanceDeltaExpression to each row. The returned Account then carries both the stored
 * opening balance and a current balance that includes money documents and amounts paid on trade
 * documents. InsertMany fills blank codes and inserts a whole batch in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>账户数据访问：账户编号自动生成、列表/新增/修改/删除。</summary>
    public static class AccountService
    {
        private const string CodePrefix = "ZH";

        /// <summary>账户余额公式（仅作用于当前行 a）：期初余额 + 该账户的业务流水影响。</summary>
        public const string BalanceDeltaExpression =
            "IFNULL((SELECT SUM(CASE " +
            "  WHEN d.type=@receipt OR d.type=@income THEN i.amount " +
            "  WHEN d.type=@payment OR d.type=@expense THEN -i.amount " +
            "  WHEN d.type=@transfer AND i.account_id=a.id THEN -i.amount " +
            "  WHEN d.type=@transfer AND i.to_account_id=a.id THEN i.amount " +
            "  ELSE 0 END) FROM money_items i JOIN documents d ON d.id=i.document_id " +
            "WHERE i.account_id=a.id OR i.to_account_id=a.id), 0) " +
            "+ IFNULL((SELECT SUM(CASE " +
            "  WHEN d.type=@sale OR d.type=@purchaseReturn THEN IFNULL(d.paid_amount,0) " +
            "  ELSE -IFNULL(d.paid_amount,0) END) FROM documents d WHERE d.account_id=a.id " +
            "  AND d.type IN (@sale, @saleReturn, @purchase, @purchaseReturn)), 0)";

        /// <summary>生成下一个账户编号（ZH00001、ZH00002…），基于现有最大编号递增。</summary>
        public static string GenerateNextCode() => BuildCode(MaxCodeNumber(GetAllCodes()) + 1);

        /// <summary>
        /// D5 pads to at least five digits: 7 → ZH00007, while 123456 → ZH123456 with no
        /// truncation.
        /// </summary>
        public static string BuildCode(int number) => CodePrefix + number.ToString("D5");

        /// <summary>
        /// Null and empty codes are filtered out in SQL; MaxCodeNumber still guards against them.
        /// </summary>
        public static List<string> GetAllCodes()
        {
            var list = new List<string>();
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("SELECT code FROM accounts WHERE code IS NOT NULL AND code<>''", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read()) list.Add(reader.GetString(0));
            }
            return list;
        }

        /// <summary>
        /// A code counts only when it starts with the prefix, in any case, and the rest parses as
        /// an int; e.g. ZH00003, zh12, A9 and ZHx give 12. Returns 0 when nothing qualifies, so the
        /// first generated code is ZH00001.
        /// </summary>
        public static int MaxCodeNumber(IEnumerable<string> codes)
        {
            var max = 0;
            foreach (var code in codes)
            {
                if (string.IsNullOrEmpty(code)) continue;
                if (code.Length <= CodePrefix.Length || !code.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (!int.TryParse(code.Substring(CodePrefix.Length), out var n)) continue;
                if (n > max) max = n;
            }
            return max;
        }

        /// <summary>把账户类型规范为常用的 现金/银行/微信/支付宝 其中之一，无法识别时为“其他”。</summary>
        public static string NormalizeType(string text)
        {
            // The order of the checks decides mixed text: a value containing both 微信 and 银行
            // becomes 微信. Empty or null input defaults to 现金.
            var value = (text ?? string.Empty).Trim();
            if (value.Length == 0) return "现金";
            if (value.Contains("微信")) return "微信";
            if (value.Contains("支付宝")) return "支付宝";
            if (value.Contains("银行")) return "银行";
            if (value.Contains("现金")) return "现金";
            return "其他";
        }

        public static List<Account> Query(string keyword, string type)
        {
            var list = new List<Account>();
            // Columns 0–5 come straight from the row with IFNULL defaults; column 6 is the
            // computed delta.
            var sql = "SELECT a.id, IFNULL(a.code,''), IFNULL(a.name,''), IFNULL(a.type,''), IFNULL(a.balance,0), IFNULL(a.remark,''), "
                      + BalanceDeltaExpression + " AS delta FROM accounts a";

            var where = new List<string>();
            var hasKw = !string.IsNullOrWhiteSpace(keyword);
            // The keyword is a substring match on code, name or remark, the type is an exact
            // match, and the two filters combine with AND.
            if (hasKw) where.Add("(a.code LIKE @k OR a.name LIKE @k OR a.remark LIKE @k)");
            var hasType = !string.IsNullOrWhiteSpace(type);
            if (hasType) where.Add("a.type=@type");
            if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
            sql += " ORDER BY a.id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // The expression compares d.type against these names, so they must match the type
                // values stored in documents.
                cmd.Parameters.AddWithValue("@receipt", "收款单");
                cmd.Parameters.AddWithValue("@income", "收入单");
                cmd.Parameters.AddWithValue("@payment", "付款单");
                cmd.Parameters.AddWithValue("@expense", "支出单");
                cmd.Parameters.AddWithValue("@transfer", "转账单");
                cmd.Parameters.AddWithValue("@sale", "销售单");
                cmd.Parameters.AddWithValue("@saleReturn", "销售退货单");
                cmd.Parameters.AddWithValue("@purchase", "进货单");
                cmd.Parameters.AddWithValue("@purchaseReturn", "进货退货单");
                // The trimmed keyword is wrapped in % so LIKE matches it anywhere in the field.
                if (hasKw) cmd.Parameters.AddWithValue("@k", $"%{keyword.Trim()}%");
                if (hasType) cmd.Parameters.AddWithValue("@type", type);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var balance = reader.IsDBNull(4) ? 0 : reader.GetDouble(4);
                        var delta = reader.IsDBNull(6) ? 0 : reader.GetDouble(6);
                        // CurrentBalance is the stored balance plus delta; Balance stays the
                        // opening figure that Update writes back.
                        list.Add(new Account
                        {
                            Id = reader.GetInt64(0), Code = ReadString(reader, 1), Name = ReadString(reader, 2),
                            Type = ReadString(reader, 3), Balance = balance, CurrentBalance = balance + delta,
                            Remark = ReadString(reader, 5)
                        });
                    }
                }
            }
            return list;
        }

        public static void Insert(Account account) => InsertMany(new[] { account });

        /// <summary>批量新增账户，单次事务。</summary>
        public static void InsertMany(IList<Account> accounts)
        {
            if (accounts == null || accounts.Count == 0) return;
            const string sql = "INSERT INTO accounts (code, name, type, balance, remark) VALUES (@code, @name, @type, @balance, @remark)";
            // Read once from the stored codes before the transaction starts. Each blank code in
            // the batch takes the next number, e.g. with ZH00005 as the maximum, two blank
            // accounts get ZH00006 and ZH00007.
            var next = MaxCodeNumber(GetAllCodes());     // 留空编号时，从这里往后续
            using (var conn = DatabaseService.CreateConnection())
            using (var tran = conn.BeginTransaction())
            {
                foreach (var account in accounts)
                {
                    // The assigned code is written back into the caller's Account object, so the
                    // caller can see it after the call.
                    if (string.IsNullOrWhiteSpace(account.Code)) account.Code = BuildCode(++next);
                    using (var cmd = new SQLiteCommand(sql, conn, tran))
                    {
                        AddParameters(cmd, account);
                        cmd.ExecuteNonQuery();
                    }
                }
                // Nothing is committed until every row has been inserted, so an exception partway
                // through saves none of the batch.
                tran.Commit();
            }
        }

        public static void Update(Account account)
        {
            // Overwrites every editable column of the row with this Id; a missing Id updates
            // nothing and raises no error.
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("UPDATE accounts SET code=@code, name=@name, type=@type, balance=@balance, remark=@remark WHERE id=@id", conn))
            {
                AddParameters(cmd, account);
                cmd.Parameters.AddWithValue("@id", account.Id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes by primary key; an unknown id deletes nothing and raises no error.
        /// </summary>
        public static void Delete(long id)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("DELETE FROM accounts WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        private static void AddParameters(SQLiteCommand cmd, Account account)
        {
            // A blank code gets a fresh code from GenerateNextCode, which queries on its own
            // connection. InsertMany fills codes beforehand, so this branch matters mainly for
            // Update.
            cmd.Parameters.AddWithValue("@code", string.IsNullOrWhiteSpace(account.Code) ? GenerateNextCode() : account.Code);
            // A null name or remark is stored as SQL NULL, and a null type falls back to 现金.
            cmd.Parameters.AddWithValue("@name", (object)account.Name ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@type", account.Type ?? "现金");
            cmd.Parameters.AddWithValue("@balance", account.Balance);
            cmd.Parameters.AddWithValue("@remark", (object)account.Remark ?? DBNull.Value);
        }

        /// <summary>
        /// Returns null for SQL NULL instead of letting GetString throw.
        /// </summary>
        private static string ReadString(SQLiteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);
    }
}
