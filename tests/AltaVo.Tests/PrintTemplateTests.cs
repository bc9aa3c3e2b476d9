/*
 * Checks how PrintTemplateService keeps print templates in settings, not in the database. It
 * covers saving and reloading a named style, reading older single-key template text, and creating,
 * renaming and deleting styles. It also covers exporting all styles of one document kind to a
 * file, importing it with or without overwrite, and refusing unreadable files. Styles belong to a
 * document kind such as "Sales.Sale". The constructor resets the database and removes every
 * settings key starting with "PrintTemplate".
 */
using System.IO;
using AltaVo.Models.Printing;
using AltaVo.Services;
using Xunit;

namespace AltaVo.Tests
{
    public class PrintTemplateTests
    {
        /// <summary>
        /// Name of the default style, the one that DeleteStyle resets instead of removing.
        /// </summary>
        private const string Basic = PrintTemplateService.DefaultStyleName;

        public PrintTemplateTests()
        {
            TestDb.Reset();
            // Print styles live in settings.ini, which 系统初始化 keeps.
            foreach (string key in SettingsService.KeysWithPrefix("PrintTemplate")) SettingsService.Remove(key);
        }

        [Fact]
        public void SavedTemplateLoadsBackWithItsPaper()
        {
            // GetDefault gives the model's defaults for a kind; for Sales.Sale the paper starts as
            // "A4二等分".
            PrintTemplate template = PrintTemplateService.GetDefault("Sales.Sale");
            Assert.Equal("A4二等分", template.Paper.Size);
            template.StyleName = "带条码";
            template.Title = "送货单";
            template.Paper.Size = "A4三等分";
            template.Paper.Landscape = true;
            // Stored with CRLF; after save and reload the test expects LF only.
            template.Footer.CustomText = "第一行\r\n第二行";
            template.Columns.Find(c => c.Key == "Barcode").Visible = true;
            PrintTemplateService.Save(template);
            SettingsService.Reload(); // read back from the file, not from memory

            PrintTemplate loaded = PrintTemplateService.Load("Sales.Sale");
            Assert.Equal("带条码", loaded.StyleName);
            Assert.Equal("送货单", loaded.Title);
            Assert.Equal("A4三等分", loaded.Paper.Size);
            Assert.True(loaded.Paper.Landscape);
            // PaperWidthMm is derived from the loaded size and orientation, and for "A4三等分" in
            // landscape it is expected to be 99.
            Assert.Equal(99d, PrintTemplateService.PaperWidthMm(loaded));
            Assert.Equal("第一行\n第二行", loaded.Footer.CustomText);
            Assert.True(loaded.Columns.Find(c => c.Key == "Barcode").Visible);
            // The column count must match the defaults, so saving neither adds nor drops columns.
            Assert.Equal(PrintTemplateService.GetDefault("Sales.Sale").Columns.Count, loaded.Columns.Count);
            // The other kinds are untouched.
            Assert.Null(PrintTemplateService.Load("Sales.SaleReturn").Title);
        }

        [Fact]
        public void OlderTemplateTextKeepsDefaultsForMissingMembers()
        {
            // A template stored before styles existed (one unnamed key) and before margins and
            // most switches did: it is the 基本样式, and what it lacks takes the model's defaults.
            SettingsService.Set("PrintTemplate.Money.Receipt",
                "{\"DocKey\":\"Money.Receipt\",\"Title\":\"收款\",\"Paper\":{\"Size\":\"A5\"},\"Footer\":{\"ShowTotal\":false}}");

            // The lone unnamed key is reported as one style named Basic.
            Assert.Equal(new[] { Basic }, PrintTemplateService.GetStyleNames("Money.Receipt"));
            PrintTemplate loaded = PrintTemplateService.Load("Money.Receipt", Basic);
            Assert.Equal("收款", loaded.Title);
            // FontSize 12, ShowCompany true, MarginLeft 5 and ShowAmountInWords true are absent
            // from the stored JSON, so they come from the model. Title, size A5 and ShowTotal
            // false come from the stored text.
            Assert.Equal(12d, loaded.FontSize);
            Assert.True(loaded.ShowCompany);
            Assert.Equal("A5", loaded.Paper.Size);
            Assert.Equal(5d, loaded.Paper.MarginLeft);
            Assert.False(loaded.Footer.ShowTotal);
            Assert.True(loaded.Footer.ShowAmountInWords);
            Assert.NotEmpty(loaded.Columns);

            // Saving it under its name retires the unnamed key: still one 基本样式.
            PrintTemplateService.Save(loaded);
            // Get returns the supplied "" default, so after Save the old unnamed key no longer
            // holds the template.
            Assert.Equal("", SettingsService.Get("PrintTemplate.Money.Receipt", ""));
            Assert.Equal(new[] { Basic }, PrintTemplateService.GetStyleNames("Money.Receipt"));
        }

