/*
 * Reads and writes rows of the employees table in SQLite and issues sequential employee codes made
 * of a fixed prefix plus a five-digit number. Each public method opens its own connection through
 * DatabaseService.CreateConnection and disposes it before returning, so calls share no connection
 * or transaction. A new code comes from reading every stored code, taking the largest number after
 * the prefix and adding one, so a code deleted from the top of the range can be issued again.
 * Single and batch inserts both run in a transaction, and inserts and updates bind their values
 * through the same helper.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    /// <summary>
    /// 人员档案：自动生成编号（YG00001、YG00002…）、基本资料的增删改查。
    /// </summary>
    public static class EmployeeService
    {
        /// <summary>
        /// Shared by BuildCode and MaxCodeNumber. If this changes, codes stored with the old prefix
        /// are no longer counted by MaxCodeNumber, and numbering starts again at 1.
        /// </summary>
        private const string CodePrefix = "YG";
        /// <summary>系统管理员固定编号（YG00001）。</summary>
        public static readonly string SystemAdminCode = BuildCode(1);
        /// <summary>系统管理员的默认姓名。</summary>
        public const string SystemAdminName = "系统管理员";

        /// <summary>取下一个可用编号（取现有最大编号 + 1）。</summary>
        public static string GenerateNextCode()
        {
            // With stored codes YG00003 and YG00012, MaxCodeNumber returns 12 and the result is
            // YG00013. With an empty table it returns 0 and the result is YG00001.
            return BuildCode(MaxCodeNumber(GetAllCodes()) + 1);
        }

        /// <summary>
        /// "D5" pads to at least five digits: 7 gives YG00007, while 123456 gives YG123456 with
        /// nothing cut off.
        /// </summary>
        public static string BuildCode(int number)
        {
            return CodePrefix + number.ToString("D5");
        }

        /// <summary>取出人员表中现有的全部编号。</summary>
        public static List<string> GetAllCodes()
        {
            // NULL and empty codes are filtered out in SQL, so the list holds only non-empty
            // strings, in whatever order SQLite returns them.
            var list = new List<string>();
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("SELECT code FROM employees WHERE code IS NOT NULL AND code<>''", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read()) list.Add(reader.GetString(0));
            }
            return list;
        }

        /// <summary>从编号集合里取最大的数字部分（如 YG00012 → 12）。</summary>
        public static int MaxCodeNumber(IEnumerable<string> codes)
        {
            // Starting at 0 means an empty collection, or one with no matching codes, yields 0, so
            // the next code is number 1.
            int max = 0;
            foreach (var code in codes)
            {
                if (string.IsNullOrEmpty(code)) continue;
                // A code that is only the prefix has no number part, so it is skipped before
                // Substring runs.
                if (code.Length <= CodePrefix.Length) continue;
                // The prefix match ignores case, so yg00005 counts as 5.
                if (!code.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                // Tails that are not integers, such as YG12A, or are too large for int, fail
                // TryParse and are ignored.
                if (int.TryParse(code.Substring(CodePrefix.Length), out int n) && n > max) max = n;
            }
            return max;
        }

        /// <summary>
        /// Returns every employee ordered by id when the keyword is null or whitespace. Otherwise
        /// it matches the trimmed keyword as a substring of code, name, department or phone; remark
        /// is not searched.
        /// </summary>
        public static List<Employee> Query(string keyword)
        {
            var list = new List<Employee>();
            string sql = "SELECT id, code, name, department, phone, remark FROM employees";
            bool hasKeyword = !string.IsNullOrWhiteSpace(keyword);
            // A single parameter @k is reused by all four LIKE clauses.
            if (hasKeyword) sql += " WHERE code LIKE @k OR name LIKE @k OR department LIKE @k OR phone LIKE @k";
            sql += " ORDER BY id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // The keyword is not escaped, so any % or _ it contains still acts as a LIKE
                // wildcard.
                if (hasKeyword) cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns are read by position in SELECT order, and NULL text columns
                        // become null through ReadString.
                        list.Add(new Employee
                        {
                            Id = reader.GetInt64(0),
                            Code = ReadString(reader, 1),
                            Name = ReadString(reader, 2),
                            Department = ReadString(reader, 3),
                            Phone = ReadString(reader, 4),
                            Remark = ReadString(reader, 5)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Used by both Insert and InsertMany; the id column is left for the database to assign.
        /// </summary>
        private const string InsertSql =
            "INSERT INTO employees (code, name, department, phone, remark) VALUES (@code, @name, @department, @phone, @remark)";

        public static void Insert(Employee employee)
        {
            // A single row goes through the batch path, so it is written in its own one-row
            // transaction.
            InsertMany(new[] { employee });
        }

        /// <summary>一次插入多条（整批作为一个事务，用于导入）。</summary>
        public static void InsertMany(IList<Employee> employees)
        {
            // A null or empty list returns without opening a connection.
            if (employees == null || employees.Count == 0) return;
            using (var conn = DatabaseService.CreateConnection())
            using (var tx = conn.BeginTransaction())
            {
                // Every row gets its own command on the shared transaction. If any row throws,
                // Commit is never reached, and disposing the uncommitted transaction rolls back
                // the whole batch.
                foreach (var employee in employees)
                {
                    using (var cmd = new SQLiteCommand(InsertSql, conn, tx))
                    {
                        AddParameters(cmd, employee);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Overwrites all five columns, including code, on the row with a matching id. If no row
        /// has that id, nothing changes and no error is raised.
        /// </summary>
        public static void Update(Employee employee)
        {
            const string sql =
                "UPDATE employees SET code=@code, name=@name, department=@department, phone=@phone, remark=@remark WHERE id=@id";
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddParameters(cmd, employee);
                // @id is added after the shared parameters, and the SQL refers to it by name.
                cmd.Parameters.AddWithValue("@id", employee.Id);
                cmd.ExecuteNonQuery();
            }
        }

        public static void Delete(long id)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("DELETE FROM employees WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when a row other than excludeId already uses this code. Passing an id not
        /// in the table checks every row, and a code that differs only in case does not match under
        /// the default '=' comparison.
        /// </summary>
        public static bool CodeExists(string code, long excludeId)
        {
            const string sql = "SELECT COUNT(*) FROM employees WHERE code=@code AND id<>@id";
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@code", code);
                cmd.Parameters.AddWithValue("@id", excludeId);
                // ExecuteScalar returns COUNT(*) boxed; Convert.ToInt64 turns it into a number to
                // compare with zero.
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Null properties are bound as DBNull, so the column stores NULL rather than an empty
        /// string. Insert and update both use this binding.
        /// </summary>
        private static void AddParameters(SQLiteCommand cmd, Employee employee)
        {
            cmd.Parameters.AddWithValue("@code", (object)employee.Code ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@name", (object)employee.Name ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@department", (object)employee.Department ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@phone", (object)employee.Phone ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@remark", (object)employee.Remark ?? DBNull.Value);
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
