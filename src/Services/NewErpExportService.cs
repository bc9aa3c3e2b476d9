/*
 * Copies products, customers, suppliers, settlement accounts, warehouses, employees, stock and
 * four kinds of sale and purchase documents from a SQLite database into T-SQL text for a SQL
 * Server target. BuildAllScripts reads every table once and gives each record its target code. It
 * then produces one archive script and document scripts of up to 300 documents each. Export writes
 * these scripts to files, while MigrateToSqlServer cuts them at GO lines and runs them over one
 * connection. Generated statements find records by code and guard inserts with existence checks,
 * so the archive script must run before the document scripts and a rerun skips rows already
 * present; ExportResult collects counts and file paths across all steps.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Text;

namespace AltaVo.Services
{
    /// <summary>
    /// NEWERP 数据迁移：本程序的 SQLite 数据库 → 可在 SQL Server 2000 上执行的导入脚本。
    ///
    /// 使用方法：在 SQL Server 查询分析器中打开 .sql 文件按 F5 执行。
    /// 脚本带存在性判断，可重复执行，已导入的数据会自动跳过。
    /// </summary>
    public static class NewErpExportService
    {
        #region 数据结构

        /// <summary>
        /// Counts are taken while the script text is built, not while SQL Server runs it, so they
        /// include rows that the existence checks in the script may later skip.
        /// </summary>
        public class ExportResult
        {
            /// <summary>
            /// Each counter rises by one for every statement block written for that kind of record;
            /// Units counts distinct trimmed unit names, not products.
            /// </summary>
            public int Products, Customers, Suppliers, Accounts, Warehouses, Employees, Units;
            /// <summary>
            /// DetailLines counts only item lines whose product maps to an exported product.
            /// SkippedDocuments totals the documents of types with no target table, and it is added
            /// exactly once, either in AppendHeader or in BuildAllScripts.
            /// </summary>
            public int Documents, DetailLines, InventoryRows, SkippedDocuments;
            /// <summary>
            /// Paths are added in write order: the archive file first when chosen, then the
            /// document parts in sequence.
            /// </summary>
            public readonly List<string> Files = new List<string>();
            /// <summary>
            /// Only Export sets this; MigrateToSqlServer leaves it null.
            /// </summary>
            public string FilePath;
        }

        /// <summary>
        /// NewCode is filled by AssignProductCodes and is the only key the generated product, stock
        /// and document-detail statements use to find the product in the target.
        /// </summary>
        private sealed class ProductRow
        {
            public long Id;
            public string Code, Name, Spec, Model, Origin, Barcode, Unit, Remark, NewCode;
            public decimal Retail, Wholesale, Purchase;
        }

        /// <summary>
        /// Used for both customers and suppliers. Receivable is the current balance returned by the
        /// query and OpeningReceivable the stored opening value; the builders write one or the
        /// other depending on whether documents are exported.
        /// </summary>
        private sealed class PartyRow
        {
            public long Id;
            public string Name, Phone, Address, Contact;
            public decimal OpeningReceivable, Receivable;
            /// <summary>
            /// Always the prefix plus the padded id; BuildDocuments rebuilds the same string from a
            /// document's PartyId.
            /// </summary>
            public string NewCode;
        }

        /// <summary>
        /// Balance already includes the opening balance plus money and document movements, computed
        /// in ReadAccounts. There is no NewCode; the target code comes from Code or from list
        /// position in BuildAccounts and BuildDocuments.
        /// </summary>
        private sealed class AccountRow
        {
            public long Id;
            public string Code, Name, Type, Remark;
            public decimal Balance;
        }

        private sealed class WarehouseRow
        {
            public long Id;
            /// <summary>
            /// NewCode is "W" plus the padded id and is what product, stock and document statements
            /// look up.
            /// </summary>
            public string Name, Location, NewCode;
        }

        private sealed class EmployeeRow
        {
            public long Id;
            /// <summary>
            /// Code may be blank; NewCode then falls back to an "E" code, and documents reach
            /// employees by Name, not by Code.
            /// </summary>
            public string Code, Name, Department, Phone, Remark, NewCode;
        }

        private sealed class DocRow
        {
            public long Id;
            /// <summary>
            /// Date stays as raw text until DateLit converts it while the script is written.
            /// </summary>
            public string Type, Code, Date, NewCode;
            /// <summary>
            /// Each id is null when the source column is null or not an integer. A missing
            /// warehouse or account leaves that target column NULL, but a missing party stops the
            /// document from being inserted.
            /// </summary>
            public long? PartyId, WarehouseId, AccountId;
            public decimal Total, Discount, PaidAmount;
            public string Remark, Handler, DeliveryAddress;
            /// <summary>
            /// Starts empty and is replaced by the list read for this document id, so a document
            /// with no items still gets its header row.
            /// </summary>
            public List<ItemRow> Items = new List<ItemRow>();
        }

        private sealed class ItemRow
        {
            public long? ProductId;
            /// <summary>
            /// Discount is a ratio where 1 means no discount. It defaults to 1, the query turns
            /// NULL into 1, and BuildDocuments writes it as a percentage.
            /// </summary>
            public decimal Qty, Price, Amount, Discount = 1;
            public string Remark;
        }

        private sealed class InvRow
        {
            /// <summary>
            /// Stock of one product in one warehouse; rows with a null product or warehouse id are
            /// dropped while reading.
            /// </summary>
            public long ProductId, WarehouseId;
            public decimal Qty;
        }

        #endregion

        #region 入口

        // 导出 NEWERP SQL 脚本到文件（不连接目标数据库），默认使用 DatabaseService.ConnectionString。
        public static ExportResult Export(string filePath, bool includeArchives = true, bool includeDocs = true)
        {
            // Uses the application's default SQLite connection string; the internal overload takes
            // any connection string.
            return Export(filePath, DatabaseService.ConnectionString, includeArchives, includeDocs);
        }
        /// <summary>
        /// All scripts are built before anything is written, so a read or build error leaves no
        /// files. The chosen file's extension is dropped: for "data.sql" the outputs are
        /// "data_01_基础档案.sql" and "data_02_业务单据.sql" (or numbered parts) in the same folder.
        /// </summary>
        internal static ExportResult Export(string filePath, string connectionString, bool includeArchives = true, bool includeDocs = true)
        {
            var result = new ExportResult { FilePath = filePath };
            var scripts = BuildAllScripts(connectionString, result, includeArchives, includeDocs);
            // Empty when neither flag is set. It is also empty when only documents are chosen and
            // there is no sale, sale return, purchase or purchase return to export.
            if (scripts.Count == 0)
                throw new InvalidOperationException("请至少选择一项要迁移的内容（基础档案或业务单据）。");

            string dir = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, and "." then writes relative to the current
            // working directory.
            if (string.IsNullOrEmpty(dir)) dir = ".";
            string baseName = Path.GetFileNameWithoutExtension(filePath);

            // idx walks the list in the order BuildAllScripts built it: the archive script is at
            // index 0 when included, and the document parts follow.
            int idx = 0;
            if (includeArchives)
            {
                string archives = Path.Combine(dir, baseName + "_01_基础档案.sql");
                WriteFile(result, archives, scripts[idx++]);
            }
            if (includeDocs)
            {
                // Whatever is left after the archive script is document parts; with no exportable
                // documents this is 0 and no document file is written.
                int docCount = scripts.Count - idx;
                for (int i = 0; i < docCount; i++)
                {
                    string path = Path.Combine(dir, PartName(baseName, "02_业务单据", i, docCount));
                    WriteFile(result, path, scripts[idx++]);
                }
            }
            return result;
        }

        // 直接连接目标 SQL Server，按 GO 拆分批次依次执行迁移脚本。
        public static ExportResult MigrateToSqlServer(string sqlServerConnStr, Action<int, int> progress, bool includeArchives = true, bool includeDocs = true)
        {
            // No FilePath is set; the result only carries counts for the caller.
            var result = new ExportResult();
            var scripts = BuildAllScripts(DatabaseService.ConnectionString, result, includeArchives, includeDocs);
            if (scripts.Count == 0)
                throw new InvalidOperationException("请至少选择一项要迁移的内容（基础档案或业务单据）。");
            // GO is a batch separator for query tools, not a T-SQL statement, so each script is
            // cut at every line that is only GO (any case, surrounding spaces ignored). Each piece
            // is then sent as a separate command.
            var batches = new List<string>();
            foreach (string s in scripts)
            {
                var batchLines = new List<string>();
                // Normalising "\r\n" to "\n" first lets one split handle the "\r\n" endings the
                // builders write, so no stray "\r" is left beside GO.
                foreach (string line in s.Replace("\r\n", "\n").Split('\n'))
                {
                    if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                    {
                        // Blank pieces, such as the text between two GO lines with nothing in
                        // them, are dropped instead of being sent as empty commands.
                        string batch = string.Join("\n", batchLines.ToArray()).Trim();
                        if (batch.Length > 0) batches.Add(batch);
                        batchLines.Clear();
                    }
                    else batchLines.Add(line);
                }
                // Text after the last GO, or a script with no GO at all, becomes the final batch.
                string last = string.Join("\n", batchLines.ToArray()).Trim();
                if (last.Length > 0) batches.Add(last);
            }

            // Batches run in order on one connection with no surrounding transaction. If one
            // throws, the later ones are not run and the earlier ones stay in the target; since
            // the statements skip existing rows, running again fills in what is still missing.
            using (var conn = new System.Data.SqlClient.SqlConnection(sqlServerConnStr))
            {
                conn.Open();
                for (int i = 0; i < batches.Count; i++)
                {
                    // Each batch gets up to 300 seconds; large stock or document batches can run
                    // well past the default command timeout.
                    using (var cmd = new System.Data.SqlClient.SqlCommand(batches[i], conn)) { cmd.CommandTimeout = 300; cmd.ExecuteNonQuery(); }
                    // Reports completed and total batches after each one, e.g. (1, 40) through
                    // (40, 40).
                    if (progress != null) progress(i + 1, batches.Count);
                }
            }
            return result;
        }

        // 一次性读取全部基础档案/单据数据，分配编码后分组生成 SQL 脚本。
        private static List<string> BuildAllScripts(string connectionString, ExportResult result, bool includeArchives, bool includeDocs)
        {
            // Declared outside the using block so the SQLite connection is closed before the
            // in-memory code assignment and text building.
            List<ProductRow> products;
            List<PartyRow> customers, suppliers;
            List<AccountRow> accounts;
            List<WarehouseRow> warehouses;
            List<EmployeeRow> employees;
            List<DocRow> docs;
            List<InvRow> inventory;
            Dictionary<string, int> skippedByType;
            using (var conn = new SQLiteConnection(connectionString))
            {
                // Every table is read whatever the flags. Document scripts need product,
                // warehouse, employee and account codes even when no archive script is built.
                conn.Open();
                products = ReadProducts(conn);
                customers = ReadParties(conn, "客户");
                suppliers = ReadParties(conn, "供应商");
                accounts = ReadAccounts(conn);
                warehouses = ReadWarehouses(conn);
                employees = ReadEmployees(conn);
                // Only the four supported document types come back; the others are counted per
                // type name in skippedByType.
                docs = ReadDocuments(conn, out skippedByType);
                inventory = ReadInventory(conn);
            }
            // Codes are assigned after reading, in id order (documents in date then id order), so
            // unchanged source data always yields the same codes. Documents exported in a later
            // run therefore match archives exported earlier only if the source rows have not
            // changed in between.
            AssignProductCodes(products);
            AssignPartyCodes(customers, "C");
            AssignPartyCodes(suppliers, "S");
            AssignWarehouseCodes(warehouses);
            AssignEmployeeCodes(employees);
            AssignDocCodes(docs);

            var scripts = new List<string>();
            // includeDocs is passed on so customers and suppliers carry the opening amount when
            // documents follow and the current balance when they do not.
            if (includeArchives)
                scripts.Add(BuildArchivesScript(products, customers, suppliers, accounts, warehouses, employees, inventory, skippedByType, includeDocs, result));
            else if (includeDocs)
                foreach (int skipped in skippedByType.Values) result.SkippedDocuments += skipped;   // 没有档案脚本头时在这里计未导出的单据
            if (includeDocs)
                scripts.AddRange(BuildDocumentsScripts(docs, products, warehouses, employees, accounts, result));
            return scripts;
        }

        /// <summary>
        /// With one part the name has no number, e.g. "data_02_业务单据.sql". With three parts, indexes
        /// 0 to 2 give "_1", "_2" and "_3".
        /// </summary>
        private static string PartName(string baseName, string part, int index, int total)
        {
            if (total != 1)
                return baseName + "_" + part + "_" + (index + 1).ToString() + ".sql";
            return baseName + "_" + part + ".sql";
        }

        private static void WriteFile(ExportResult result, string path, string script)
        {
            // An existing file is replaced. The text is written in code page 936 instead of the
            // UTF-8 default of File.WriteAllText.
            File.WriteAllText(path, script, Encoding.GetEncoding(936));
            result.Files.Add(path);
        }

        #endregion

        #region 读取

        private static List<ProductRow> ReadProducts(SQLiteConnection conn)
        {
            var list = new List<ProductRow>();
            // ORDER BY id fixes the order for code assignment: when two products share a source
            // code, the lower id keeps it and the later one gets the "_id" suffix.
            using (var cmd = new SQLiteCommand("SELECT id, code, name, spec, model, origin, barcode, unit, price_retail, price_wholesale, price_purchase, remark FROM products ORDER BY id", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new ProductRow
                    {
                        Id = r.GetInt64(0),
                        Code = S(r.GetValue(1)),
                        Name = S(r.GetValue(2)),
                        Spec = S(r.GetValue(3)),
                        Model = S(r.GetValue(4)),
                        Origin = S(r.GetValue(5)),
                        Barcode = S(r.GetValue(6)),
                        Unit = S(r.GetValue(7)),
                        Retail = D(r.GetValue(8)),
                        Wholesale = D(r.GetValue(9)),
                        Purchase = D(r.GetValue(10)),
                        Remark = S(r.GetValue(11))
                    });
                }
            }
            return list;
        }

        // 客户/供应商：期初应收 + 各类单据未结金额 = 当前往来余额。
        private static List<PartyRow> ReadParties(SQLiteConnection conn, string unitType)
        {
            // Column 6 holds the current receivable. Per the comment above, that is the opening
            // receivable plus the unsettled document amounts, which BuildCustomers and
            // BuildSuppliers use when no documents are exported.
            var list = new List<PartyRow>();
            // A const can only concatenate constants, so UnitService.ReceivableExpression must be
            // a compile-time string constant; its parameters are bound by AddDocTypeParameters
            // below.
            const string sql =
                "SELECT u.id, u.name, u.phone, u.address, u.contact, IFNULL(u.opening_receivable, 0), " +
                UnitService.ReceivableExpression +
                "FROM units u WHERE u.type = @t ORDER BY u.id";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // The same units table holds both kinds of party; @t picks 客户 or 供应商 rows.
                cmd.Parameters.AddWithValue("@t", unitType);
                UnitService.AddDocTypeParameters(cmd);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new PartyRow
                        {
                            Id = r.GetInt64(0),
                            Name = S(r.GetValue(1)),
                            Phone = S(r.GetValue(2)),
                            Address = S(r.GetValue(3)),
                            Contact = S(r.GetValue(4)),
                            OpeningReceivable = D(r.GetValue(5)),
                            Receivable = D(r.GetValue(6))
                        });
                    }
                }
            }
            return list;
        }

        // 结算账户：期初余额 + 收支/转账明细 + 购销单据付款 = 当前余额。
        private static List<AccountRow> ReadAccounts(SQLiteConnection conn)
        {
            var list = new List<AccountRow>();
            // Worked example: opening 100, a 收款单 line of 50, a 支出单 line of 20, a transfer of 30
            // out of this account, a 销售单 paid 200 and a 进货单 paid 80 give 100 + 50 − 20 − 30 + 200
            // − 80 = 220. Each IFNULL turns an empty subquery into 0.
            const string sql =
                "SELECT a.id, IFNULL(a.code,''), IFNULL(a.name,''), IFNULL(a.type,''), " +
                "IFNULL(a.balance,0) + IFNULL((SELECT SUM(CASE " +
                "  WHEN d.type=@receipt OR d.type=@income THEN i.amount " +
                "  WHEN d.type=@payment OR d.type=@expense THEN -i.amount " +
                "  WHEN d.type=@transfer AND i.account_id=a.id THEN -i.amount " +
                "  WHEN d.type=@transfer AND i.to_account_id=a.id THEN i.amount " +
                "  ELSE 0 END) FROM money_items i JOIN documents d ON d.id=i.document_id " +
                "WHERE i.account_id=a.id OR i.to_account_id=a.id), 0) " +
                "+ IFNULL((SELECT SUM(CASE " +
                "  WHEN d.type=@sale OR d.type=@purchaseReturn THEN IFNULL(d.paid_amount,0) " +
                "  ELSE -IFNULL(d.paid_amount,0) END) FROM documents d WHERE d.account_id=a.id " +
                "  AND d.type IN (@sale, @saleReturn, @purchase, @purchaseReturn)), 0), " +
                "IFNULL(a.remark,'') FROM accounts a ORDER BY a.id";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // These parameter values must equal the type text stored in documents.type
                // exactly, or the CASE falls through to 0 and the movement is lost from the
                // balance.
                cmd.Parameters.AddWithValue("@receipt", "收款单");
                cmd.Parameters.AddWithValue("@income", "收入单");
                cmd.Parameters.AddWithValue("@payment", "付款单");
                cmd.Parameters.AddWithValue("@expense", "支出单");
                cmd.Parameters.AddWithValue("@transfer", "转账单");
                cmd.Parameters.AddWithValue("@sale", "销售单");
                cmd.Parameters.AddWithValue("@saleReturn", "销售退货单");
                cmd.Parameters.AddWithValue("@purchase", "进货单");
                cmd.Parameters.AddWithValue("@purchaseReturn", "进货退货单");
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new AccountRow
                        {
                            Id = r.GetInt64(0),
                            Code = S(r.GetValue(1)),
                            Name = S(r.GetValue(2)),
                            Type = S(r.GetValue(3)),
                            Balance = D(r.GetValue(4)),
                            Remark = S(r.GetValue(5))
                        });
                    }
                }
            }
            return list;
        }

        private static List<WarehouseRow> ReadWarehouses(SQLiteConnection conn)
        {
            var list = new List<WarehouseRow>();
            using (var cmd = new SQLiteCommand("SELECT id, name, location FROM warehouses ORDER BY id", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new WarehouseRow
                    {
                        Id = r.GetInt64(0),
                        Name = S(r.GetValue(1)),
                        Location = S(r.GetValue(2))
                    });
                }
            }
            return list;
        }

        private static List<EmployeeRow> ReadEmployees(SQLiteConnection conn)
        {
            var list = new List<EmployeeRow>();
            using (var cmd = new SQLiteCommand("SELECT id, code, name, department, phone, remark FROM employees ORDER BY id", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new EmployeeRow
                    {
                        Id = r.GetInt64(0),
                        Code = S(r.GetValue(1)),
                        Name = S(r.GetValue(2)),
                        Department = S(r.GetValue(3)),
                        Phone = S(r.GetValue(4)),
                        Remark = S(r.GetValue(5))
                    });
                }
            }
            return list;
        }

        // 只导出销售单/销售退货单/进货单/进货退货单，其余类型按类型计数跳过。
        private static List<DocRow> ReadDocuments(SQLiteConnection conn, out Dictionary<string, int> skippedByType)
        {
            var list = new List<DocRow>();
            skippedByType = new Dictionary<string, int>();
            // Ordering by date then id sets the document sequence. That sequence drives code
            // deduplication, the numbered variables in the script, and how documents fall into
            // 300-document parts.
            using (var cmd = new SQLiteCommand("SELECT id, type, code, date, party_id, warehouse_id, handler, total_amount, IFNULL(discount, 0), remark, account_id, IFNULL(paid_amount, 0), IFNULL(delivery_address, '') FROM documents ORDER BY date, id", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // A null type becomes "", so it is counted as skipped under the empty key
                    // instead of throwing on the dictionary.
                    string type = S(r.GetValue(1)) ?? "";
                    if (type != "销售单" && type != "销售退货单" && type != "进货单" && type != "进货退货单")
                    {
                        int count;
                        // Counts skipped rows per type, e.g. three 收款单 rows give {"收款单": 3}, later
                        // listed in the archive header.
                        skippedByType[type] = skippedByType.TryGetValue(type, out count) ? count + 1 : 1;
                        continue;
                    }
                    list.Add(new DocRow
                    {
                        Id = r.GetInt64(0),
                        Type = type,
                        Code = S(r.GetValue(2)),
                        Date = S(r.GetValue(3)),
                        PartyId = L(r.GetValue(4)),
                        WarehouseId = L(r.GetValue(5)),
                        Handler = S(r.GetValue(6)),
                        Total = D(r.GetValue(7)),
                        Discount = D(r.GetValue(8)),
                        Remark = S(r.GetValue(9)),
                        AccountId = L(r.GetValue(10)),
                        PaidAmount = D(r.GetValue(11)),
                        DeliveryAddress = S(r.GetValue(12))
                    });
                }
            }

            // Items are read only when at least one supported document exists.
            if (list.Count > 0)
            {
                var itemsByDoc = new Dictionary<long, List<ItemRow>>();
                // Every item row is read, including rows of skipped document types. They are
                // grouped by document id and simply never attached; ORDER BY id keeps the lines of
                // each document in entry order.
                using (var cmd = new SQLiteCommand("SELECT document_id, product_id, quantity, price, amount, remark, IFNULL(discount, 1) FROM document_items ORDER BY id", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        long docId = r.GetInt64(0);
                        List<ItemRow> items;
                        if (!itemsByDoc.TryGetValue(docId, out items))
                        {
                            items = new List<ItemRow>();
                            itemsByDoc[docId] = items;
                        }
                        items.Add(new ItemRow
                        {
                            ProductId = L(r.GetValue(1)),
                            Qty = D(r.GetValue(2)),
                            Price = D(r.GetValue(3)),
                            Amount = D(r.GetValue(4)),
                            Remark = S(r.GetValue(5)),
                            Discount = D(r.GetValue(6))
                        });
                    }
                }
                foreach (var doc in list)
                {
                    List<ItemRow> items;
                    // A document with no items keeps the empty list from its initializer.
                    if (itemsByDoc.TryGetValue(doc.Id, out items))
                        doc.Items = items;
                }
            }
            return list;
        }

        private static List<InvRow> ReadInventory(SQLiteConnection conn)
        {
            var list = new List<InvRow>();
            // There is no ORDER BY here. The row order decides the tie-break for the initial
            // warehouse in BuildProducts and the block numbering in BuildInitialStock.
            using (var cmd = new SQLiteCommand("SELECT product_id, warehouse_id, quantity FROM inventory", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    long? productId = L(r.GetValue(0));
                    long? warehouseId = L(r.GetValue(1));
                    if (productId.HasValue && warehouseId.HasValue)
                    {
                        list.Add(new InvRow
                        {
                            ProductId = productId.Value,
                            WarehouseId = warehouseId.Value,
                            Qty = D(r.GetValue(2))
                        });
                    }
                }
            }
            return list;
        }

        #endregion

        #region 编码分配

        // 原编码去空白后去重；重复时追加 "_id"，为空返回 null。
        private static string Dedupe(string candidate, long id, HashSet<string> used)
        {
            // Blank or whitespace returns null so the caller falls back to a generated code.
            // Otherwise the trimmed value is used: the first " A01 " becomes "A01", and a later id
            // 9 with "A01" becomes "A01_9".
            if (string.IsNullOrWhiteSpace(candidate)) return null;
            candidate = candidate.Trim();
            if (used.Add(candidate)) return candidate;
            string code = candidate + "_" + id.ToString();
            used.Add(code);
            return code;
        }

        private static void AssignProductCodes(List<ProductRow> products)
        {
            var used = new HashSet<string>();
            foreach (var p in products)
            {
                // When the source code is blank, the fallback is "P" plus the id padded to four
                // digits, e.g. id 7 gives "P0007" and id 12345 gives "P12345". It is deduped like
                // a source code, so an earlier product's code "P0007" makes it "P0007_7", and
                // adding it to used stops a later product from reusing it.
                p.NewCode = Dedupe(p.Code, p.Id, used) ?? Dedupe("P" + p.Id.ToString("D4"), p.Id, used);
                used.Add(p.NewCode);
            }
        }

        /// <summary>
        /// Source codes are ignored: customer id 5 becomes "C0005" and supplier id 12345 becomes
        /// "S12345". Ids are unique within the table, so no deduplication is needed here.
        /// </summary>
        private static void AssignPartyCodes(List<PartyRow> parties, string prefix)
        {
            foreach (var p in parties)
                p.NewCode = prefix + p.Id.ToString("D4");
        }

        /// <summary>
        /// Warehouse id 3 becomes "W0003"; the source warehouse has no code column to keep.
        /// </summary>
        private static void AssignWarehouseCodes(List<WarehouseRow> warehouses)
        {
            foreach (var w in warehouses)
                w.NewCode = "W" + w.Id.ToString("D4");
        }

        private static void AssignEmployeeCodes(List<EmployeeRow> employees)
        {
            var used = new HashSet<string>();
            foreach (var e in employees)
            {
                // Same rule as products: a trimmed, deduplicated source code if present, otherwise
                // "E" plus the id padded to four digits, e.g. id 7 gives "E0007".
                e.NewCode = Dedupe(e.Code, e.Id, used) ?? Dedupe("E" + e.Id.ToString("D4"), e.Id, used);
                used.Add(e.NewCode);
            }
        }

        private static void AssignDocCodes(List<DocRow> docs)
        {
            var used = new HashSet<string>();
            foreach (var d in docs)
            {
                string prefix;
                // ReadDocuments only returns four types, so the default branch is reached only by
                // 销售单. A sale with id 42 and a blank number falls back to "XS-00042".
                switch (d.Type)
                {
                    case "销售退货单": prefix = "XT"; break;
                    case "进货单": prefix = "JH"; break;
                    case "进货退货单": prefix = "JT"; break;
                    default: prefix = "XS"; break;
                }
                // A single set covers all four types. If a sale and a later purchase share a
                // number, the purchase gets "_id" appended, even though they go into different
                // target tables.
                d.NewCode = Dedupe(d.Code, d.Id, used) ?? Dedupe(prefix + "-" + d.Id.ToString("D5"), d.Id, used);
                used.Add(d.NewCode);
            }
        }

        #endregion

        #region 公共工具

        /// <summary>
        /// DBNull and null become null, which Q later writes as NULL; any other value goes through
        /// Convert.ToString, e.g. an integer 5 becomes "5".
        /// </summary>
        private static string S(object v)
        {
            if (v != null && v != DBNull.Value) return Convert.ToString(v);
            return null;
        }

        /// <summary>
        /// Null, DBNull or a value that won't convert all yield 0, so one bad cell zeroes that
        /// amount instead of stopping the export. The invariant culture makes text "1.5" read as
        /// 1.5 whatever the machine locale.
        /// </summary>
        private static decimal D(object v)
        {
            if (v == null || v == DBNull.Value) return 0m;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch { return 0m; }
        }

        /// <summary>
        /// Null or non-integer values give null, which the callers treat as "no link".
        /// </summary>
        private static long? L(object v)
        {
            if (v == null || v == DBNull.Value) return null;
            try { return Convert.ToInt64(v); }
            catch { return null; }
        }

        // SQL Server Unicode 字符串字面量，换行替换为空格。
        private static string Q(string s)
        {
            // Examples: null gives NULL unquoted, "O'Neil" gives N'O''Neil', and "a\r\nb" gives
            // N'a  b', with one space for each removed character.
            if (s == null) return "NULL";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return "N'" + s.Replace("'", "''") + "'";
        }

        private static string Num(decimal v)
        {
            // Up to four decimals, rounded, with no trailing zeros or grouping: 12.50 gives
            // "12.5", 3 gives "3", 0.123456 gives "0.1235" and −5 gives "-5".
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string DateLit(string raw)
        {
            // A blank date becomes GETDATE(), i.e. the time the script runs on the server, not a
            // fixed value.
            if (string.IsNullOrWhiteSpace(raw)) return "GETDATE()";
            DateTime dt;
            // TryParse uses the current culture. A parsed value is re-emitted as 'yyyy-MM-dd
            // HH:mm:ss'; unparsable text is quoted as it is, leaving SQL Server to read it or fail
            // that batch.
            if (DateTime.TryParse(raw, out dt))
                return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            return "'" + raw.Replace("'", "''") + "'";
        }

        #endregion

        #region 写入 SQL 文本片段

        /// <summary>
        /// nl is passed in so the header uses the same line ending as the rest of the script, which
        /// MigrateToSqlServer normalises before looking for GO.
        /// </summary>
        private static void AppendHeader(StringBuilder sb, string partDesc, Dictionary<string, int> skippedByType, ExportResult result, string nl)
        {
            sb.Append("-- ============================================================").Append(nl);
            sb.Append("-- 弘羊账创业版 → NEWERP 数据导入脚本（").Append(partDesc).Append("）").Append(nl);
            sb.Append("-- 生成时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(nl);
            sb.Append("-- 使用方法：在 SQL Server 2000 查询分析器中连接 NEWERP 数据库，打开本文件按 F5 执行").Append(nl);
            sb.Append("-- 注意：请按文件名序号顺序执行全部脚本（先 01 档案，再 02 单据）").Append(nl);
            sb.Append("-- 说明：脚本带存在性判断，可重复执行，已导入的数据会自动跳过").Append(nl);
            // Only the archive header lists the skipped documents, and the total is added to
            // SkippedDocuments here (BuildAllScripts counts them when no archive script is built).
            // Document parts pass null, so the documents are not counted twice.
            if (skippedByType != null && skippedByType.Count > 0)
            {
                var parts = new List<string>();
                foreach (var kv in skippedByType)
                {
                    parts.Add(kv.Key + " " + kv.Value.ToString() + " 张");
                    // The archive header is the only caller that passes a non-null map, so
                    // documents are never counted twice here.
                    result.SkippedDocuments += kv.Value;
                }
                sb.Append("-- 以下类型单据未导出（NEWERP 无对应单据结构）：").Append(string.Join("，", parts)).Append(nl);
            }
            sb.Append("-- ============================================================").Append(nl);
            // NOCOUNT suppresses row-count messages for the many small statements. The following
            // GO ends the header batch, so later DECLAREs start in a fresh batch.
            sb.Append("SET NOCOUNT ON").Append(nl);
            sb.Append("GO").Append(nl).Append(nl);
        }

        private static string BuildArchivesScript(List<ProductRow> products, List<PartyRow> customers, List<PartyRow> suppliers, List<AccountRow> accounts, List<WarehouseRow> warehouses, List<EmployeeRow> employees, List<InvRow> inventory, Dictionary<string, int> skippedByType, bool includeDocs, ExportResult result)
        {
            // nl is fixed at "\r\n" for every line of the archive script.
            var sb = new StringBuilder(65536);
            string nl = "\r\n";
            AppendHeader(sb, "01 基础档案：商品(含期初库存)/客户/供应商/结算账户/仓库/员工/计量单位", skippedByType, result, nl);
            // Order matters: warehouses come before products because product inserts look up
            // @initWh by warehouse code, and products come before initial stock because stock
            // looks products up by ProductCode.
            BuildUnits(sb, products, result, nl);
            BuildWarehouses(sb, warehouses, result, nl);
            BuildProducts(sb, products, warehouses, inventory, result, nl);
            BuildCustomers(sb, customers, includeDocs, result, nl);
            BuildSuppliers(sb, suppliers, includeDocs, result, nl);
            BuildAccounts(sb, accounts, result, nl);
            BuildEmployees(sb, employees, result, nl);
            BuildInitialStock(sb, inventory, products, warehouses, result, nl);
            // Closes the last stock batch before the completion message, which runs only if every
            // earlier batch succeeded in the same run.
            sb.Append("GO").Append(nl);
            sb.Append("PRINT N'基础档案导入完成'").Append(nl);
            sb.Append("GO").Append(nl);
            return sb.ToString();
        }

        // 业务单据每 300 张一个脚本文件。
        private static List<string> BuildDocumentsScripts(List<DocRow> docs, List<ProductRow> products, List<WarehouseRow> warehouses, List<EmployeeRow> employees, List<AccountRow> accounts, ExportResult result)
        {
            var scripts = new List<string>();
            // Parts hold up to 300 documents: 650 documents give starts 0, 300 and 600 with counts
            // 300, 300 and 50, while no documents give an empty list.
            for (int start = 0; start < docs.Count; start += 300)
            {
                var sb = new StringBuilder(65536);
                string nl = "\r\n";
                int part = scripts.Count + 1;
                // null keeps skipped types out of document headers and out of SkippedDocuments a
                // second time.
                AppendHeader(sb, "02 业务单据 第" + part.ToString() + "部分", null, result, nl);
                // The whole list is passed with start and count, so BuildDocuments numbers
                // variables by the global position and names stay unique across parts.
                BuildDocuments(sb, docs, start, Math.Min(300, docs.Count - start), products, warehouses, employees, accounts, result, nl);
                sb.Append("GO").Append(nl);
                sb.Append("PRINT N'业务单据导入完成（第").Append(part).Append("部分）'").Append(nl);
                sb.Append("GO").Append(nl);
                scripts.Add(sb.ToString());
            }
            return scripts;
        }

        // ---- 期初库存 ----
        private static void BuildInitialStock(StringBuilder sb, List<InvRow> inventory, List<ProductRow> products, List<WarehouseRow> warehouses, ExportResult result, string nl)
        {
            var productById = new Dictionary<long, ProductRow>();
            // Lookups ignore stock rows whose product or warehouse was not exported.
            foreach (var p in products) productById[p.Id] = p;
            var whCodes = new Dictionary<long, string>();
            foreach (var w in warehouses) whCodes[w.Id] = w.NewCode;

            sb.Append("-- ---- 期初库存（库存余额） ----").Append(nl);
            int n = 0;
            foreach (var inv in inventory)
            {
                ProductRow p;
                string whCode;
                // Such rows are skipped before n increases, so they are neither numbered nor
                // counted in InventoryRows.
                if (!productById.TryGetValue(inv.ProductId, out p) || !whCodes.TryGetValue(inv.WarehouseId, out whCode))
                    continue;
                n++;
                // Each block declares its own @ipN and @iwN. A batch may then hold up to 200
                // blocks without a DECLARE conflict, and GO restarts the scope.
                string suffix = n.ToString();
                sb.Append("DECLARE @ip").Append(suffix).Append(" INT, @iw").Append(suffix).Append(" INT;").Append(nl);
                sb.Append("SELECT @ip").Append(suffix).Append(" = ProductID FROM Product WHERE ProductCode = ").Append(Q(p.NewCode)).Append(";").Append(nl);
                sb.Append("SELECT @iw").Append(suffix).Append(" = WarehouseID FROM Warehouse WHERE WarehouseCode = ").Append(Q(whCode)).Append(";").Append(nl);
                // If the product or warehouse is missing in the target, both SELECTs leave the
                // variables NULL and the whole block does nothing.
                sb.Append("IF @ip").Append(suffix).Append(" IS NOT NULL AND @iw").Append(suffix).Append(" IS NOT NULL").Append(nl);
                sb.Append("BEGIN").Append(nl);
                sb.Append("    IF EXISTS (SELECT 1 FROM Inventory WHERE ProductID = @ip").Append(suffix).Append(" AND WarehouseID = @iw").Append(suffix).Append(")").Append(nl);
                // An existing stock row is set to the source quantity, not increased, so rerunning
                // the script does not double stock.
                sb.Append("        UPDATE Inventory SET Quantity = ").Append(Num(inv.Qty)).Append(" WHERE ProductID = @ip").Append(suffix).Append(" AND WarehouseID = @iw").Append(suffix).Append(";").Append(nl);
                sb.Append("    ELSE").Append(nl);
                sb.Append("        INSERT INTO Inventory (ProductID, WarehouseID, Quantity, UnitID, LocationID, Status) VALUES (@ip").Append(suffix).Append(", @iw").Append(suffix).Append(", ").Append(Num(inv.Qty)).Append(", 0, 0, 1);").Append(nl);
                // Only one FlowType 0 row is written per product and warehouse, so reruns do not
                // add duplicate opening-stock flows. The amount is quantity times purchase price,
                // e.g. 10 × 2.5 = 25.
                sb.Append("    IF NOT EXISTS (SELECT 1 FROM InventoryFlow WHERE ProductID = @ip").Append(suffix).Append(" AND WarehouseID = @iw").Append(suffix).Append(" AND FlowType = 0)").Append(nl);
                sb.Append("        INSERT INTO InventoryFlow (ProductID, WarehouseID, FlowType, BillNo, Quantity, CostPrice, Amount, FlowDate)")
                  .Append(" VALUES (@ip").Append(suffix).Append(", @iw").Append(suffix).Append(", 0, N'期初库存', ")
                  .Append(Num(inv.Qty)).Append(", ").Append(Num(p.Purchase)).Append(", ").Append(Num(inv.Qty * p.Purchase)).Append(", GETDATE());").Append(nl);
                sb.Append("END").Append(nl);
                result.InventoryRows++;
                // A GO after every 200 blocks keeps each batch bounded; this count includes only
                // stock rows actually written.
                if (n % 200 == 0)
                    sb.Append("GO").Append(nl).Append(nl);
            }
            sb.Append(nl);
        }

        // ---- 计量单位 ----
        private static void BuildUnits(StringBuilder sb, List<ProductRow> products, ExportResult result, string nl)
        {
            var units = new List<string>();
            var seen = new HashSet<string>();
            foreach (var p in products)
            {
                // Units are trimmed and the first occurrence in product order wins; blank units
                // are skipped and written as no unit row.
                string unit = (p.Unit ?? "").Trim();
                if (unit.Length > 0 && seen.Add(unit))
                    units.Add(unit);
            }
            sb.Append("-- ---- 计量单位 ----").Append(nl);
            for (int i = 0; i < units.Count; i++)
            {
                // Codes follow list position, e.g. the third distinct unit gets "U003". The
                // existence check matches UnitName, not the code.
                string code = "U" + (i + 1).ToString("D3");
                sb.Append("IF NOT EXISTS (SELECT 1 FROM Unit WHERE UnitName = ").Append(Q(units[i])).Append(")").Append(nl);
                sb.Append("    INSERT INTO Unit (UnitCode, UnitName, BaseUnitID, ConversionRate, Remark, Status) VALUES (")
                  .Append(Q(code)).Append(", ").Append(Q(units[i])).Append(", 0, 1, N'', 1);").Append(nl);
                result.Units++;
            }
            sb.Append(nl);
        }

        // ---- 商品档案（含期初库存字段） ----
        // 期初仓库取该商品库存量最大的仓库，期初数量为各仓库合计。
        private static void BuildProducts(StringBuilder sb, List<ProductRow> products, List<WarehouseRow> warehouses, List<InvRow> inventory, ExportResult result, string nl)
        {
            // Worked example: stock of 5 in W0001 and 8 in W0002 gives InitialQty 13 and initial
            // warehouse W0002.
            var whCodes = new Dictionary<long, string>();
            foreach (var w in warehouses) whCodes[w.Id] = w.NewCode;
            var totalQty = new Dictionary<long, decimal>();
            var initWhCode = new Dictionary<long, string>();
            var maxQty = new Dictionary<long, decimal>();
            foreach (var inv in inventory)
            {
                string whCode;
                // Stock in a warehouse that was not exported is left out of both the total and the
                // choice of initial warehouse.
                if (!whCodes.TryGetValue(inv.WarehouseId, out whCode)) continue;
                decimal sum;
                totalQty[inv.ProductId] = (totalQty.TryGetValue(inv.ProductId, out sum) ? sum : 0m) + inv.Qty;
                decimal max;
                // Only a strictly larger quantity replaces the choice, so on a tie the row met
                // first keeps it. The first row for a product is always taken, even when its
                // quantity is negative.
                if (!maxQty.TryGetValue(inv.ProductId, out max) || inv.Qty > max)
                {
                    maxQty[inv.ProductId] = inv.Qty;
                    initWhCode[inv.ProductId] = whCode;
                }
            }

            sb.Append("-- ---- 商品档案 ----").Append(nl);
            // One variable is declared for the whole section and reassigned right before each
            // product that has stock. Products without stock write 0 and never read it, so a
            // leftover value is harmless.
            sb.Append("DECLARE @initWh INT;").Append(nl);
            foreach (var p in products)
            {
                string whCode;
                bool hasInit = initWhCode.TryGetValue(p.Id, out whCode) && whCode != null;
                // totalQty always has an entry when initWhCode does, because both are filled in
                // the same pass.
                decimal initQty = hasInit ? totalQty[p.Id] : 0m;
                if (hasInit)
                    sb.Append("SELECT @initWh = WarehouseID FROM Warehouse WHERE WarehouseCode = ").Append(Q(whCode)).Append(";").Append(nl);
                sb.Append("IF NOT EXISTS (SELECT 1 FROM Product WHERE ProductCode = ").Append(Q(p.NewCode)).Append(")").Append(nl);
                sb.Append("    INSERT INTO Product (ProductCode, ProductName, Spec, Model, Origin, Unit, CategoryID,")
                  .Append(" SalePrice, PurchasePrice, WholesalePrice, CostPrice, ConversionRate, Barcode, Remark1, LocationID, Status,")
                  .Append(" InitialWarehouseID, InitialQty) VALUES (")
                  .Append(Q(p.NewCode)).Append(", ").Append(Q(p.Name)).Append(", ").Append(Q(p.Spec)).Append(", ")
                  .Append(Q(p.Model)).Append(", ").Append(Q(p.Origin)).Append(", ").Append(Q(p.Unit)).Append(", 0, ")
                  .Append(Num(p.Retail)).Append(", ").Append(Num(p.Purchase)).Append(", ").Append(Num(p.Wholesale)).Append(", ")
                  .Append(Num(p.Purchase)).Append(", 1").Append(", ").Append(Q(p.Barcode)).Append(", ").Append(Q(p.Remark))
                  .Append(", 0, 1, ").Append(hasInit ? "@initWh" : "0").Append(", ").Append(hasInit ? Num(initQty) : "0").Append(");").Append(nl);
                result.Products++;
            }
            // These fix-ups are not guarded and apply to every Product row in the target,
            // including rows this script did not insert.
            sb.Append("UPDATE Product SET ConversionRate = 1 WHERE ConversionRate IS NULL;").Append(nl);
            sb.Append("UPDATE Product SET CostPrice = PurchasePrice WHERE CostPrice IS NULL;").Append(nl);
            sb.Append(nl);
        }

        // ---- 客户档案 ----
        // 同时导出单据时只带期初应收，否则带当前余额。
        private static void BuildCustomers(StringBuilder sb, List<PartyRow> customers, bool includeDocs, ExportResult result, string nl)
        {
            sb.Append("-- ---- 客户档案 ----").Append(nl);
            foreach (var c in customers)
            {
                // Worked example: with documents exported, a customer with opening receivable 100
                // and current balance 350 gets 100, because the imported documents carry the rest.
                // Without documents, the customer gets 350.
                decimal amount = includeDocs ? c.OpeningReceivable : c.Receivable;
                sb.Append("IF NOT EXISTS (SELECT 1 FROM Customer WHERE CustomerCode = ").Append(Q(c.NewCode)).Append(")").Append(nl);
                sb.Append("    INSERT INTO Customer (CustomerCode, CustomerName, Contact, Phone, Address,")
                  .Append(" CreditLimit, CreditDays, ReceivableAmount, PayableAmount, PrepaidReceivable, PrepaidPayable, Status) VALUES (")
                  .Append(Q(c.NewCode)).Append(", ").Append(Q(c.Name)).Append(", ").Append(Q(c.Contact)).Append(", ")
                  .Append(Q(c.Phone)).Append(", ").Append(Q(c.Address)).Append(", 0, 0, ").Append(Num(amount)).Append(", 0, 0, 0, 1);").Append(nl);
                result.Customers++;
            }
            sb.Append(nl);
        }

        // ---- 供应商档案 ----
        private static void BuildSuppliers(StringBuilder sb, List<PartyRow> suppliers, bool includeDocs, ExportResult result, string nl)
        {
            sb.Append("-- ---- 供应商档案 ----").Append(nl);
            foreach (var s in suppliers)
            {
                // The value read as Receivable is written into the supplier's PayableAmount
                // column, not ReceivableAmount.
                decimal amount = includeDocs ? s.OpeningReceivable : s.Receivable;
                sb.Append("IF NOT EXISTS (SELECT 1 FROM Supplier WHERE SupplierCode = ").Append(Q(s.NewCode)).Append(")").Append(nl);
                sb.Append("    INSERT INTO Supplier (SupplierCode, SupplierName, Contact, Phone, Address,")
                  .Append(" CreditLimit, CreditDays, ReceivableAmount, PayableAmount, PrepaidReceivable, PrepaidPayable, Status) VALUES (")
                  .Append(Q(s.NewCode)).Append(", ").Append(Q(s.Name)).Append(", ").Append(Q(s.Contact)).Append(", ")
                  .Append(Q(s.Phone)).Append(", ").Append(Q(s.Address)).Append(", 0, 0, 0, ").Append(Num(amount)).Append(", 0, 0, 1);").Append(nl);
                result.Suppliers++;
            }
            sb.Append(nl);
        }

        // ---- 结算账户档案 ----
        private static void BuildAccounts(StringBuilder sb, List<AccountRow> accounts, ExportResult result, string nl)
        {
            sb.Append("-- ---- 结算账户（当前余额作为新版期初余额） ----").Append(nl);
            for (int i = 0; i < accounts.Count; i++)
            {
                var a = accounts[i];
                // A blank source code is replaced by AccountService.BuildCode with the 1-based
                // position in the id-ordered list. BuildDocuments repeats the same calculation, so
                // both loops must walk the same list in the same order to agree.
                string code = string.IsNullOrWhiteSpace(a.Code) ? AccountService.BuildCode(i + 1) : a.Code;
                // A blank account type is written as 现金.
                string type = string.IsNullOrWhiteSpace(a.Type) ? "现金" : a.Type;
                sb.Append("IF NOT EXISTS (SELECT 1 FROM Account WHERE AccountCode = ").Append(Q(code)).Append(")").Append(nl);
                sb.Append("    INSERT INTO Account (AccountCode, AccountName, AccountType, Balance, Status, CreateTime, UpdateTime) VALUES (")
                  .Append(Q(code)).Append(", ").Append(Q(a.Name)).Append(", ").Append(Q(type)).Append(", ")
                  .Append(Num(a.Balance)).Append(", 1, GETDATE(), GETDATE());").Append(nl);
                result.Accounts++;
            }
            sb.Append(nl);
        }

        // ---- 仓库档案 ----
        private static void BuildWarehouses(StringBuilder sb, List<WarehouseRow> warehouses, ExportResult result, string nl)
        {
            sb.Append("-- ---- 仓库档案 ----").Append(nl);
            foreach (var w in warehouses)
            {
                // Every imported warehouse has all default flags set to 0.
                sb.Append("IF NOT EXISTS (SELECT 1 FROM Warehouse WHERE WarehouseCode = ").Append(Q(w.NewCode)).Append(")").Append(nl);
                sb.Append("    INSERT INTO Warehouse (WarehouseCode, WarehouseName, Address,")
                  .Append(" IsDefault, IsDefaultForIn, IsDefaultForOut, IsDefaultForSale, IsDefaultForPurchase,")
                  .Append(" IsDefaultForMaterialIssue, IsDefaultForProductionFinish, Status) VALUES (")
                  .Append(Q(w.NewCode)).Append(", ").Append(Q(w.Name)).Append(", ").Append(Q(w.Location)).Append(", 0, 0, 0, 0, 0, 0, 0, 1);").Append(nl);
                result.Warehouses++;
            }
            sb.Append(nl);
        }

        // ---- 员工档案 ----
        private static void BuildEmployees(StringBuilder sb, List<EmployeeRow> employees, ExportResult result, string nl)
        {
            sb.Append("-- ---- 员工档案 ----").Append(nl);
            foreach (var e in employees)
            {
                // Department and remark are merged: 销售 with "x" gives "部门：销售；x", department only
                // gives "部门：销售", and no department passes the remark through (a null remark
                // becomes NULL).
                string remark = string.IsNullOrWhiteSpace(e.Department) ? e.Remark
                    : string.IsNullOrWhiteSpace(e.Remark) ? "部门：" + e.Department
                    : "部门：" + e.Department + "；" + e.Remark;
                sb.Append("IF NOT EXISTS (SELECT 1 FROM Employee WHERE EmployeeCode = ").Append(Q(e.NewCode)).Append(")").Append(nl);
                sb.Append("    INSERT INTO Employee (EmployeeCode, EmployeeName, Phone, Remark, Status) VALUES (")
                  .Append(Q(e.NewCode)).Append(", ").Append(Q(e.Name)).Append(", ").Append(Q(e.Phone)).Append(", ").Append(Q(remark)).Append(", 1);").Append(nl);
                result.Employees++;
            }
            sb.Append(nl);
        }

        // ---- 销售单 / 销售退货单 / 进货单 / 进货退货单 ----
        private static void BuildDocuments(StringBuilder sb, List<DocRow> docs, int start, int count, List<ProductRow> products, List<WarehouseRow> warehouses, List<EmployeeRow> employees, List<AccountRow> accounts, ExportResult result, string nl)
        {
            // Lookups are rebuilt for each part from the full archive lists, so the codes match
            // the archive script as long as both come from the same run's data.
            var productCodes = new Dictionary<long, string>();
            foreach (var p in products) productCodes[p.Id] = p.NewCode;
            var whCodes = new Dictionary<long, string>();
            foreach (var w in warehouses) whCodes[w.Id] = w.NewCode;
            var accountCodes = new Dictionary<long, string>();
            for (int i = 0; i < accounts.Count; i++)
            {
                var a = accounts[i];
                // Mirrors BuildAccounts so a document's account resolves to the same code the
                // archive script inserted.
                accountCodes[a.Id] = string.IsNullOrWhiteSpace(a.Code) ? AccountService.BuildCode(i + 1) : a.Code;
            }
            var employeeCodes = new Dictionary<string, string>();
            foreach (var e in employees)
            {
                // Documents name their handler as text, matched exactly, with no trimming, against
                // employee names. When two employees share a name, the first in id order wins.
                if (!string.IsNullOrWhiteSpace(e.Name) && !employeeCodes.ContainsKey(e.Name))
                    employeeCodes[e.Name] = e.NewCode;
            }

            sb.Append("-- ---- 业务单据 ----").Append(nl);
            for (int i = start; i < start + count; i++)
            {
                var doc = docs[i];
                // seq is the global position in the date-ordered list, e.g. the first document of
                // part 2 is 301. It names the variables @d301, @w301 and @p301.
                int seq = i + 1;
                string n = seq.ToString();

                string code;
                // The same out variable is reused for the three lookups; each result is taken only
                // when its own lookup succeeds.
                string whCode = doc.WarehouseId.HasValue && whCodes.TryGetValue(doc.WarehouseId.Value, out code) ? code : null;
                string empCode = !string.IsNullOrWhiteSpace(doc.Handler) && employeeCodes.TryGetValue(doc.Handler, out code) ? code : null;
                string accCode = doc.AccountId.HasValue && accountCodes.TryGetValue(doc.AccountId.Value, out code) ? code : null;

                bool isSale = doc.Type == "销售单";
                bool isSaleReturn = doc.Type == "销售退货单";
                bool isPurchase = doc.Type == "进货单";
                // Each document type maps to its own header table, number column and id column;
                // both return types use ReturnNo and ReturnID.
                string table = isSale ? "SalesOut" : isSaleReturn ? "SalesReturn" : isPurchase ? "PurchaseIn" : "PurchaseReturn";
                string noCol = isSale ? "OutNo" : isPurchase ? "InNo" : "ReturnNo";
                string idCol = isSale ? "OutID" : isPurchase ? "InID" : "ReturnID";
                string detailTable = table + "Detail";
                string partyTable = isSale || isSaleReturn ? "Customer" : "Supplier";
                string partyCodeCol = partyTable + "Code";
                string partyIdCol = partyTable + "ID";
                string partyCode = null;
                if (doc.PartyId.HasValue)
                    partyCode = (isSale || isSaleReturn ? "C" : "S") + doc.PartyId.Value.ToString("D4");

                sb.Append("-- ").Append(doc.Type).Append(" ").Append(doc.NewCode).Append(nl);
                // @d, @w and @p are always declared, while @e and @a are declared only when a code
                // was found; otherwise the literal NULL is written in their place.
                sb.Append("DECLARE @d").Append(n).Append(" INT, @w").Append(n).Append(" INT, @p").Append(n).Append(" INT");
                if (empCode != null) sb.Append(", @e").Append(n).Append(" INT");
                if (accCode != null) sb.Append(", @a").Append(n).Append(" INT");
                sb.Append(";").Append(nl);
                if (whCode != null)
                    sb.Append("SELECT @w").Append(n).Append(" = WarehouseID FROM Warehouse WHERE WarehouseCode = ").Append(Q(whCode)).Append(";").Append(nl);
                if (partyCode != null)
                    sb.Append("SELECT @p").Append(n).Append(" = ").Append(partyIdCol).Append(" FROM ").Append(partyTable).Append(" WHERE ").Append(partyCodeCol).Append(" = ").Append(Q(partyCode)).Append(";").Append(nl);
                if (empCode != null)
                    sb.Append("SELECT @e").Append(n).Append(" = EmployeeID FROM Employee WHERE EmployeeCode = ").Append(Q(empCode)).Append(";").Append(nl);
                if (accCode != null)
                    sb.Append("SELECT @a").Append(n).Append(" = AccountID FROM Account WHERE AccountCode = ").Append(Q(accCode)).Append(";").Append(nl);
                // A document is inserted only when its party exists in the target and its number
                // is not there yet. Documents with no party, or an unmatched one, write nothing,
                // but Documents still counts them.
                sb.Append("IF @p").Append(n).Append(" IS NOT NULL AND NOT EXISTS (SELECT 1 FROM ").Append(table).Append(" WHERE ").Append(noCol).Append(" = ").Append(Q(doc.NewCode)).Append(")").Append(nl);
                sb.Append("BEGIN").Append(nl);

                string partyVar = "@p" + n;
                string empVar = empCode != null ? "@e" + n : "NULL";
                string whVar = "@w" + n;
                string date = DateLit(doc.Date);
                string total = Num(doc.Total);
                // FinalAmount is the total minus the document discount, e.g. 1000 − 50 gives
                // "950".
                string final = Num(doc.Total - doc.Discount);
                string accVar = accCode != null ? "@a" + n : "NULL";
                string paid = Num(doc.PaidAmount);
                // AutoPayment is 1 only when an account resolved and something was paid, e.g. 200
                // paid to a known account gives 1. Only sales and purchases write it.
                string autoPay = accCode != null && doc.PaidAmount > 0m ? "1" : "0";
                string address = string.IsNullOrWhiteSpace(doc.DeliveryAddress) ? "NULL" : Q(doc.DeliveryAddress);

                if (isSale)
                {
                    sb.Append("    INSERT INTO SalesOut (OutNo, WarehouseID, CustomerID, OutDate, TotalAmount, DiscountAmount, FinalAmount,")
                      .Append(" PaymentAccountID, PaymentAmount, AutoPayment, DeliveryAddress,")
                      .Append(" Status, EmployeeID, Remark, CreateBy) VALUES (")
                      .Append(Q(doc.NewCode)).Append(", ").Append(whVar).Append(", ").Append(partyVar).Append(", ").Append(date).Append(", ")
                      .Append(total).Append(", ").Append(Num(doc.Discount)).Append(", ").Append(final).Append(", ")
                      .Append(accVar).Append(", ").Append(paid).Append(", ").Append(autoPay).Append(", ").Append(address)
                      .Append(", 1, ").Append(empVar).Append(", ").Append(Q(doc.Remark)).Append(", N'弘羊账导入');").Append(nl);
                }
                else if (isSaleReturn)
                {
                    sb.Append("    INSERT INTO SalesReturn (ReturnNo, CustomerID, WarehouseID, ReturnDate, TotalAmount,")
                      .Append(" DiscountAmount, FinalAmount, PaymentAccountID, PaymentAmount,")
                      .Append(" Status, EmployeeID, Remark, CreateBy) VALUES (")
                      .Append(Q(doc.NewCode)).Append(", ").Append(partyVar).Append(", ").Append(whVar).Append(", ").Append(date).Append(", ")
                      .Append(total).Append(", ").Append(Num(doc.Discount)).Append(", ").Append(final).Append(", ")
                      .Append(accVar).Append(", ").Append(paid)
                      .Append(", 1, ").Append(empVar).Append(", ").Append(Q(doc.Remark)).Append(", N'弘羊账导入');").Append(nl);
                }
                else if (isPurchase)
                {
                    sb.Append("    INSERT INTO PurchaseIn (InNo, SupplierID, InDate, WarehouseID, EmployeeID, TotalAmount,")
                      .Append(" DiscountAmount, FinalAmount, PaymentAccountID, PaymentAmount, AutoPayment,")
                      .Append(" Status, Remark, CreateBy) VALUES (")
                      .Append(Q(doc.NewCode)).Append(", ").Append(partyVar).Append(", ").Append(date).Append(", ").Append(whVar).Append(", ")
                      .Append(empVar).Append(", ").Append(total).Append(", ").Append(Num(doc.Discount)).Append(", ").Append(final).Append(", ")
                      .Append(accVar).Append(", ").Append(paid).Append(", ").Append(autoPay)
                      .Append(", 1, ").Append(Q(doc.Remark)).Append(", N'弘羊账导入');").Append(nl);
                }
                else
                {
                    sb.Append("    INSERT INTO PurchaseReturn (ReturnNo, SupplierID, WarehouseID, ReturnDate, TotalAmount,")
                      .Append(" DiscountAmount, FinalAmount, PaymentAccountID, PaymentAmount,")
                      .Append(" Status, EmployeeID, Remark, CreateBy) VALUES (")
                      .Append(Q(doc.NewCode)).Append(", ").Append(partyVar).Append(", ").Append(whVar).Append(", ").Append(date).Append(", ")
                      .Append(total).Append(", ").Append(Num(doc.Discount)).Append(", ").Append(final).Append(", ")
                      .Append(accVar).Append(", ").Append(paid)
                      .Append(", 1, ").Append(empVar).Append(", ").Append(Q(doc.Remark)).Append(", N'弘羊账导入');").Append(nl);
                }
                // The new header id is fetched again by its number, so the detail inserts can
                // reference it through @dN.
                sb.Append("    SELECT @d").Append(n).Append(" = ").Append(idCol).Append(" FROM ").Append(table).Append(" WHERE ").Append(noCol).Append(" = ").Append(Q(doc.NewCode)).Append(";").Append(nl);

                foreach (var item in doc.Items)
                {
                    string productCode;
                    // Lines with no product, or a product that was not exported, are skipped and
                    // not counted.
                    if (!item.ProductId.HasValue || !productCodes.TryGetValue(item.ProductId.Value, out productCode))
                        continue;
                    result.DetailLines++;
                    // The stored ratio becomes a percentage: 0.85 gives "85" and the default 1
                    // gives "100". Only sale and purchase details write it.
                    string discount = Num(item.Discount * 100m);
                    if (isSale || isSaleReturn)
                    {
                        string priceCol = isSaleReturn ? "Price" : "UnitPrice";
                        sb.Append("    INSERT INTO ").Append(detailTable).Append(" (").Append(idCol).Append(", ProductID, ProductCode, ProductName, Spec, Unit, Quantity, ").Append(priceCol);
                        if (isSale) sb.Append(", Discount");
                        sb.Append(", Amount, DetailRemark, WarehouseID)").Append(nl);
                        // Sale-side details copy code, name, spec and unit from the target Product
                        // row. Because this is INSERT…SELECT, a product code missing in the target
                        // inserts no row and raises no error.
                        sb.Append("    SELECT @d").Append(n).Append(", p.ProductID, p.ProductCode, p.ProductName, p.Spec, p.Unit, ").Append(Num(item.Qty)).Append(", ").Append(Num(item.Price));
                        if (isSale) sb.Append(", ").Append(discount);
                        sb.Append(", ").Append(Num(item.Amount)).Append(", ").Append(Q(item.Remark)).Append(", @w").Append(n).Append(" FROM Product p WHERE p.ProductCode = ").Append(Q(productCode)).Append(";").Append(nl);
                    }
                    else
                    {
                        // Purchase-side details store only the product id with quantity, price and
                        // amount. Returns use the Price column; purchases use UnitPrice plus
                        // Discount.
                        string priceCol = isPurchase ? "UnitPrice" : "Price";
                        sb.Append("    INSERT INTO ").Append(detailTable).Append(" (").Append(idCol).Append(", ProductID, Quantity, ").Append(priceCol);
                        if (isPurchase) sb.Append(", Discount");
                        sb.Append(", Amount, WarehouseID)").Append(nl);
                        sb.Append("    SELECT @d").Append(n).Append(", p.ProductID, ").Append(Num(item.Qty)).Append(", ").Append(Num(item.Price));
                        if (isPurchase) sb.Append(", ").Append(discount);
                        sb.Append(", ").Append(Num(item.Amount)).Append(", @w").Append(n).Append(" FROM Product p WHERE p.ProductCode = ").Append(Q(productCode)).Append(";").Append(nl);
                    }
                }
                sb.Append("END").Append(nl).Append(nl);
                result.Documents++;
                // The GO is placed by global sequence, so with 300-document parts the breaks fall
                // after documents 200, 400, 600 and so on. DECLARE names never repeat within a
                // batch.
                if (seq % 200 == 0)
                    sb.Append("GO").Append(nl).Append(nl);
            }
        }

        #endregion
    }
}
