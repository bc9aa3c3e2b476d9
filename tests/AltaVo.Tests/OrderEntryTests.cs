/*
 * Exercises OrderEntryService against a freshly reset test database. It covers single and batched
 * inserts, updates and deletes, and queries by a named column, by every text column, or by a
 * quote-date range. It also writes rows to xlsx, reads them back and re-inserts the parsed cells.
 * The constructor calls TestDb.Reset, so each test starts from the state Reset leaves.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AltaVo.Models;
using AltaVo.Services;
using Xunit;

namespace AltaVo.Tests
{
    public class OrderEntryTests
    {
        public OrderEntryTests() => TestDb.Reset();

        /// <summary>
        /// Builds a fully filled entry. Total 7.5 is Quantity 3 times Price 2.5, and the quote code
        /// and description are derived from the material code.
        /// </summary>
        private static OrderEntry Entry(string code, string date, string applicant) => new OrderEntry
        {
            MaterialCode = code, QuoteCode = "BJ-" + code, MaterialDesc = "钢管 " + code, QuoteStartDate = date,
            Unit = "根", Quantity = 3, Price = 2.5, Total = 7.5, Applicant = applicant, Department = "采购部"
        };

        [Fact]
        public void AddEditDeleteAndFilters()
        {
            var a = Entry("M001", "2026-03-01", "赵六");
            var b = Entry("M002", "2026-04-15", "钱七");
            OrderEntryService.Insert(a);
            OrderEntryService.InsertMany(new[] { b });

            a.Remark = "加急";
            OrderEntryService.Update(a);
            // Query takes field, keyword, start date and end date. Filtering the 备注1 column on
            // "加急" finds exactly one row only if Update stored the new remark.
            Assert.Equal("M001", OrderEntryService.Query("备注1", "加急", null, null).Single().MaterialCode);

            // 指定字段只查该列；“全字段”查所有文本列
            Assert.Empty(OrderEntryService.Query("物料编码", "钱七", null, null));
            Assert.Equal("M002", OrderEntryService.Query("全字段", "钱七", null, null).Single().MaterialCode);
            // 日期区间两端都包含
            Assert.Equal("M002", OrderEntryService.Query(null, null, "2026-04-15", "2026-04-30").Single().MaterialCode);
            // A whitespace-only keyword with no field is expected to add no text condition. With
            // the range set exactly to the two quote dates, both entries come back.
            Assert.Equal(2, OrderEntryService.Query(null, " ", "2026-03-01", "2026-04-15").Count);

            OrderEntryService.Delete(a.Id);
            // InsertMany filled in b.Id, so after a is deleted the unfiltered query must hold b
            // alone.
            Assert.Equal(b.Id, OrderEntryService.Query(null, null, null, null).Single().Id);
        }

        [Fact]
        public void AllFieldSearchKeepsDateRange()
        {
            OrderEntryService.Insert(Entry("M001", "2026-03-01", "赵六"));
            OrderEntryService.Insert(Entry("M002", "2026-04-15", "赵六"));
            // 全字段搜索的各列条件整体再受报价日期区间限制
            Assert.Equal("M002", OrderEntryService.Query("全字段", "赵六", "2026-04-01", "2026-04-30").Single().MaterialCode);
        }

        [Fact]
        public void ExportThenImportRoundTrip()
        {
            OrderEntryService.Insert(Entry("00123", "2026-05-01", "孙八"));
            var headers = new[] { "序号", "物料编码", "报价开始时间", "采购数量", "总价", "备注1" };
            // Each row follows the header order, and the serial number is cast to double.
            var rows = OrderEntryService.Query(null, null, null, null)
                .Select((e, i) => new object[] { (double)(i + 1), e.MaterialCode, e.QuoteStartDate, e.Quantity, e.Total, e.Remark })
                .ToList();
            string path = Path.Combine(TestDb.NewFolder(), "订单录入.xlsx");
            XlsxService.Write(path, "订单录入", headers, rows);

            // Read returns every row as strings; read[0] is the header row and read[1] the first
            // data row.
            List<string[]> read = XlsxService.Read(path);
            Assert.Equal(headers, read[0]);
            var cells = read[1];
            OrderEntryService.InsertMany(new[]
            {
                new OrderEntry { MaterialCode = cells[1], QuoteStartDate = cells[2], Quantity = double.Parse(cells[3]), Total = double.Parse(cells[4]), Remark = cells[5] }
            });
            var copies = OrderEntryService.Query("物料编码", "00123", null, null);
            // One original and one imported copy should match. copies[1] is expected to be the
            // imported row.
            Assert.Equal(2, copies.Count);
            Assert.Equal(copies[0].QuoteStartDate, copies[1].QuoteStartDate);
            Assert.Equal(7.5, copies[1].Total);
            // The exported entry had no remark, so the round trip may yield null or empty;
            // IsNullOrEmpty accepts both.
            Assert.True(string.IsNullOrEmpty(copies[1].Remark));
        }
    }
}
