/*
 * Maintains the SQLite database: encrypted backups with a retention limit, restore, settling,
 * selective rebuild, and operator accounts. Backup checkpoints the WAL into the main file and
 * clears pooled connections. It then encrypts the working file into the backup folder and prunes
 * old copies. Restore first calls Backup, then replaces the database and reloads settings and the
 * cost cache. Settle fixes replayed average costs as opening prices and clears documents; it and
 * Rebuild each run their writes in one transaction and invalidate CostService's cache afterwards.
 * Passwords are stored empty, as plain text, or as a prefixed salted PBKDF2 string.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace AltaVo.Services
{
    /// <summary>备份文件条目。</summary>
    public class BackupFile
    {
        public string Path { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Last write time, formatted for display by ListBackups.
        /// </summary>
        public string Time { get; set; }
        /// <summary>
        /// Human-readable size produced by FormatSize.
        /// </summary>
        public string Size { get; set; }
        public int Index { get; set; }
    }

    /// <summary>操作员：系统里的登录账号。</summary>
    public class Operator
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// True only when the role column equals admin, ignoring case.
        /// </summary>
        public bool IsAdmin { get; set; }
        public int Index { get; set; }
    }

    /// <summary>
    /// 系统维护：数据库备份/恢复、结算退出、重建数据。
    /// </summary>
    public static class SystemService
    {
        // 公司/用户信息
        public const string KeyCompanyName = "Company.Name";
        public const string KeyCompanyAddress = "Company.Address";
        public const string KeyCompanyPhone = "Company.Phone";
        public const string KeyCompanyEmail = "Company.Email";
        public const string KeyCompanyIndustry = "Company.Industry";
        // 系统设置
        public const string KeyAllowNegative = "System.AllowNegative";
        public const string KeyCheckUpdate = "System.CheckUpdate";
        public const string KeyAutoLock = "System.AutoLock";
        public const string KeyAutoLockMinutes = "System.AutoLockMinutes";
        public const string KeyBackupOnExit = "System.BackupOnExit";

        public static string DatabaseFile
        {
            // The working database file that Backup encrypts.
            get { return DatabaseService.WorkingFile; }
        }

        /// <summary>备份扩展名（加密库文件）。</summary>
        public const string BackupExtension = ".hyzbak";
        /// <summary>默认备份目录（首次进软件即此路径，可改）。</summary>
        public const string DefaultBackupFolder = @"D:\数据库备份";

        /// <summary>当前生效的备份目录（未设置则回退默认 D:\数据库备份）。</summary>
        public static string BackupFolder
        {
            get
            {
                // The getter falls back to DefaultBackupFolder when the setting is blank. It also
                // falls back when the setting names the Backup folder beside the database,
                // compared ignoring case and trailing backslashes.
                string value = SettingsService.Get("System.BackupFolder", string.Empty);
                // 勿把数据库旁边的 Backup 当成备份目录
                string legacy = System.IO.Path.Combine(DatabaseService.DatabaseDirectory, "Backup");
                if (string.IsNullOrWhiteSpace(value)
                    || string.Equals(value.TrimEnd('\\'), legacy.TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return DefaultBackupFolder;
                }
                return value;
            }
            // A null value is stored as empty, which the getter then reads back as the default
            // folder.
            set { SettingsService.Set("System.BackupFolder", value ?? string.Empty); }
        }

        /// <summary>确保备份目录存在并返回。</summary>
        public static string EnsureBackupFolder()
        {
            string path = BackupFolder;
            // Directory.CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>备份当前库：先合并 WAL 到主库，再加密写入备份目录。keep 为清理旧备份时不删的文件。</summary>
        public static string Backup(string folder, string keep = null)
        {
            // A blank folder argument uses the configured BackupFolder; a missing folder is
            // created.
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = BackupFolder;
            }
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // The TRUNCATE checkpoint copies WAL pages into the main file and empties the WAL, so
            // the single file encrypted below holds all committed data. ClearAllPools then closes
            // pooled connections that still hold the file open.
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE)", conn))
            {
                cmd.ExecuteNonQuery();
            }
            SQLiteConnection.ClearAllPools();

            // The yyyyMMdd_HHmmss stamp makes file names sort chronologically, which ListBackups
            // and PruneBackups rely on for newest-first order.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            DateTime now = DateTime.Now;
            string target = Path.Combine(folder, "data_" + stamp + BackupExtension);
            // 备份文件仍是密文 → .hyzbak
            DatabaseCrypto.Encrypt(DatabaseFile, target, true);
            // The write time is set explicitly because ListBackups shows it as the backup time.
            File.SetLastWriteTime(target, now);
            // Pruning runs after the new file exists, so the new file counts toward the kept
            // number.
            PruneBackups(folder, keep);
            return target;
        }

        /// <summary>列出备份目录下的历史备份（.hyzbak 为主；兼容旧版 .db）。</summary>
        public static List<BackupFile> ListBackups(string folder)
        {
            var list = new List<BackupFile>();
            // A blank or missing folder yields an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return list;
            }
            var files = new List<string>();
            // Both encrypted backups and older .db backups are listed. Because every name starts
            // with data_ and the stamp, sorting names in descending order puts the newest first.
            files.AddRange(Directory.GetFiles(folder, "data_*.hyzbak"));
            files.AddRange(Directory.GetFiles(folder, "data_*.db"));
            foreach (string path in files)
            {
                var info = new FileInfo(path);
                list.Add(new BackupFile
                {
                    Path = path,
                    Name = info.Name,
                    Time = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    Size = FormatSize(info.Length)
                });
            }
            list.Sort(delegate (BackupFile a, BackupFile b)
            {
                return string.CompareOrdinal(b.Name, a.Name);
            });
            return list;
        }

        /// <summary>备份保留份数（超过自动删最旧，默认30份）。</summary>
        public static int BackupKeepCount
        {
            get
            {
                // An absent setting, or any value below 1, gives 30.
                int n = SettingsService.GetInt("System.BackupKeepCount", 30);
                return n < 1 ? 30 : n;
            }
        }

        /// <summary>超过保留份数时删除最旧的备份。</summary>
        private static void PruneBackups(string folder, string keep)
        {
            List<string> files;
            try
            {
                // 只数加密备份（data_*.hyzbak），旧版 data_*.db 不参与保留计数
                files = new List<string>(Directory.GetFiles(folder, "data_*.hyzbak"));
            }
            catch (Exception) { return; }
            // Paths in one folder differ only by their stamped names, so descending ordinal order
            // is newest first.
            files.Sort(delegate (string a, string b)
            {
                return string.CompareOrdinal(b, a);   // 新→旧
            });
            // Starting at index BackupKeepCount spares the newest keep-count files. With 30 kept
            // and 33 files, indexes 30 to 32, the three oldest, are deleted unless one of them is
            // the keep file.
            for (int i = BackupKeepCount; i < files.Count; i++)
            {
                // 正要恢复的那份备份不删
                if (keep != null && string.Equals(Path.GetFullPath(files[i]), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(files[i]); }
                catch (Exception) { /* 文件可能仍被占用，跳过 */ }
            }
        }

        /// <summary>把指定备份文件恢复为当前运行库。</summary>
        public static void Restore(string backupFile)
        {
            // A missing backup file throws FileNotFoundException before anything is changed.
            if (!File.Exists(backupFile))
            {
                throw new FileNotFoundException("找不到备份文件：" + backupFile);
            }
            // 恢复前再保险备份当前数据（清理旧备份时留下要恢复的这份）
            Backup(BackupFolder, backupFile);
            // After the working database is replaced, settings are reloaded and the cost cache
            // invalidated, so later reads use the restored file.
            DatabaseService.RestoreFromBackup(backupFile);
            SettingsService.Reload();
            CostService.InvalidateCache();
        }

        /// <summary>
        /// 整理合并：把商品当前库存的加权平均成本固化为期初成本价，
        /// 然后清空全部单据。
        /// 期初成本=合并时的结存成本，往后结出来的毛利才是真实毛利。
        /// </summary>
        public static void Settle()
        {
            // The replay runs before any document is deleted, because the average costs come from
            // those document lines.
            CostService.CostSnapshot snapshot = CostService.Replay();
            var openingUpdates = new List<KeyValuePair<long, double>>();
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT id, IFNULL(price_purchase,0), IFNULL(opening_price,0) FROM products", conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    long productId = reader.GetInt64(0);
                    double catalogPurchase = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                    double opening = reader.IsDBNull(2) ? 0 : reader.GetDouble(2);
                    // The fallback passed to AverageOf is the current opening price when it is
                    // positive, otherwise the catalog purchase price. Opening 0 with purchase 12.5
                    // passes 12.5.
                    double basis = opening > 0 ? opening : catalogPurchase;
                    openingUpdates.Add(new KeyValuePair<long, double>(
                        productId, CostService.AverageOf(snapshot, productId, basis)));
                }
            }

            // All price updates and the document clearing commit together. If any statement
            // throws, the transaction is disposed without Commit and nothing is applied.
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                foreach (KeyValuePair<long, double> update in openingUpdates)
                {
                    using (SQLiteCommand set = new SQLiteCommand(
                        "UPDATE products SET opening_price=@price WHERE id=@id", conn, tx))
                    {
                        set.Parameters.AddWithValue("@price", update.Value);
                        set.Parameters.AddWithValue("@id", update.Key);
                        set.ExecuteNonQuery();
                    }
                }
                ClearAllDocuments(conn, tx);
                tx.Commit();
            }
            // Invalidated after commit because the documents the cache was built from are gone.
            CostService.InvalidateCache();
        }

        /// <summary>
        /// 重建数据：清空单据与业务数据，可选择保留的类别。
        /// 保留单据则保留商品与往来单位；不保留库存则一并清空库存。
        /// </summary>
        public static void Rebuild(bool keepProducts, bool keepInventory, bool keepDocuments)
        {
            // Every delete below shares one transaction, so a rebuild is applied completely or not
            // at all.
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                // 保留单据则单据要引用商品（数量/金额），商品必须一并保留
                if (keepDocuments)
                {
                    keepProducts = true;
                }

                // 单据与结算
                if (!keepDocuments)
                {
                    // Order entries are cleared together with the documents.
                    ClearAllDocuments(conn, tx);
                    Execute(conn, tx, "DELETE FROM order_entries");
                }
                // 库存
                if (!keepInventory)
                {
                    // Inventory is cleared independently of the documents.
                    Execute(conn, tx, "DELETE FROM inventory");
                }
                // 商品
                if (!keepProducts)
                {
                    // keepProducts was forced to true when documents are kept, so products are
                    // deleted only when documents go as well.
                    Execute(conn, tx, "DELETE FROM products");
                }
                // 往来单位
                if (!keepDocuments)
                {
                    // Parties, accounts, income/expense items, permissions, warehouses, and all
                    // but one employee and user go only when documents are cleared. EnsureDefaults
                    // then runs inside the same transaction.
                    Execute(conn, tx, "DELETE FROM units");
                    Execute(conn, tx, "DELETE FROM customers");
                    Execute(conn, tx, "DELETE FROM suppliers");
                    Execute(conn, tx, "DELETE FROM accounts");
                    Execute(conn, tx, "DELETE FROM income_expense_items");
                    Execute(conn, tx, "DELETE FROM user_permissions");
                    Execute(conn, tx, "DELETE FROM warehouses");
                    Execute(conn, tx, "DELETE FROM employees WHERE name <> '系统管理员'");
                    // The user whose username equals this fixed literal is kept, as is the
                    // matching employee row above.
                    Execute(conn, tx, "DELETE FROM users WHERE username <> '系统管理员'");
                    DatabaseService.EnsureDefaults(conn, tx);
                }
                tx.Commit();
            }
            CostService.InvalidateCache();
        }

        /// <summary>清空全部单据、单据明细及收付款明细。</summary>
        private static void ClearAllDocuments(SQLiteConnection conn, SQLiteTransaction transaction)
        {
            // Items are deleted before their documents, and money items are cleared too.
            // receipt_items is cleared only when that table exists in the schema.
            Execute(conn, transaction, "DELETE FROM document_items");
            Execute(conn, transaction, "DELETE FROM documents");
            Execute(conn, transaction, "DELETE FROM money_items");
            // 收款单明细表（若存在）
            if (TableExists(conn, "receipt_items"))
            {
                Execute(conn, transaction, "DELETE FROM receipt_items");
            }
        }

        private static bool TableExists(SQLiteConnection conn, string table)
        {
            // Looks the exact table name up in sqlite_master; this runs on the caller's connection
            // without the transaction object.
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name", conn))
            {
                cmd.Parameters.AddWithValue("@name", table);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        private static void Execute(SQLiteConnection conn, SQLiteTransaction transaction, string sql)
        {
            // Runs one statement on the given connection, inside the given transaction.
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn, transaction)) { cmd.ExecuteNonQuery(); }
        }

        /// <summary>查询操作员列表（含管理员账户）。</summary>
        public static List<Operator> QueryOperators()
        {
            var list = new List<Operator>();
            // Lists every user in id order, including admins. IsAdmin is set only for role admin,
            // compared ignoring case.
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT id, username, IFNULL(display_name,''), IFNULL(role,'') FROM users ORDER BY id", conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string display = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                    string role = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                    list.Add(new Operator
                    {
                        Id = reader.GetInt64(0),
                        Username = reader.GetString(1),
                        DisplayName = display,
                        IsAdmin = string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            return list;
        }

        public static void AddOperator(string username)
        {
            // A new operator gets an empty password, a display name equal to the username, and
            // role user.
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(
                "INSERT INTO users (username, password, display_name, role) VALUES (@u, '', @d, 'user')", conn))
            {
                cmd.Parameters.AddWithValue("@u", username);
                cmd.Parameters.AddWithValue("@d", username);
                cmd.ExecuteNonQuery();
            }
        }

        public static void DeleteOperator(long id)
        {
            // The WHERE clause excludes rows with role admin. The user row and the permissions for
            // that id are deleted in one transaction.
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                using (SQLiteCommand delUser = new SQLiteCommand("DELETE FROM users WHERE id=@id AND role<>'admin'", conn, tx))
                {
                    delUser.Parameters.AddWithValue("@id", id);
                    delUser.ExecuteNonQuery();
                }
                using (SQLiteCommand delPerm = new SQLiteCommand("DELETE FROM user_permissions WHERE user_id=@id", conn, tx))
                {
                    delPerm.Parameters.AddWithValue("@id", id);
                    delPerm.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>把操作员密码重置为空（点击登录直接进入）。</summary>
        public static void ResetPassword(long id)
        {
            // Stores an empty string directly, the same value HashPassword produces for an empty
            // password.
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand("UPDATE users SET password='' WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>修改操作员登录密码（密码可为空）。</summary>
        public static void ChangePassword(long id, string password)
        {
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand("UPDATE users SET password=@p WHERE id=@id", conn))
            {
                // The password is hashed first; null or empty is stored as an empty string.
                cmd.Parameters.AddWithValue("@p", HashPassword(password));
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>校验指定操作员的当前密码是否正确（修改密码前用）。</summary>
        public static bool VerifyPassword(long id, string password)
        {
            string stored;
            using (SQLiteConnection conn = DatabaseService.CreateConnection())
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT password FROM users WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                // A missing user or a null password column gives null, and verification fails.
                stored = cmd.ExecuteScalar() as string;
            }
            // A null password argument is compared as an empty string.
            if (stored == null || !PasswordMatches(stored, password ?? string.Empty)) return false;
            // 旧版库里的明文密码，登录对上后改存摘要
            if (stored.Length > 0 && !stored.StartsWith(HashPrefix, StringComparison.Ordinal)) ChangePassword(id, password);
            return true;
        }

        /// <summary>
        /// Marks a stored value as hashed. The full form is this prefix, then the Base64 salt, a $
        /// and the Base64 derived key.
        /// </summary>
        private const string HashPrefix = "pbkdf2$";

        /// <summary>空密码存空串（点击登录直接进入）；其它密码存加盐 PBKDF2 摘要，库文件里读不出原文。</summary>
        private static string HashPassword(string password)
        {
            // A new 16-byte random salt is drawn for every hash, so the same password stores
            // differently each time.
            if (string.IsNullOrEmpty(password)) return string.Empty;
            byte[] salt = DatabaseCrypto.RandomBytes(16);
            return HashPrefix + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(DerivePassword(password, salt));
        }

        private static byte[] DerivePassword(string password, byte[] salt)
        {
            // PBKDF2 with HMAC-SHA256, 100000 iterations and 32 bytes of output. Stored hashes
            // verify only while these settings stay the same.
            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, 100000,
                System.Security.Cryptography.HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }

        private static bool PasswordMatches(string stored, string password)
        {
            // 旧版库的明文密码（含空密码）按原文比较
            if (!stored.StartsWith(HashPrefix, StringComparison.Ordinal)) return stored == password;
            // Splitting yields three parts: the prefix without its $, the salt and the key. Any
            // other count fails, as does an empty password checked against a hash. Malformed
            // Base64 makes FromBase64String throw FormatException.
            string[] parts = stored.Split('$');
            if (parts.Length != 3 || password.Length == 0) return false;
            byte[] expected = Convert.FromBase64String(parts[2]);
            byte[] actual = DerivePassword(password, Convert.FromBase64String(parts[1]));
            // diff starts as the XOR of the two lengths, so a length mismatch is already nonzero.
            // It then ORs in each byte's XOR, checking every byte instead of stopping at the first
            // difference.
            int diff = expected.Length ^ actual.Length;
            for (int i = 0; i < expected.Length && i < actual.Length; i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        private static string FormatSize(long bytes)
        {
            // Below 1024 bytes shows whole bytes. Below 1 MiB shows KB with one decimal, so 1536
            // gives 1.5 KB. Anything larger shows MB with two decimals.
            if (bytes < 1024) { return bytes + " B"; }
            if (bytes < 1024 * 1024) { return (bytes / 1024.0).ToString("0.0") + " KB"; }
            return (bytes / 1024.0 / 1024.0).ToString("0.00") + " MB";
        }
    }
}
