/*
 * xUnit tests for the basic-data services, the xlsx helper, batch price changes and the
 * lunar-calendar helper. xUnit creates a new class instance per test, so TestDb.Reset in the
 * constructor runs before every test and no rows carry over. Each CRUD test inserts a row, changes
 * one field, finds the row by that field, deletes it and expects an empty search. The other tests
 * check a file round trip, price arithmetic, and calendar text for fixed dates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AltaVo.Helpers;
using AltaVo.Models;
using AltaVo.Services;
using MiniExcelLibs;
using Xunit;

namespace AltaVo.Tests
{
    public class BasicDataTests
    {
        public BasicDataTests() => TestDb.Reset();

        [Fact]
        public void ProductSaveEditFindDelete()
        {
            var p = new Product { Code = ProductService.GenerateNextCode(), Name = "可乐", Unit = "瓶", PriceRetail = 3 };
            ProductService.Insert(p);
            Assert.True(p.Id > 0);
            p.Spec = "500ml";
            ProductService.Update(p);
            // Query must match the spec text as well as the name, and Single also fails unless
            // exactly one row matches.
            Assert.Equal("500ml", ProductService.Query("500ml").Single().Spec);
            ProductService.Delete(p.Id);
            Assert.Empty(ProductService.Query("可乐"));
        }

        [Fact]
        public void EmployeeSaveEditFindDelete()
        {
            EmployeeService.Insert(new Employee { Code = EmployeeService.GenerateNextCode(), Name = "张三", Department = "销售部" });
            // As the list does: the row to edit comes back from the query.
            Employee e = EmployeeService.Query("张三").Single();
            e.Phone = "13800000000";
            EmployeeService.Update(e);
            Assert.Equal("张三", EmployeeService.Query("13800000000").Single().Name);
            EmployeeService.Delete(e.Id);
            Assert.Empty(EmployeeService.Query("张三"));
        }

        [Fact]
        public void UnitSaveEditFindDelete()
        {
            // The supplier-type lookup below finds this row only if NormalizeType maps the typed
            // label to Unit.TypeSupplier.
            var u = new Unit { Type = UnitService.NormalizeType("供货商"), Name = "甲公司", OpeningReceivable = 50 };
            UnitService.Insert(u);
            u.Phone = "010-1234";
            UnitService.Update(u);
            Unit found = UnitService.Query("010-1234", Unit.TypeSupplier).Single();
            // With no documents, Receivable equals OpeningReceivable, which is 50.
            Assert.Equal(50, found.Receivable);
            // The type filter keeps the supplier out of a customer search, while a null type
            // searches all types.
            Assert.Empty(UnitService.Query("甲公司", Unit.TypeCustomer));
            UnitService.Delete(u.Id);
            Assert.Empty(UnitService.Query("甲公司", null));
        }

        [Fact]
        public void AccountSaveEditFindDelete()
        {
            AccountService.Insert(new Account { Code = AccountService.GenerateNextCode(), Name = "工行卡", Type = AccountService.NormalizeType("银行"), Balance = 100 });
            Account a = AccountService.Query("工行卡", null).Single();
            a.Remark = "对公";
            AccountService.Update(a);
            // With no documents, CurrentBalance equals the opening Balance of 100, and the label
            // filter must match the type that NormalizeType stored.
            Account found = AccountService.Query("对公", "银行").Single();
            Assert.Equal(100, found.CurrentBalance);
            AccountService.Delete(a.Id);
            Assert.Empty(AccountService.Query("工行卡", null));
        }

        [Fact]
        public void AccountImportNumbersEachBlankCode()
        {
            // All three accounts have no Code, so InsertMany must number each one: the codes must
            // all be distinct and must include the code that BuildCode gives for 3.
            AccountService.InsertMany(new[] { new Account { Name = "甲" }, new Account { Name = "乙" }, new Account { Name = "丙" } });
            var codes = AccountService.GetAllCodes();
            Assert.Equal(codes.Count, codes.Distinct().Count());
            Assert.Contains(AccountService.BuildCode(3), codes);
        }

        [Fact]
        public void IncomeExpenseItemSaveEditFindDelete()
        {
            IncomeExpenseService.Insert(new IncomeExpenseItem { Name = "房租", Type = IncomeExpenseService.NormalizeType("支出") });
            IncomeExpenseItem item = IncomeExpenseService.Query("房租", null).Single();
            item.Remark = "每月";
            IncomeExpenseService.Update(item);
            Assert.Equal("房租", IncomeExpenseService.Query("每月", "支出").Single().Name);
            // The same text filtered under the other type must return nothing.
            Assert.Empty(IncomeExpenseService.Query("房租", "收入"));
            IncomeExpenseService.Delete(item.Id);
            Assert.Empty(IncomeExpenseService.Query("房租", null));
        }

        [Fact]
        public void ExportThenImportRoundTripsRows()
        {
            string path = Path.Combine(TestDb.NewFolder(), "商品信息.xlsx");
            string[] headers = { "商品编码", "商品名称", "规格", "零售价", "日期" };
            // Write takes headers plus rows of mixed objects; a null value leaves its cell blank.
            XlsxService.Write(path, "商品信息", headers, new List<object[]>
            {
                new object[] { "00123", "可乐", null, 3.5, new DateTime(2024, 2, 9) },
                new object[] { "SP00002", null, "大", 12, null },
            });

            List<string[]> rows = XlsxService.Read(path);
            // Read returns the header row first, so two data rows give a count of 3.
            Assert.Equal(3, rows.Count);
            Assert.Equal(headers, rows[0]);
            // Every cell comes back as text: 3.5 as "3.5", 12 as "12", the DateTime as
            // year-month-day, and blank cells as null.
            Assert.Equal(new[] { "00123", "可乐", null, "3.5", "2024-02-09" }, rows[1]);
            Assert.Equal(new[] { "SP00002", null, "大", "12", null }, rows[2]);
            // In the file the price is a number and the code keeps its leading zeros as text.
            var cells = (IDictionary<string, object>)MiniExcel.Query(path).ElementAt(1);
            // Without a header flag, MiniExcel keys cells by column letter and row 0 is the
            // header, so ElementAt(1) is the first data row; column A holds the code and D the
            // price.
            Assert.IsType<string>(cells["A"]);
            Assert.IsType<double>(cells["D"]);
        }

        [Fact]
        public void TemplateHasOnlyHeadersAndNonXlsxIsRefused()
        {
            string folder = TestDb.NewFolder();
            string template = Path.Combine(folder, "模板.xlsx");
            // An empty row list produces a template that holds only the header row.
            XlsxService.Write(template, "仓库信息", new[] { "仓库名称", "仓库地址", "备注" }, new List<object[]>());
            // Saving again over the file replaces it.
            XlsxService.Write(template, "仓库信息", new[] { "仓库名称", "仓库地址", "备注" }, new List<object[]>());
            // Reading back exactly one row shows that the second write replaced the file rather
            // than appending to it.
            Assert.Equal(new[] { new[] { "仓库名称", "仓库地址", "备注" } }, XlsxService.Read(template));

            string text = Path.Combine(folder, "假的.xlsx");
            File.WriteAllText(text, "仓库名称,仓库地址\n北仓,一楼\n");
            // A plain CSV text file with an .xlsx name must make Read throw, and the exception
            // must carry a message.
            Exception ex = Assert.ThrowsAny<Exception>(() => XlsxService.Read(text));
            Assert.False(string.IsNullOrEmpty(ex.Message));
        }

        [Fact]
        public void BatchPriceChangeInEachMode()
        {
            var p = new Product { Code = ProductService.GenerateNextCode(), Name = "茶叶", Unit = "盒", PriceRetail = 20, PriceWholesale = 20, PricePurchase = 20 };
            ProductService.Insert(p);
            var list = new List<Product> { p };
            // Percent 10 on retail turns 20 into 22; the return value is 1 here and 0 when no
            // price field is selected, as the last call asserts.
            Assert.Equal(1, ProductService.AdjustPrices(list, true, false, false, ProductService.PriceAdjustMode.Percent, 10));
            // Amount -25 on wholesale gives 20 - 25 = -5, which the test expects to read back as
            // 0.
            ProductService.AdjustPrices(list, false, true, false, ProductService.PriceAdjustMode.Amount, -25);
            // Set 9.999 on purchase is expected to read back as 10.
            ProductService.AdjustPrices(list, false, false, true, ProductService.PriceAdjustMode.Set, 9.999);
            Assert.Equal(0, ProductService.AdjustPrices(list, false, false, false, ProductService.PriceAdjustMode.Set, 1));

            // The product is read back from the database, so the asserts check stored values, not
            // the object in memory.
            Product saved = ProductService.Query("茶叶").Single();
            Assert.Equal(22, saved.PriceRetail);
            Assert.Equal(0, saved.PriceWholesale);
            Assert.Equal(10, saved.PricePurchase);
        }

        [Fact]
        public void LunarTextOfKnownDatesAndOutOfRange()
        {
            // 2023 has a leap second month (闰二月) from 22 March to 19 April.
            Assert.Equal("二月三十", LunarHelper.LunarText(new DateTime(2023, 3, 21)));
            // The day after 二月三十 opens the leap month; LunarShort shows the month name on a
            // month's first day and the day name on other days, such as 廿九.
            Assert.Equal("闰二月初一", LunarHelper.LunarText(new DateTime(2023, 3, 22)));
            Assert.Equal("闰二月", LunarHelper.LunarShort(new DateTime(2023, 3, 22)));
            Assert.Equal("三月初一", LunarHelper.LunarText(new DateTime(2023, 4, 20)));
            Assert.Equal("廿九", LunarHelper.LunarShort(new DateTime(2025, 1, 28)));

            // New year's eve of 癸卯 (兔) and the first day of 甲辰 (龙).
            var eve = new DateTime(2024, 2, 9);
            // Year name and zodiac change at the lunar new year, not on 1 January, so the eve
            // still gives 癸卯 and 兔.
            Assert.Equal("腊月三十", LunarHelper.LunarText(eve));
            Assert.Equal("癸卯年", LunarHelper.StemBranchYear(eve));
            Assert.Equal("兔", LunarHelper.Zodiac(eve));
            var newYear = eve.AddDays(1);
            Assert.Equal("正月初一", LunarHelper.LunarText(newYear));
            Assert.Equal("甲辰年", LunarHelper.StemBranchYear(newYear));
            Assert.Equal("龙", LunarHelper.Zodiac(newYear));
            Assert.Equal("星期六", LunarHelper.WeekdayName(newYear));
            Assert.Equal("水瓶座", LunarHelper.Constellation(newYear));
            // Both ends of 摩羯座 are checked, one on each side of the calendar year end.
            Assert.Equal("摩羯座", LunarHelper.Constellation(new DateTime(2024, 1, 19)));
            Assert.Equal("摩羯座", LunarHelper.Constellation(new DateTime(2024, 12, 22)));

            // Dates just outside the supported range get empty text from each function instead of
            // an exception; the final assert shows that the range begins one day after the first
            // of these dates.
            foreach (var outside in new[] { new DateTime(1901, 2, 18), new DateTime(2101, 1, 29) })
            {
                Assert.False(LunarHelper.IsSupported(outside));
                Assert.Equal("", LunarHelper.LunarText(outside));
                Assert.Equal("", LunarHelper.LunarShort(outside));
                Assert.Equal("", LunarHelper.StemBranchYear(outside));
            }
            Assert.True(LunarHelper.IsSupported(new DateTime(1901, 2, 19)));
        }
    }
}