        [Fact]
        public void NewRenameAndDeleteStyle()
        {
            PrintTemplate template = PrintTemplateService.GetDefault("Sales.Purchase");
            template.StyleName = "样式=2"; // "=" would split the settings line
            template.Title = "进货";
            PrintTemplateService.Save(template);
            // Save stores the name with "=" stripped as "样式2", lists it after Basic and makes it
            // the selected style.
            Assert.Equal(new[] { Basic, "样式2" }, PrintTemplateService.GetStyleNames("Sales.Purchase"));
            Assert.Equal("样式2", PrintTemplateService.GetSelectedStyle("Sales.Purchase"));

            // RenameStyle keeps the saved content (title "进货") and moves the selection to the new
            // name.
            PrintTemplateService.RenameStyle("Sales.Purchase", "样式2", "大号");
            Assert.Equal(new[] { Basic, "大号" }, PrintTemplateService.GetStyleNames("Sales.Purchase"));
            Assert.Equal("进货", PrintTemplateService.Load("Sales.Purchase", "大号").Title);
            Assert.Equal("大号", PrintTemplateService.GetSelectedStyle("Sales.Purchase"));

            // Deleting the selected style moves the selection back to Basic.
            PrintTemplateService.DeleteStyle("Sales.Purchase", "大号");
            Assert.Equal(new[] { Basic }, PrintTemplateService.GetStyleNames("Sales.Purchase"));
            Assert.Equal(Basic, PrintTemplateService.GetSelectedStyle("Sales.Purchase"));

            // 基本样式 cannot go: deleting it resets it to the defaults.
            template = PrintTemplateService.Load("Sales.Purchase", Basic);
            template.Title = "改过";
            PrintTemplateService.Save(template);
            PrintTemplateService.DeleteStyle("Sales.Purchase", Basic);
            Assert.Equal(new[] { Basic }, PrintTemplateService.GetStyleNames("Sales.Purchase"));
            // After DeleteStyle on Basic, the style is still listed but its title is back to the
            // default empty string.
            Assert.Equal("", PrintTemplateService.Load("Sales.Purchase", Basic).Title);
        }

        [Fact]
        public void ExportThenImportWithAndWithoutOverwrite()
        {
            // Two styles are saved for Money.Expense before export: Basic with a title and paper
            // size, and "小票" with defaults.
            PrintTemplate basic = PrintTemplateService.GetDefault("Money.Expense");
            basic.StyleName = Basic;
            basic.Title = "导出的";
            basic.Paper.Size = "A4三等分";
            PrintTemplateService.Save(basic);
            PrintTemplate small = PrintTemplateService.GetDefault("Money.Expense");
            small.StyleName = "小票";
            PrintTemplateService.Save(small);
            string file = Path.Combine(TestDb.NewFolder(), "费用单.hytpl");
            // ExportStyleFile writes every style of the kind into one file.
            PrintTemplateService.ExportStyleFile("Money.Expense", file);

            // The local Basic is changed after export, so the import shows whether it was kept or
            // overwritten.
            basic.Title = "本机的";
            PrintTemplateService.Save(basic);
            PrintTemplatePackage package = PrintTemplateService.ReadStyleFile(file, out string error);
            Assert.Equal("", error);
            // Both style names in the package already exist locally, so CountConflicts gives 2.
            Assert.Equal(2, PrintTemplateService.CountConflicts(package));

            // Without overwrite, each clashing style is stored under its name plus "（导入）", and the
            // returned list gives the names used. The local Basic keeps "本机的".
            Assert.Equal(new[] { Basic + "（导入）", "小票（导入）" }, PrintTemplateService.ImportStyleFile(package, false));
            Assert.Equal("本机的", PrintTemplateService.Load("Money.Expense", Basic).Title);
            PrintTemplate imported = PrintTemplateService.Load("Money.Expense", Basic + "（导入）");
            Assert.Equal("导出的", imported.Title);
            Assert.Equal("A4三等分", imported.Paper.Size);

            package = PrintTemplateService.ReadStyleFile(file, out error);
            // With overwrite the names are kept and the local styles replaced. The 4 styles are
            // Basic, 小票 and the two "（导入）" copies from the first import.
            Assert.Equal(new[] { Basic, "小票" }, PrintTemplateService.ImportStyleFile(package, true));
            Assert.Equal("导出的", PrintTemplateService.Load("Money.Expense", Basic).Title);
            Assert.Equal(4, PrintTemplateService.GetStyleNames("Money.Expense").Count);
        }

        [Fact]
        public void UnreadableStyleFileIsRefusedWithItsMessage()
        {
            string folder = TestDb.NewFolder();
            // Writes the text to the same file each time, asserts that ReadStyleFile returns null,
            // and hands back the error message.
            string Refuse(string text)
            {
                string path = Path.Combine(folder, "x.hytpl");
                File.WriteAllText(path, text);
                Assert.Null(PrintTemplateService.ReadStyleFile(path, out string error));
                return error;
            }

            Assert.Equal("文件内容不是有效的打印样式。", Refuse("不是 JSON"));
            // Well-formed JSON with an empty Templates list gets the same message as text that is
            // not JSON.
            Assert.Equal("文件内容不是有效的打印样式。", Refuse("{\"Format\":\"AltaVo.PrintTemplate\",\"DocKey\":\"Sales.Sale\",\"Templates\":[]}"));
            // A wrong Format value gets its own message.
            Assert.Equal("这不是本软件的打印样式文件。", Refuse("{\"Format\":\"Other\",\"DocKey\":\"Sales.Sale\",\"Templates\":[{}]}"));
            // An unknown DocKey gives a message that starts with this prefix and may carry more
            // text.
            Assert.StartsWith("样式文件里的单据类型无法识别", Refuse("{\"Format\":\"AltaVo.PrintTemplate\",\"DocKey\":\"Sales.Future\",\"Templates\":[{}]}"));
            // A missing file also returns null, with a message that starts with the read-failure
            // prefix.
            Assert.Null(PrintTemplateService.ReadStyleFile(Path.Combine(folder, "none.hytpl"), out string missing));
            Assert.StartsWith("读取样式文件失败：", missing);
        }
    }
}
