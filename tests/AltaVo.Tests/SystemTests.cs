/*
 * These are system-level tests against the one shared test database; xUnit builds a new instance
 * per test, so the constructor empties the database before every test. Dispose drops the
 * permission cache afterwards. Tests drive the services, then use Scalar to read, rewrite or
 * rename tables directly, checking what the services really stored or how they cope with legacy
 * and broken data. StockedProduct is the common fixture for settle, rebuild and export.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AltaVo.Licensing;
using AltaVo.Models;
using AltaVo.Services;
using Xunit;

namespace AltaVo.Tests
{
    /// <summary>Login, operators and permissions, settle, rebuild, activation, NEWERP export.</summary>
    public class SystemTests : IDisposable
    {
        public SystemTests() => TestDb.Reset();

        /// <summary>The permission cache belongs to whoever was logged in during the test.</summary>
        public void Dispose() => PermissionService.Invalidate();

        /// <summary>
        /// Single throws unless exactly one operator has this username, so it also checks that
        /// AddOperator created a single row.
        /// </summary>
        private static Operator Op(string username) => SystemService.QueryOperators().Single(o => o.Username == username);

        private static long Scalar(string sql, long id = 0)
        {
            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // @id is bound on every statement, so callers may pass SQL with or without that
                // placeholder; statements without it simply ignore the default 0.
                cmd.Parameters.AddWithValue("@id", id);
                // UPDATE and ALTER statements return no row, so ExecuteScalar yields null and
                // Convert.ToInt64(null) gives 0; that is why Scalar can also run non-query SQL.
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>A product with 10 in stock at purchase price 10, then a purchase of 10 at 20.</summary>
        private static Product StockedProduct(out long warehouseId)
        {
            // Rebuild keeps warehouses, so a freshly reset database still has one to stock into.
            warehouseId = WarehouseService.Query(null).First().Id;
            var p = new Product { Code = "SP0001", Name = "螺丝", Unit = "个", PricePurchase = 10 };
            ProductService.Insert(p);
            InventoryService.SetQuantity(p.Id, warehouseId, 10);
            var order = new SalesOrder { Kind = SalesDocKind.Purchase, Code = "JH001", Date = "2024-01-02", WarehouseId = warehouseId };
            order.Items.Add(new SalesOrderItem { ProductId = p.Id, Quantity = 10, Price = 20 });
            // After the purchase there are 20 in stock, and the weighted average cost is (10×10 +
            // 10×20) / 20 = 15.
            SalesOrderService.Insert(order);
            return p;
        }

        [Fact]
        public void LoginTakesEmptyPasswordOnFirstUseAndRefusesAWrongOne()
        {
            Operator admin = SystemService.QueryOperators().Single(o => o.IsAdmin);
            Assert.Equal("系统管理员", admin.Username);
            // A new database's admin starts with an empty password.
            Assert.True(SystemService.VerifyPassword(admin.Id, ""));
            Assert.False(SystemService.VerifyPassword(admin.Id, "123"));
        }

        [Fact]
        public void ChangePasswordReplacesTheOldOneAndResetEmptiesIt()
        {
            SystemService.AddOperator("张三");
            long id = Op("张三").Id;
            SystemService.ChangePassword(id, "abc");
            Assert.True(SystemService.VerifyPassword(id, "abc"));
            Assert.False(SystemService.VerifyPassword(id, ""));
            // 库文件里不存明文
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM users WHERE password LIKE '%abc%'"));
            SystemService.ResetPassword(id);
            Assert.True(SystemService.VerifyPassword(id, ""));

            // 旧版库的明文密码照样能登录，登录后改存摘要
            Scalar("UPDATE users SET password='old1' WHERE id=@id", id);
            // A wrong password against a legacy plaintext row must fail and must leave that row
            // unchanged.
            Assert.False(SystemService.VerifyPassword(id, "old2"));
            Assert.True(SystemService.VerifyPassword(id, "old1"));
            // A successful legacy login rewrites the stored value, so the plaintext is gone.
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM users WHERE password='old1'"));
            // The rewritten digest must still accept the same password on the next login.
            Assert.True(SystemService.VerifyPassword(id, "old1"));
        }

        [Fact]
        public void OperatorIsRefusedDeniedFeatureAndMenuAdminNeverAndDeleteDropsItsRows()
        {
            SystemService.AddOperator("李四");
            Operator op = Op("李四");
            Assert.False(op.IsAdmin);
            var map = PermissionService.Load(op.Id);
            // A newly added operator starts with every feature allowed.
            Assert.All(map.Values, Assert.True);
            map["销售单"] = false;
            map["采购管理"] = false;
            PermissionService.Save(op.Id, map);

            App.CurrentUserId = op.Id;
            // The cache holds the permissions of whoever was checked before; without invalidating,
            // CanAccess could answer from that stale map.
            PermissionService.Invalidate();
            Assert.False(PermissionService.CanAccess("销售单"));
            Assert.False(PermissionService.CanAccess("采购管理"));
            // Denying the purchasing menu does not deny the purchase document feature, since each
            // key is checked on its own.
            Assert.True(PermissionService.CanAccess("进货单"));

            // 权限读不出时拒绝，能读了再按存的权限放行
            Scalar("ALTER TABLE user_permissions RENAME TO user_permissions_off");
            PermissionService.Invalidate();
            Assert.False(PermissionService.CanAccess("进货单"));
            Scalar("ALTER TABLE user_permissions_off RENAME TO user_permissions");
            // There is no Invalidate here: the failed read was not cached, so this call reads the
            // table again.
            Assert.True(PermissionService.CanAccess("进货单"));
            // The stored denial is back in force, which proves the map really was reloaded from
            // the table.
            Assert.False(PermissionService.CanAccess("销售单"));

            Operator admin = SystemService.QueryOperators().Single(o => o.IsAdmin);
            PermissionService.Save(admin.Id, map);
            App.CurrentUserId = admin.Id;
            App.IsAdmin = true;
            PermissionService.Invalidate();
            // The admin is saved with the same denying map yet still gets access, so stored
            // permissions do not apply to the admin.
            Assert.True(PermissionService.CanAccess("销售单"));
            SystemService.DeleteOperator(admin.Id);
            // Deleting the admin is refused without an exception, and the admin is still listed.
            Assert.Contains(SystemService.QueryOperators(), o => o.Id == admin.Id);

            SystemService.DeleteOperator(op.Id);
            Assert.DoesNotContain(SystemService.QueryOperators(), o => o.Id == op.Id);
            // Deleting an operator also removes that operator's permission rows.
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM user_permissions WHERE user_id=@id", op.Id));
        }

        /// <summary>Denying a menu hides the sidebar button whose caption is that feature.</summary>
        [Fact]
        public void MenuPermissionsAreTheSidebarCaptions()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "Views", "MainWindow.xaml"))) dir = Path.GetDirectoryName(dir);
            string xaml = File.ReadAllText(Path.Combine(dir, "src", "Views", "MainWindow.xaml"));
            // Captures, in document order, the Content of elements named Tab followed by exactly
            // one digit.
            var captions = Regex.Matches(xaml, "x:Name=\"Tab\\d\" Content=\"([^\"]+)\"").Select(m => m.Groups[1].Value);
            // Sequence equality, so the menu features must match the sidebar captions in the same
            // order.
            Assert.Equal(captions, PermissionService.Groups.Single(g => g.Name == "菜单权限").Features);
        }

        [Fact]
        public void SettleKeepsWeightedAverageAsOpeningPriceAndClearsDocuments()
        {
            Product p = StockedProduct(out long warehouseId);
            // The third argument is passed through as given; the average is compared to 6 decimal
            // places.
            Assert.Equal(15, CostService.AverageOf(CostService.Replay(), p.Id, 0), 6);

            SystemService.Settle();

            Assert.Equal(15, Scalar("SELECT opening_price FROM products WHERE id=@id", p.Id));
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM documents"));
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM document_items"));
            // 10 opening + 10 purchased = 20, so the stock stays even though the documents are
            // cleared.
            Assert.Equal(20, InventoryService.GetQuantitiesOfProduct(p.Id)[warehouseId]);
            // With no documents left, the replay starts from the opening price of 15 and gives the
            // same average.
            Assert.Equal(15, CostService.AverageOf(CostService.Replay(), p.Id, 0), 6);
        }

        /// <summary>
        /// Cases: nothing kept, then each flag kept on its own.
        /// </summary>
        [Theory]
        [InlineData(false, false, false)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        [InlineData(false, false, true)]
        public void RebuildClearsWhatIsNotKept(bool keepProducts, bool keepInventory, bool keepDocuments)
        {
            StockedProduct(out _);
            SystemService.AddOperator("王五");

            SystemService.Rebuild(keepProducts, keepInventory, keepDocuments);

            // Keeping documents keeps the products they point at and all the basic data.
            Assert.Equal(keepProducts || keepDocuments, Scalar("SELECT COUNT(*) FROM products") > 0);
            Assert.Equal(keepInventory, Scalar("SELECT COUNT(*) FROM inventory") > 0);
            Assert.Equal(keepDocuments, Scalar("SELECT COUNT(*) FROM documents") > 0);
            // Non-admin operators survive only when documents are kept.
            Assert.Equal(keepDocuments, SystemService.QueryOperators().Any(o => o.Username == "王五"));
            // Whatever is kept, the admin and the warehouses remain.
            Assert.Contains(SystemService.QueryOperators(), o => o.IsAdmin);
            Assert.NotEmpty(WarehouseService.Query(null));
        }

        [Fact]
        public void ActivationRefusesEmptyMalformedForeignAndExpiredSerials()
        {
            LicenseService.EnterTestMode();
            string code = LicenseService.MachineCode;
            // Swapping only the first character gives a code that differs from this machine's in
            // exactly one place.
            string foreign = (code[0] == '0' ? "1" : "0") + code.Substring(1);
            DateTime yesterday = DateTime.Today.AddDays(-1);
            string error;

            Assert.False(LicenseService.TryActivateWithSerial("", out error));
            Assert.False(LicenseService.TryActivateWithSerial("XYZ-123", out error));
            Assert.False(LicenseService.TryActivateWithSerial(new string('A', 32), out error));
            // Checked before the date: refused as not for this machine, not as expired.
            Assert.False(LicenseService.TryActivateWithSerial(ActivationCrypto.GenerateSerial(foreign, yesterday), out error));
            Assert.StartsWith("激活码无效", error);
            // Right machine but dated yesterday, so this one fails as expired.
            Assert.False(LicenseService.TryActivateWithSerial(ActivationCrypto.GenerateSerial(code, yesterday), out error));
            Assert.Contains("已过期", error);

            // After all the failed attempts the license stays in the None state.
            Assert.Equal(LicenseState.None, LicenseService.GetState().State);
            Assert.False(LicenseService.IsActivated());
        }

        [Fact]
        public void NewErpExportWritesArchiveAndDocumentScripts()
        {
            // On .NET Core, code page 936 (GBK) is only available after this provider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            StockedProduct(out _);
            string file = Path.Combine(TestDb.NewFolder(), "newerp.sql");

            NewErpExportService.ExportResult result = NewErpExportService.Export(file);

            Assert.Equal(1, result.Products);
            Assert.Equal(1, result.Documents);
            // The archive file comes first and the documents file second; later lookups index them
            // in that order.
            Assert.Equal(new[] { "newerp_01_基础档案.sql", "newerp_02_业务单据.sql" }, result.Files.Select(Path.GetFileName));
            Assert.Contains("螺丝", File.ReadAllText(result.Files[0], Encoding.GetEncoding(936)));
            Assert.Contains("JH001", File.ReadAllText(result.Files[1], Encoding.GetEncoding(936)));

            // 无编码商品的补位编码（P + 四位 id）已被前面商品的编码占用：另起一个，不与它共用
            var blank = new Product { Name = "垫片", Unit = "个" };
            ProductService.Insert(blank);
            // The code is blanked through SQL after the insert, bypassing whatever ProductService
            // does with codes.
            Scalar("UPDATE products SET code='' WHERE id=@id", blank.Id);
            // For example, if blank.Id is 2, the first product's code becomes P0002, which is
            // exactly the fallback that the blank product would get.
            Scalar("UPDATE products SET code='P" + blank.Id.ToString("D4") + "' WHERE code='SP0001'");
            result = NewErpExportService.Export(file);
            string archives = File.ReadAllText(result.Files[0], Encoding.GetEncoding(936));
            // With id 2 the export must write N'P0002_2': the fallback with the id appended, so
            // the two codes are distinct.
            Assert.Contains("N'P" + blank.Id.ToString("D4") + "_" + blank.Id + "'", archives);
        }
    }
}
