/*
 * Covers warehouse and unit maintenance with search, a customer's receivable after a sale and a
 * receipt, and moving-average cost as the profit report uses it. It also covers cost after price
 * changes, sealing the working database into an encrypted vault and reopening it, backup and
 * restore, and refusal of damaged or foreign files. NewProduct, NewWarehouse and Order insert
 * records directly. Order builds a one-line document with discount 1 and TotalAmount equal to
 * quantity times price. The database tests call Shutdown and then Initialize in the same process
 * to act as a restart.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AltaVo.Models;
using AltaVo.Services;
using Xunit;

namespace AltaVo.Tests
{
    public class ServiceLayerTests
    {
        public ServiceLayerTests() => TestDb.Reset();

        private static Product NewProduct(double purchase)
        {
            // The retail price is twice the purchase price, and Insert fills in the Id.
            var p = new Product { Name = "螺丝", Unit = "个", PricePurchase = purchase, PriceRetail = purchase * 2 };
            ProductService.Insert(p);
            return p;
        }

        private static Warehouse NewWarehouse(string name)
        {
            var w = new Warehouse { Name = name };
            WarehouseService.Insert(w);
            return w;
        }

        /// <summary>
        /// party becomes the document's CustomerId, and paid its PaidAmount.
        /// </summary>
        private static SalesOrder Order(SalesDocKind kind, string date, long? party, Warehouse w, Product p, double qty, double price, double paid = 0)
        {
            var item = new SalesOrderItem { ProductId = p.Id, Quantity = qty, Price = price, Discount = 1 };
            var order = new SalesOrder
            {
                Kind = kind, Code = SalesOrderService.NextCode(DateTime.Parse(date), kind), Date = date, CustomerId = party,
                WarehouseId = w.Id, TotalAmount = qty * price, PaidAmount = paid, Items = new List<SalesOrderItem> { item }
            };
            SalesOrderService.Insert(order);
            return order;
        }

        [Fact]
        public void WarehouseAddEditSearchDelete()
        {
            var w = new Warehouse { Name = "北仓", Location = "一楼", Remark = "常温" };
            WarehouseService.Insert(w);
            Assert.True(w.Id > 0);
            w.Location = "二楼";
            WarehouseService.Update(w);
            Assert.Equal("二楼", WarehouseService.Query("二楼").Single(x => x.Id == w.Id).Location);
            Assert.Empty(WarehouseService.Query("不存在"));
            WarehouseService.Delete(w.Id);
            // Query(null) lists all warehouses, so the deleted one must be absent.
            Assert.DoesNotContain(WarehouseService.Query(null), x => x.Id == w.Id);
        }

        [Fact]
        public void UnitAddEditSearchDeleteByType()
        {
            // An empty Type is expected to come back from Query as Unit.TypeCustomer.
            var customer = new Unit { Type = "", Name = "张三商行", Phone = "13800000000" };
            var supplier = new Unit { Type = "供货商", Name = "李四批发" };
            UnitService.InsertMany(new[] { customer, supplier });
            Assert.True(customer.Id > 0 && supplier.Id > 0);

            Assert.Equal(Unit.TypeCustomer, UnitService.Query("张三", null).Single().Type);
            Assert.Equal(Unit.TypeSupplier, UnitService.Query("李四", null).Single().Type);
            Assert.Empty(UnitService.Query("李四", Unit.TypeCustomer));
            // The keyword also matches the phone number. An empty type filter, like null, applies
            // no type condition.
            Assert.Equal(customer.Id, UnitService.Query("13800", "").Single().Id);

            customer.Address = "新街口";
            UnitService.Update(customer);
            Assert.Equal("新街口", UnitService.Query("新街口", Unit.TypeCustomer).Single().Address);
            UnitService.Delete(customer.Id);
            Assert.Empty(UnitService.Query("张三", null));
        }

        [Fact]
        public void ReceivableFollowsSaleAndReceipt()
        {
            var customer = new Unit { Type = Unit.TypeCustomer, Name = "王五", OpeningReceivable = 100 };
            UnitService.Insert(customer);
            var w = NewWarehouse("主仓");
            var p = NewProduct(10);
            Order(SalesDocKind.Sale, "2026-01-05", customer.Id, w, p, 2, 50, paid: 30);
            // Receivable is opening 100 + sale 2 × 50 − paid 30 = 170.
            Assert.Equal(170, UnitService.Query("王五", null).Single().Receivable, 2);

            AccountService.Insert(new Account { Name = "收款测试户" });
            var accountId = AccountService.Query("收款测试户", null).Single().Id;
            MoneyDocService.Insert(new MoneyDocument
            {
                Kind = MoneyDocKind.Receipt, Code = MoneyDocService.NextCode(MoneyDocKind.Receipt), Date = "2026-01-06",
                CustomerId = customer.Id, Items = new List<MoneyItem> { new MoneyItem { AccountId = accountId, Amount = 50 } }
            });
            // The 50 received against the customer lowers it to 120.
            Assert.Equal(120, UnitService.Query("王五", null).Single().Receivable, 2);
        }

        [Fact]
        public void AverageCostWeighsOpeningStockAndPurchases()
        {
            var w = NewWarehouse("主仓");
            var p = NewProduct(10);
            InventoryService.SetQuantity(p.Id, w.Id, 10);          // 期初 10 个 × 10
            Order(SalesDocKind.Purchase, "2026-02-01", null, w, p, 10, 14);
            Order(SalesDocKind.Purchase, "2026-02-02", null, w, p, 20, 15);
            // The opening 10 units count at purchase price 10: (10 × 10 + 10 × 14 + 20 × 15) / 40
            // = 540 / 40 = 13.5.
            Assert.Equal(13.5, InventoryService.Query(null, w.Id, true).Single().CostPrice, 6);

            // 销售按当时的平均成本结转：利润报表 5 × 13.5
            Order(SalesDocKind.Sale, "2026-02-03", null, w, p, 5, 20);
            // The profit row has Amount 5 × 20 = 100 and CostAmount 5 × 13.5 = 67.5.
            var row = ReportService.Query(TradeReportKind.Profit, "2026-02-01", "2026-02-28", null).Single();
            Assert.Equal(100, row.Amount, 2);
            Assert.Equal(67.5, row.CostAmount, 2);
            // 出库不改变平均成本
            Assert.Equal(13.5, InventoryService.Query(null, w.Id, true).Single().CostPrice, 6);
        }

        [Fact]
        public void CostFollowsPriceChangesAndStockSetWithoutDocuments()
        {
            var w = NewWarehouse("主仓");
            var p = NewProduct(10);
            InventoryService.SetQuantity(p.Id, w.Id, 4);
            // With no purchase, the 4 units are valued at the product's price 10, giving 40. After
            // AdjustPrices sets 12, they are valued at 48, 12 each.
            Assert.Equal(40, InventoryService.Query(null, w.Id, true).Single().Amount, 2);

            ProductService.AdjustPrices(new[] { p }, false, false, true, ProductService.PriceAdjustMode.Set, 12);
            Assert.Equal(48, InventoryService.Query(null, w.Id, true).Single().Amount, 2);

            // 没有进货的商品：快照为 null 时、或快照无正值时回退建档价
            Assert.Equal(7, CostService.AverageOf(null, p.Id, 7));
            Assert.Equal(7, CostService.AverageOf(CostService.Replay(), -1, 7));
        }

        [Fact]
        public void AccountFileIsSealedEncryptedAndReopenedAtNextStart()
        {
            NewWarehouse("封存测试仓ZX");
            // After Shutdown, the vault must be an encrypted container and not a plain SQLite
            // file. The working file must be gone, and the warehouse name must not appear in the
            // raw bytes as UTF-8.
            DatabaseService.Shutdown();

            Assert.True(DatabaseCrypto.IsContainer(DatabaseService.VaultFile));
            Assert.False(DatabaseCrypto.LooksLikeSqlite(DatabaseService.VaultFile));
            Assert.False(File.Exists(DatabaseService.WorkingFile));
            var raw = File.ReadAllBytes(DatabaseService.VaultFile);
            Assert.DoesNotContain("封存测试仓ZX", Encoding.UTF8.GetString(raw));

            // Initialize opens the vault again, and the warehouse saved before Shutdown is back.
            DatabaseService.Initialize();
            Assert.Single(WarehouseService.Query("封存测试仓ZX"));

            // 工作库坏到自检本身报错：按疾病处置（本次不落盘），再从账套接班
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x+1 FROM n WHERE x<300) "
                + "INSERT INTO products (name) SELECT printf('%0200d', x) FROM n; PRAGMA wal_checkpoint(TRUNCATE);", conn))
                cmd.ExecuteNonQuery();
            // 300 rows of 200-character names give the products table more than one page, and the
            // TRUNCATE checkpoint moves the WAL into the main file. The root page n then starts at
            // byte (n − 1) × page_size, since SQLite numbers pages from 1.
            long root, pageSize;
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand("SELECT rootpage FROM sqlite_master WHERE name='products'", conn))
            using (var size = new SQLiteCommand("PRAGMA page_size", conn))
            {
                root = Convert.ToInt64(cmd.ExecuteScalar());
                pageSize = Convert.ToInt64(size.ExecuteScalar());
            }
            // Pooled connections are released before the working file is edited directly.
            SQLiteConnection.ClearAllPools();
            using (var file = new FileStream(DatabaseService.WorkingFile, FileMode.Open))
            {
                file.Position = (root - 1) * pageSize;
                // One byte is overwritten at the start of the table's root page. The next
                // Initialize is expected to report it through IntegrityProblem.
                file.WriteByte(0x77);
            }
            DatabaseService.Initialize();
            Assert.True(DatabaseService.IntegrityProblem);
            SQLiteConnection.ClearAllPools();
            // With the working file and its -wal and -shm companions removed, Initialize starts
            // again from the vault and the flag clears.
            foreach (string suffix in new[] { "", "-wal", "-shm" }) File.Delete(DatabaseService.WorkingFile + suffix);
            DatabaseService.Initialize();
            Assert.False(DatabaseService.IntegrityProblem);

            // 退出时末版落不了盘（检查点被读事务占住）：工作库留着，下次启动接着用，数据不丢。
            // 同一进程里再开一班，如同重新启动程序。
            typeof(DatabaseService).GetField("_stopped", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            using (var reader = DatabaseService.CreateConnection())
            {
                // BEGIN plus a read keeps a read transaction open on this connection until it is
                // disposed, across Shutdown. The working file must then remain, and the next
                // Initialize must still find 未落盘仓ZY.
                using (var begin = new SQLiteCommand("BEGIN; SELECT COUNT(*) FROM warehouses;", reader))
                    begin.ExecuteScalar();
                NewWarehouse("未落盘仓ZY");
                DatabaseService.Shutdown();
                Assert.True(File.Exists(DatabaseService.WorkingFile));
            }
            DatabaseService.Initialize();
            Assert.Single(WarehouseService.Query("未落盘仓ZY"));
        }

        [Fact]
        public void BackupThenRestore()
        {
            NewWarehouse("备份前");
            string folder = TestDb.NewFolder();
            // Backup returns the path of the file it wrote, which must be an encrypted container.
            string backup = SystemService.Backup(folder);
            Assert.True(DatabaseCrypto.IsContainer(backup));

            NewWarehouse("备份后");
            // Restore replaces the current data, so the warehouse added after the backup
            // disappears.
            SystemService.Restore(backup);
            var names = WarehouseService.Query(null).Select(w => w.Name).ToList();
            Assert.Contains("备份前", names);
            Assert.DoesNotContain("备份后", names);

            // 备份目录已满保留份数时恢复最旧的一份：恢复前的保险备份不把它清理掉
            string oldest = Path.Combine(folder, "data_20000101_000000.hyzbak");
            File.Move(backup, oldest);
            SystemService.BackupFolder = folder;
            SettingsService.Set("System.BackupKeepCount", "1");
            try
            {
                foreach (string other in Directory.GetFiles(folder).Where(f => f != oldest)) File.Delete(other);
                NewWarehouse("恢复前");
                SystemService.Restore(oldest);
                Assert.DoesNotContain("恢复前", WarehouseService.Query(null).Select(w => w.Name));
            }
            finally
            {
                // Both keys are removed even on failure. Setting BackupFolder above leaves the
                // System.BackupFolder key that is removed here.
                SettingsService.Remove("System.BackupKeepCount");
                SettingsService.Remove("System.BackupFolder");
            }
        }

        [Fact]
        public void DamagedOrForeignFilesAreRefused()
        {
            string folder = TestDb.NewFolder();
            string plain = Path.Combine(folder, "plain.db");
            File.Copy(SystemService.Backup(folder), Path.Combine(folder, "b.hyzbak"));
            // Decrypt with true turns the backup into a plain SQLite file, the input for the cases
            // below.
            DatabaseCrypto.Decrypt(Path.Combine(folder, "b.hyzbak"), plain, true);
            Assert.True(DatabaseCrypto.LooksLikeSqlite(plain));
            Assert.False(DatabaseCrypto.IsContainer(plain));

            // 账套文件不能当备份恢复（用途不同，密钥不同）
            string vault = Path.Combine(folder, "vault.db");
            // Encrypt with false makes a vault-type container, and decrypting it with true must
            // throw.
            DatabaseCrypto.Encrypt(plain, vault, false);
            string outFile = Path.Combine(folder, "out.db");
            Assert.ThrowsAny<Exception>(() => DatabaseCrypto.Decrypt(vault, outFile, true));

            // 损坏一个字节
            string damaged = Path.Combine(folder, "damaged.hyzbak");
            DatabaseCrypto.Encrypt(plain, damaged, true);
            var bytes = File.ReadAllBytes(damaged);
            // Flipping one byte in the middle must make Decrypt throw and leave no output file.
            bytes[bytes.Length / 2] ^= 0x5A;
            File.WriteAllBytes(damaged, bytes);
            Assert.ThrowsAny<Exception>(() => DatabaseCrypto.Decrypt(damaged, outFile, true));
            Assert.False(File.Exists(outFile));

            // 既不是备份也不是数据库：恢复时报错，当前数据不动
            string foreign = Path.Combine(folder, "note.hyzbak");
            File.WriteAllText(foreign, "not a backup");
            Assert.False(DatabaseCrypto.IsContainer(foreign) || DatabaseCrypto.LooksLikeSqlite(foreign));
            // RestoreFromBackup throws InvalidDataException for a file that is neither a container
            // nor SQLite. Initialize follows so the database service is open again.
            var ex = Assert.Throws<InvalidDataException>(() => DatabaseService.RestoreFromBackup(foreign));
            Assert.Contains("备份文件无法识别", ex.Message);
            DatabaseService.Initialize();
        }
    }
}
