using System.Linq;
using AltaVo.Models;
using AltaVo.Services;
using Xunit;

namespace AltaVo.Tests
{
    public class WarehouseUnitTests
    {
        public WarehouseUnitTests() => TestDb.Reset();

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
            Assert.DoesNotContain(WarehouseService.Query(null), x => x.Id == w.Id);
        }
    }
}
