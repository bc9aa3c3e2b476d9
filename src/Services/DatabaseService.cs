/*
 * Keeps all live reads and writes on a working SQLite copy under local app data, and writes the
 * data file under roaming app data only at save points. Initialize prepares that working copy,
 * then creates and migrates the schema, seeds default rows, runs an integrity check, takes or
 * skips a first save, and starts a two-second timer. Snapshot, Shutdown and RestoreFromBackup
 * share SnapshotLock and the _ready and _stopped flags. A save checkpoints the WAL and then hands
 * the working file to DatabaseCrypto.Encrypt. Callers get connections through CreateConnection or
 * ConnectionString, and both always point at the working file.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace AltaVo.Services
{
    public static class DatabaseService
    {
        /// <summary>
        /// Folder for the saved data file, under the roaming ApplicationData folder.
        /// </summary>
        private static readonly string DbDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "弘羊账创业版");
        private static readonly string VaultPath = Path.Combine(DbDir, "data.db");
        /// <summary>
        /// The working copy and its -wal and -shm files sit here, under LocalApplicationData, apart
        /// from the saved data file in DbDir.
        /// </summary>
        private static readonly string RunDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "弘羊账创业版", "run");

        // 运行中的工作库，账套文件只在落盘点被覆盖
        private static readonly string WorkingPath = Path.Combine(RunDir, "data.work.db");

        /// <summary>
        /// Serializes Snapshot, Shutdown and RestoreFromBackup, so a timer tick cannot encrypt the
        /// working file while it is being replaced or deleted.
        /// </summary>
        private static readonly object SnapshotLock = new object();

        // 统一追平间隔：兼顾强退丢失窗口与落盘频率
        private const int SnapshotIntervalMs = 2000;

        /// <summary>
        /// Set by StartAutoSnapshot and cleared to null by StopAutoSnapshot.
        /// </summary>
        private static System.Threading.Timer _snapshotTimer;
        /// <summary>
        /// Newest UTC write time of the working file and its WAL, recorded at the last successful
        /// save. MinValue makes any existing file count as changed.
        /// </summary>
        private static DateTime _lastSnapshotUtc = DateTime.MinValue;
        /// <summary>
        /// Set only after the schema, seed and check steps all pass, and cleared when a restore
        /// fails. Snapshot returns false while it is false.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Set by Shutdown. Snapshot and the timer callback return early while it is true.
        /// </summary>
        private static bool _stopped;

        /// <summary>
        /// Targets the working file, not the saved data file, so every connection in the program
        /// writes to the working copy.
        /// </summary>
        public static string ConnectionString => $"Data Source={WorkingPath};Version=3;";

        public static string DatabaseDirectory => DbDir;
        public static string VaultFile => VaultPath;
        /// <summary>
        /// Path of the working copy that all connections use.
        /// </summary>
        public static string WorkingFile => WorkingPath;

        /// <summary>
        /// The order matters: the working file must exist before the schema steps run, and _ready
        /// must be set before the first Snapshot call.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                EnsureDirectories();
                // needsSnapshot comes back false only when the working copy was just decrypted
                // from an encrypted data file.
                PrepareWorkingCopy(out bool needsSnapshot);

                // On first start no file exists yet, so opening this connection creates an empty
                // database.
                using (var conn = new SQLiteConnection(ConnectionString))
                {
                    conn.Open();
                    ApplyPragmas(conn);
                    // Tables come first because EnsureColumns alters them, and indexes come after
                    // the column steps. For example, idx_products_barcode and idx_documents_code
                    // need columns that older files only gain in EnsureColumns.
                    CreateTables(conn);
                    EnsureColumns(conn);
                    CreateIndexes(conn);
                    SeedData(conn);
                    // Problems found here do not throw. They set IntegrityProblem, which later
                    // blocks every save.
                    CheckIntegrity(conn);
                }

                _ready = true;
                // On first start, or when starting from a plain SQLite file or a reused working
                // copy, the data file is written right away. Otherwise the current write time
                // becomes the baseline, so the timer does not rewrite an unchanged decrypted copy.
                if (needsSnapshot)
                    Snapshot();
                else
                    _lastSnapshotUtc = LatestWriteTime();

                // The timer starts last, so no tick can run against a half-built schema.
                StartAutoSnapshot();
            }
            catch (Exception exception)
            {
                // Any failure is wrapped in a message that names the data folder and the cause,
                // with the original exception kept as the inner exception.
                throw new InvalidOperationException(
                    $"初始化数据库失败。\n\n数据目录：{DbDir}\n失败原因：{exception.Message}",
                    exception);
            }
        }

        // 数据库疾病标志：启动时做一次完整性自检，置位后本次会话禁止落盘
        public static bool IntegrityProblem { get; private set; }
        /// <summary>
        /// Newline-joined quick_check messages, or null when the check passed.
        /// </summary>
        public static string IntegrityMessage { get; private set; }

        private static void CheckIntegrity(SQLiteConnection conn)
        {
            IntegrityProblem = false;
            IntegrityMessage = null;
            var problems = new System.Collections.Generic.List<string>();
            try
            {
                using (var cmd = new SQLiteCommand("PRAGMA quick_check", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            string message = reader.GetString(0);
                            if (!string.Equals(message, "ok", StringComparison.OrdinalIgnoreCase))
                            {
                                problems.Add(message);
                                // At most five messages are kept.
                                if (problems.Count >= 5) break;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // 自检本身执行失败（如文件损坏到 quick_check 都报错）时不阻断启动，但按疾病处置，本次会话禁止落盘
                problems.Add(exception.Message);
            }

            if (problems.Count > 0)
            {
                IntegrityProblem = true;
                IntegrityMessage = string.Join("\n", problems);
            }
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        public static SQLiteConnection CreateConnection()
        {
            var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            ApplyPragmas(conn);
            return conn;
        }

        /// <summary>
        /// WAL mode is stored in the database file, but synchronous and temp_store are
        /// per-connection settings, so every new connection runs all three.
        /// </summary>
        private static void ApplyPragmas(SQLiteConnection conn)
        {
            foreach (var pragma in new[]
            {
                "PRAGMA journal_mode=WAL",
                "PRAGMA synchronous=NORMAL",
                "PRAGMA temp_store=MEMORY"
            })
            {
                using (var cmd = new SQLiteCommand(pragma, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// IF NOT EXISTS makes this safe to run on every start.
        /// </summary>
        private static void CreateIndexes(SQLiteConnection conn)
        {
            foreach (var sql in new[]
            {
                "CREATE INDEX IF NOT EXISTS idx_documents_type_date ON documents(type, date)",
                "CREATE INDEX IF NOT EXISTS idx_documents_party ON documents(party_id)",
                "CREATE INDEX IF NOT EXISTS idx_documents_code ON documents(code)",
                "CREATE INDEX IF NOT EXISTS idx_items_document ON document_items(document_id)",
                "CREATE INDEX IF NOT EXISTS idx_items_product ON document_items(product_id)",
                "CREATE INDEX IF NOT EXISTS idx_inventory_product_wh ON inventory(product_id, warehouse_id)",
                "CREATE INDEX IF NOT EXISTS idx_products_code ON products(code)",
                "CREATE INDEX IF NOT EXISTS idx_products_name ON products(name)",
                "CREATE INDEX IF NOT EXISTS idx_products_barcode ON products(barcode)",
                "CREATE INDEX IF NOT EXISTS idx_money_document ON money_items(document_id)",
                "CREATE INDEX IF NOT EXISTS idx_money_account ON money_items(account_id)",
                "CREATE INDEX IF NOT EXISTS idx_order_quote_date ON order_entries(quote_start_date)",
                "CREATE INDEX IF NOT EXISTS idx_customers_name ON customers(name)",
                "CREATE INDEX IF NOT EXISTS idx_suppliers_name ON suppliers(name)"
            })
            {
                using (var cmd = new SQLiteCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only creates missing tables. Tables created from an older schema keep their old columns
        /// until EnsureColumns adds the newer ones.
        /// </summary>
        private static void CreateTables(SQLiteConnection conn)
        {
            foreach (var sql in new[]
            {
                @"CREATE TABLE IF NOT EXISTS users (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  username TEXT UNIQUE NOT NULL,
                  password TEXT NOT NULL,
                  display_name TEXT,
                  role TEXT DEFAULT 'admin')",

                @"CREATE TABLE IF NOT EXISTS products (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  code TEXT,
                  name TEXT NOT NULL,
                  spec TEXT,
                  model TEXT,
                  origin TEXT,
                  barcode TEXT,
                  unit TEXT,
                  price_retail REAL DEFAULT 0,
                  price_wholesale REAL DEFAULT 0,
                  price_purchase REAL DEFAULT 0,
                  remark TEXT)",

                @"CREATE TABLE IF NOT EXISTS employees (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  code TEXT,
                  name TEXT NOT NULL,
                  department TEXT,
                  phone TEXT,
                  remark TEXT)",

                @"CREATE TABLE IF NOT EXISTS units (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  type TEXT NOT NULL,
                  name TEXT NOT NULL,
                  contact TEXT,
                  phone TEXT,
                  address TEXT,
                  remark TEXT)",

                @"CREATE TABLE IF NOT EXISTS customers (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  name TEXT NOT NULL,
                  phone TEXT,
                  address TEXT,
                  contact TEXT,
                  balance REAL DEFAULT 0)",

                @"CREATE TABLE IF NOT EXISTS suppliers (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  name TEXT NOT NULL,
                  phone TEXT,
                  address TEXT,
                  contact TEXT,
                  balance REAL DEFAULT 0)",

                @"CREATE TABLE IF NOT EXISTS warehouses (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  name TEXT NOT NULL,
                  location TEXT,
                  remark TEXT)",

                @"CREATE TABLE IF NOT EXISTS accounts (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  code TEXT,
                  name TEXT NOT NULL,
                  type TEXT,
                  balance REAL DEFAULT 0,
                  remark TEXT)",

                @"CREATE TABLE IF NOT EXISTS income_expense_items (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  name TEXT NOT NULL,
                  type TEXT NOT NULL,
                  remark TEXT)",

                @"CREATE TABLE IF NOT EXISTS inventory (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  product_id INTEGER,
                  warehouse_id INTEGER,
                  quantity REAL DEFAULT 0)",

                @"CREATE TABLE IF NOT EXISTS documents (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  type TEXT NOT NULL,
                  code TEXT,
                  date TEXT NOT NULL,
                  party_id INTEGER,
                  party_type TEXT,
                  warehouse_id INTEGER,
                  handler TEXT,
                  account_id INTEGER,
                  total_amount REAL DEFAULT 0,
                  paid_amount REAL DEFAULT 0,
                  remark TEXT,
                  created_at TEXT)",

                @"CREATE TABLE IF NOT EXISTS document_items (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  document_id INTEGER,
                  product_id INTEGER,
                  quantity REAL,
                  price REAL,
                  amount REAL,
                  remark TEXT)",

                @"CREATE TABLE IF NOT EXISTS money_items (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  document_id INTEGER,
                  account_id INTEGER,
                  to_account_id INTEGER,
                  amount REAL DEFAULT 0,
                  remark TEXT)",

                @"CREATE TABLE IF NOT EXISTS user_permissions (
                  user_id INTEGER NOT NULL,
                  feature TEXT NOT NULL,
                  allowed INTEGER DEFAULT 1,
                  PRIMARY KEY (user_id, feature))",

                @"CREATE TABLE IF NOT EXISTS order_entries (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  material_code TEXT,
                  quote_code TEXT,
                  material_desc TEXT,
                  quote_start_date TEXT,
                  unit TEXT,
                  quantity REAL DEFAULT 0,
                  price REAL DEFAULT 0,
                  total REAL DEFAULT 0,
                  applicant TEXT,
                  department TEXT,
                  remark TEXT,
                  remark2 TEXT,
                  created_at TEXT)"
            })
            {
                using (var cmd = new SQLiteCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Brings older files up to the current column set, migrating old data along the way.
        /// </summary>
        private static void EnsureColumns(SQLiteConnection conn)
        {
            var expected = new System.Collections.Generic.Dictionary<string, string>
            {
                ["spec"] = "TEXT",
                ["model"] = "TEXT",
                ["origin"] = "TEXT",
                ["barcode"] = "TEXT",
                ["unit"] = "TEXT",
                ["price_retail"] = "REAL DEFAULT 0",
                ["price_wholesale"] = "REAL DEFAULT 0",
                ["price_purchase"] = "REAL DEFAULT 0",
                ["remark"] = "TEXT"
            };

            // Compared case-insensitively, because SQLite column names are case-insensitive.
            var existing = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SQLiteCommand("PRAGMA table_info(products)", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    existing.Add(reader.GetString(1));
            }

            // This must be computed before the loop below adds price_retail. For example, a table
            // with price_sale and no price_retail gives true and is copied once; on the next start
            // price_retail exists, so it gives false.
            bool legacyDataOnly = !existing.Contains("price_retail")
                && existing.Contains("price_sale");

            foreach (var column in expected)
            {
                if (!existing.Contains(column.Key))
                {
                    // Column names and types come only from the fixed dictionary above.
                    using (var cmd = new SQLiteCommand($"ALTER TABLE products ADD COLUMN {column.Key} {column.Value}", conn))
                        cmd.ExecuteNonQuery();
                }
            }

            // 历史版本零售价保存在 price_sale。新零售价列添加后迁移一次。
            if (legacyDataOnly)
            {
                using (var cmd = new SQLiteCommand(
                    "UPDATE products SET price_retail = price_sale WHERE price_sale IS NOT NULL", conn))
                    cmd.ExecuteNonQuery();
            }

            // Each call reads table_info again and adds the column only if it is missing.
            EnsureColumn(conn, "documents", "code", "TEXT");
            EnsureColumn(conn, "documents", "handler", "TEXT");
            EnsureColumn(conn, "documents", "account_id", "INTEGER");
            EnsureColumn(conn, "document_items", "remark", "TEXT");
            EnsureColumn(conn, "document_items", "book_quantity", "REAL");
            EnsureColumn(conn, "document_items", "discount", "REAL DEFAULT 1");
            EnsureColumn(conn, "documents", "to_warehouse_id", "INTEGER");
            EnsureColumn(conn, "documents", "delivery_address", "TEXT");
            EnsureColumn(conn, "documents", "discount", "REAL DEFAULT 0");
            EnsureColumn(conn, "money_items", "to_account_id", "INTEGER");
            EnsureColumn(conn, "money_items", "project_name", "TEXT");
            EnsureColumn(conn, "units", "opening_receivable", "REAL DEFAULT 0");
            EnsureColumn(conn, "products", "opening_price", "REAL DEFAULT 0");
            EnsureColumn(conn, "products", "opening_quantity", "REAL");
            EnsureColumn(conn, "products", "opening_warehouse_id", "INTEGER");
            // Runs once the money_items columns are in place.
            MigrateLegacyMoneyItems(conn);
            EnsureColumn(conn, "accounts", "code", "TEXT");

            // Fills empty account codes from the id. For example, id 7 becomes 'ZH' plus
            // printf('%05d', 7), which gives ZH00007.
            using (var cmd = new SQLiteCommand(
                "UPDATE accounts SET code = 'ZH' || printf('%05d', id) WHERE code IS NULL OR code = ''", conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Scans table_info for the column name, ignoring case, and adds the column only when it is
        /// absent. The table and definition are inserted directly into the SQL text, and the
        /// callers here pass only literals.
        /// </summary>
        private static void EnsureColumn(SQLiteConnection conn, string table, string column, string definition)
        {
            bool exists = false;
            using (var cmd = new SQLiteCommand($"PRAGMA table_info({table})", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }

            if (exists) return;
            using (var cmd = new SQLiteCommand($"ALTER TABLE {table} ADD COLUMN {column} {definition}", conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies rows from receipt_items into money_items only when both tables exist and
        /// money_items is empty. After one non-empty copy the count is above zero, so the copy
        /// never repeats.
        /// </summary>
        private static void MigrateLegacyMoneyItems(SQLiteConnection conn)
        {
            if (!TableExists(conn, "receipt_items") || !TableExists(conn, "money_items")) return;

            using (var countCmd = new SQLiteCommand("SELECT COUNT(*) FROM money_items", conn))
            {
                if (Convert.ToInt64(countCmd.ExecuteScalar()) > 0) return;
            }

            using (var cmd = new SQLiteCommand("INSERT INTO money_items (document_id, account_id, amount, remark) SELECT document_id, account_id, amount, remark FROM receipt_items", conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks the name up in sqlite_master with a bound parameter.
        /// </summary>
        private static bool TableExists(SQLiteConnection conn, string table)
        {
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name", conn))
            {
                cmd.Parameters.AddWithValue("@name", table);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Startup seeding runs without a transaction.
        /// </summary>
        private static void SeedData(SQLiteConnection conn)
        {
            EnsureDefaults(conn, null);
        }

        /// <summary>
        /// Each block checks for existing rows before inserting, so calling it again adds nothing
        /// once defaults exist. A non-null transaction puts every command inside the caller's
        /// transaction.
        /// </summary>
        internal static void EnsureDefaults(SQLiteConnection conn, SQLiteTransaction transaction)
        {
            // The admin user is matched by username and created with an empty password.
            if (ScalarLong(conn, transaction, "SELECT COUNT(*) FROM users WHERE username='系统管理员'") == 0)
            {
                ExecuteNonQuery(conn, transaction, "INSERT INTO users (username, password, display_name, role) VALUES ('系统管理员', '', '系统管理员', 'admin')");
            }

            // A default warehouse is added only when the table is completely empty.
            if (ScalarLong(conn, transaction, "SELECT COUNT(*) FROM warehouses") == 0)
            {
                ExecuteNonQuery(conn, transaction, "INSERT INTO warehouses (name, location, remark) VALUES ('总仓库', '', '系统自动创建')");
            }

            // The admin employee is matched by the name constant from EmployeeService.
            if (ScalarLong(conn, transaction, $"SELECT COUNT(*) FROM employees WHERE name = {Quote(EmployeeService.SystemAdminName)}") == 0)
            {
                ExecuteNonQuery(conn, transaction, $"INSERT INTO employees (code, name, department, phone, remark) VALUES ({Quote(EmployeeService.SystemAdminCode)}, {Quote(EmployeeService.SystemAdminName)}, '', '', '系统自动创建')");
            }
            else
            {
                // The stored code is corrected only when it differs and no other employee already
                // holds that code, so this update never creates a duplicate code.
                ExecuteNonQuery(conn, transaction, $"UPDATE employees SET code={Quote(EmployeeService.SystemAdminCode)} WHERE name={Quote(EmployeeService.SystemAdminName)} AND IFNULL(code,'')<>{Quote(EmployeeService.SystemAdminCode)} AND NOT EXISTS (SELECT 1 FROM employees e2 WHERE e2.code={Quote(EmployeeService.SystemAdminCode)} AND e2.id<>employees.id)");
            }

            // One customer and one supplier row are added, but only when units is empty.
            if (ScalarLong(conn, transaction, "SELECT COUNT(*) FROM units") == 0)
            {
                ExecuteNonQuery(conn, transaction, $"INSERT INTO units (type, name, contact, phone, address, remark) VALUES ({Quote("客户")}, '普通客户', '', '', '', '系统自动创建')");
                ExecuteNonQuery(conn, transaction, $"INSERT INTO units (type, name, contact, phone, address, remark) VALUES ({Quote("供应商")}, '普通供应商', '', '', '', '系统自动创建')");
            }

            // Four accounts get codes from AccountService.BuildCode(1) through BuildCode(4), and
            // each account's type equals its name.
            if (ScalarLong(conn, transaction, "SELECT COUNT(*) FROM accounts") == 0)
            {
                var names = new[] { "现金", "微信", "支付宝", "银行" };
                for (int index = 0; index < names.Length; index++)
                {
                    ExecuteNonQuery(conn, transaction, $"INSERT INTO accounts (code, name, type, balance, remark) VALUES ({Quote(AccountService.BuildCode(index + 1))}, {Quote(names[index])}, {Quote(names[index])}, 0, '系统自动创建')");
                }
            }

        }

        /// <summary>
        /// The transaction may be null, in which case the command runs in autocommit.
        /// </summary>
        private static void ExecuteNonQuery(SQLiteConnection conn, SQLiteTransaction transaction, string sql)
        {
            using (var command = new SQLiteCommand(sql, conn, transaction))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the first column of the first row as a long.
        /// </summary>
        private static long ScalarLong(SQLiteConnection conn, SQLiteTransaction transaction, string sql)
        {
            using (var command = new SQLiteCommand(sql, conn, transaction))
                return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// Builds a SQL string literal: a'b becomes 'a''b', and null becomes ''.
        /// </summary>
        private static string Quote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        // ================ 保存点：落盘与备份的统一入口 ================

        private static void EnsureDirectories()
        {
            // Both folders are created on demand, since the data file and the working copy live
            // under different roots.
            if (!Directory.Exists(DbDir)) Directory.CreateDirectory(DbDir);
            if (!Directory.Exists(RunDir)) Directory.CreateDirectory(RunDir);
        }

        // 工作库只是账套的当班缓存：本地工作库可用就直接接着用，否则有账套就接班，
        // 没有账套（首次启动）才新建空库。返回是否需要在启动收尾时落一版账套。
        private static void PrepareWorkingCopy(out bool needsSnapshot)
        {
            // The default is true. It stays true when a leftover working copy is reused, so the
            // data file is rewritten from it at the end of startup.
            needsSnapshot = true;

            // Shutdown leaves the working copy in place after an integrity problem or a failed
            // final save, so the next start picks it up here.
            if (IsUsableWorkingCopy()) return;

            // 无可用工作库，清理残留的 WAL/SHM 再接班
            DeleteWorkingCopy();

            // First start: there is nothing to copy.
            if (!File.Exists(VaultPath))
                return; // 首次启动：SQLiteConnection.Open 建空库，账套由启动收尾落盘

            // The encrypted format is checked first; plain SQLite is the fallback.
            if (DatabaseCrypto.IsContainer(VaultPath))
            {
                DatabaseCrypto.Decrypt(VaultPath, WorkingPath, false);
                // The fresh copy matches the data file, so no startup save is needed.
                needsSnapshot = false;
            }
            else if (DatabaseCrypto.LooksLikeSqlite(VaultPath))
            {
                // 明文账套：连同 WAL/SHM 复制为工作库，启动收尾时加密落盘
                File.Copy(VaultPath, WorkingPath, true);
                // The WAL and SHM files are copied together with the main file, so pages not yet
                // checkpointed come along.
                CopyIfExists(VaultPath + "-wal", WorkingPath + "-wal");
                CopyIfExists(VaultPath + "-shm", WorkingPath + "-shm");
            }
            else
            {
                // Initialize wraps this exception in its own message.
                throw new InvalidDataException($"账套文件无法识别，可能已损坏：{VaultPath}");
            }
        }

        /// <summary>
        /// Usable means the file exists, looks like SQLite, opens, and has a users table. Only
        /// SQLiteException is turned into false; other exceptions propagate.
        /// </summary>
        private static bool IsUsableWorkingCopy()
        {
            if (!File.Exists(WorkingPath) || !DatabaseCrypto.LooksLikeSqlite(WorkingPath))
                return false;
            try
            {
                using (var conn = new SQLiteConnection(ConnectionString))
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='users'", conn))
                {
                    conn.Open();
                    return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (SQLiteException)
            {
                return false;
            }
        }


        // 落盘点：WAL 落主文件 → 工作库加密写回账套文件。
        // 数据库疾病在案则禁止落盘；落盘阶段的异常吞掉，不中断交易写入。
        public static bool Snapshot()
        {
            // Shares the lock with Shutdown, RestoreFromBackup and the timer path.
            lock (SnapshotLock)
            {
                // Returns false before Initialize finishes and after Shutdown.
                if (!_ready || _stopped) return false;
                return SnapshotCore();
            }
        }
        /// <summary>
        /// The caller must hold SnapshotLock.
        /// </summary>
        private static bool SnapshotCore()
        {
            try
            {
                if (IntegrityProblem) return false; // 疾病未处置：不发起覆盖，保留上一版账套
                if (!IsUsableWorkingCopy()) return false; // 工作库不可用，跳过
                // Checkpointing first makes the main file hold every committed page before it is
                // encrypted.
                if (!Checkpoint()) return false; // WAL 落主文件失败/锁占用：保留上一版账套不封装
                // Read after the checkpoint, so the checkpoint's own writes count toward the
                // baseline instead of looking like new changes on the next tick.
                var newLatest = LatestWriteTime();
                DatabaseCrypto.Encrypt(WorkingPath, VaultPath, false);
                // Removes WAL and SHM files that were left beside a plain SQLite data file.
                DeleteIfExists(VaultPath + "-wal"); // 账套不留残余日志
                DeleteIfExists(VaultPath + "-shm");
                // The baseline only ever moves forward.
                if (newLatest > _lastSnapshotUtc)
                    _lastSnapshotUtc = newLatest;
                return true;
            }
            catch (Exception)
            {
                // A failed save leaves the baseline unchanged, so the next tick still sees pending
                // changes and tries again.
                return false;
            }
        }

        // WAL 写回主文件；返回是否完整成功（首列 busy 非 0 表示被占用未完成）。
        private static bool Checkpoint()
        {
            using (var conn = new SQLiteConnection(ConnectionString))
            {
                // One-second busy timeout, so a locked file fails fast instead of stalling a save.
                conn.DefaultTimeout = 1;
                conn.Open();
                using (var cmd = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE)", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read() && !reader.IsDBNull(0))
                        return reader.GetInt32(0) == 0;
                }
            }
            // With no result row, the checkpoint counts as done.
            return true;
        }

        // 正常退出：最后一次落盘成功后删除工作库（连带 WAL/SHM）
        public static void Shutdown()
        {
            // Repeated calls return at once, through the _stopped check below.
            lock (SnapshotLock)
            {
                if (_stopped) return;
                // The timer is stopped before the final save, so no tick can overlap it.
                StopAutoSnapshot();
                bool sealedLast = false;
                try
                {
                    if (_ready)
                    {
                        // 先释放连接池持有的文件句柄，再落盘
                        SQLiteConnection.ClearAllPools();
                        // Called directly because the lock is already held and _ready has just
                        // been checked.
                        sealedLast = SnapshotCore(); // 末版写入账套
                        SQLiteConnection.ClearAllPools(); // 再清一遍
                    }
                }
                catch (Exception) { }
                // Set even when the final save failed, so no later save runs in this process.
                _stopped = true;
                // 疾病会话保留原场（不删工作库及 WAL/SHM），以便鉴定；末版没落成盘也保留，下次启动接着用
                if (_ready && !IntegrityProblem && sealedLast)
                {
                    try { DeleteWorkingCopy(); } catch (Exception) { }
                }
            }
        }


        // 备份恢复：停表 → 关池 → 工作库换成备份 → 重新初始化
        public static void RestoreFromBackup(string backupPath)
        {
            lock (SnapshotLock)
            {
                StopAutoSnapshot();
                try
                {
                    // Clearing the pools first releases pooled file handles before the working
                    // files are deleted.
                    SQLiteConnection.ClearAllPools();
                    DeleteWorkingCopy();
                    if (DatabaseCrypto.IsContainer(backupPath))
                    {
                        DatabaseCrypto.Decrypt(backupPath, WorkingPath, true);
                    }
                    else if (DatabaseCrypto.LooksLikeSqlite(backupPath))
                    {
                        // Only the main file is copied; no WAL or SHM files come from the backup.
                        File.Copy(backupPath, WorkingPath, true);
                    }
                    else
                    {
                        throw new InvalidDataException($"备份文件无法识别，可能已损坏：{backupPath}");
                    }
                }
                catch
                {
                    // Makes Snapshot refuse until a later Initialize succeeds.
                    _ready = false;
                    throw;
                }
            }

            // A restored file that has a users table is reused as the working copy, so
            // needsSnapshot stays true and the restored data is written into the data file
            // straight away. A restored file without one is deleted, and the old data file is
            // taken over instead.
            Initialize();
        }

        /// <summary>
        /// Any earlier timer is disposed first. The first tick comes after 2000 ms and then every
        /// 2000 ms.
        /// </summary>
        private static void StartAutoSnapshot()
        {
            StopAutoSnapshot();
            _snapshotTimer = new System.Threading.Timer(OnSnapshotTick, null, SnapshotIntervalMs, SnapshotIntervalMs);
        }

        private static void StopAutoSnapshot()
        {
            // The field is cleared before the timer is disposed. A tick that is already running
            // still waits on SnapshotLock.
            var timer = _snapshotTimer;
            _snapshotTimer = null;
            timer?.Dispose();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Exceptions are swallowed so a failed save never escapes
        /// the timer callback.
        /// </summary>
        private static void OnSnapshotTick(object state)
        {
            try
            {
                if (_ready && !_stopped && HasPendingChanges())
                    Snapshot();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Example: if the WAL was written after the recorded baseline, this returns true and the
        /// tick saves.
        /// </summary>
        private static bool HasPendingChanges() => LatestWriteTime() > _lastSnapshotUtc;

        // 工作库及其 WAL 的最新写入时间
        private static DateTime LatestWriteTime()
        {
            // Stays MinValue when neither file exists.
            DateTime latest = DateTime.MinValue;
            foreach (var path in new[] { WorkingPath, WorkingPath + "-wal" })
            {
                if (File.Exists(path))
                {
                    var time = File.GetLastWriteTimeUtc(path);
                    if (time > latest) latest = time;
                }
            }
            return latest;
        }

        /// <summary>
        /// Deletes the main file and its WAL and SHM files together, so no stray journal is
        /// replayed against a different main file.
        /// </summary>
        private static void DeleteWorkingCopy()
        {
            DeleteIfExists(WorkingPath);
            DeleteIfExists(WorkingPath + "-wal");
            DeleteIfExists(WorkingPath + "-shm");
        }

        private static void CopyIfExists(string source, string target)
        {
            // A missing source is skipped, not treated as an error.
            if (File.Exists(source))
                File.Copy(source, target, true);
        }

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
