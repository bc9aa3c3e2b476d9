/*
 * Shows the product list filtered by the search box and lets the user add, edit, delete,
 * batch-reprice, export to xlsx and import from xlsx. Reload is the shared refresh step, and each
 * successful change ends with it. Row checkboxes live on each Product's IsSelected flag, and
 * Reload clears the remembered select-all box. An import reads the sheet into string rows and
 * matches cells to columns by header text. It assigns codes, inserts the products in one batch,
 * and only then records opening stock against the new product ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using AltaVo.Models;
using AltaVo.Services;
using AltaVo.Views.Shared;

namespace AltaVo.Views.Products
{
    /// <summary>
    /// 商品档案：浏览、维护。双击 / 修改打开编辑窗口；新增走独立窗口，编码自动续编。
    /// </summary>
    public partial class ProductListView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// 商品文件的列。导入导出共用这一份表头。
        /// </summary>
        private static readonly string[] Headers =
        {
            "商品编码", "商品名称", "规格", "型号", "产地", "条形码", "计量单位",
            "零售价", "批发价", "进价", "备注",
        };

        // ---------------- 导入 ----------------

        /// <summary>
        /// 导入文件的表头里必须有的列。
        /// </summary>
        private static readonly string[] RequiredHeaders = { "商品名称", "计量单位" };

        /// <summary>
        /// Shown by the import window next to the template. It describes rules that ImportRows and
        /// ApplyOpeningStock actually enforce, so change it together with them.
        /// </summary>
        private const string ImportTip =
            "提示：表头请勿改动；「商品名称」「计量单位」为必填列；商品编码留空时按 SP00001 自动续编；"
            + "「期初库存」填数量、「期初仓库」填仓库名称（仓库不存在时自动新建），留空表示不登记期初库存。";

        /// <summary>期初库存也走 Excel 一起灌进来，省得商品建完再去仓库里一条条补。</summary>
        private static readonly string[] ImportHeaders = BuildImportHeaders();

        /// <summary>
        /// Remembered from the first SelectAll_Click so that Reload can uncheck it; it stays null
        /// until the user clicks select-all.
        /// </summary>
        private CheckBox _selectAllBox;

        private static string[] BuildImportHeaders()
        {
            // The import layout is the export columns plus two stock columns, so an exported file
            // can be re-imported as is.
            var list = new List<string>(Headers);
            list.Add("期初库存");
            list.Add("期初仓库");
            return list.ToArray();
        }

        public ProductListView()
        {
            InitializeComponent();
            // The first query waits for Loaded because Reload does nothing until the control is
            // loaded.
            Loaded += (s, e) => Reload();
        }

        // ---------------- 数据 ----------------

        private void Reload()
        {
            // Events such as SearchBox_TextChanged can arrive before the view is loaded; skipping
            // them here leaves the first query to the Loaded handler.
            if (!IsLoaded)
            {
                return;
            }
            List<Product> rows = ProductService.Query(SearchBox.Text);
            // Numbers the rows 1, 2, 3… in query order, so the numbers change after every search
            // or refresh.
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Index = i + 1;
            }
            Grid.ItemsSource = rows;
            StatusText.Text = "共 " + rows.Count + " 条商品";
            // A fresh query returns new rows, so the select-all box is unchecked to match them.
            if (_selectAllBox != null)
            {
                _selectAllBox.IsChecked = false;
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            var box = sender as CheckBox;
            _selectAllBox = box;
            // A null sender or an unchecked or indeterminate box counts as off, so the click
            // clears every row.
            bool on = box != null && box.IsChecked == true;
            List<Product> rows = Grid.ItemsSource as List<Product>;
            if (rows == null)
            {
                return;
            }
            foreach (Product product in rows)
            {
                product.IsSelected = on;
            }
            // The flags were set directly on the bound objects, so the grid is told to re-read
            // them.
            Grid.Items.Refresh();
        }

        /// <summary>勾选的商品。</summary>
        private List<Product> CheckedProducts()
        {
            var result = new List<Product>();
            // Reads the ticks from the grid's current item list, so a search or refresh that
            // replaces the list also drops earlier ticks.
            List<Product> rows = Grid.ItemsSource as List<Product>;
            if (rows == null)
            {
                return result;
            }
            foreach (Product product in rows)
            {
                if (product.IsSelected)
                {
                    result.Add(product);
                }
            }
            return result;
        }

        // ---------------- 按钮事件 ----------------

        /// <summary>新增：打开编辑窗口，编码预填下一个。</summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // The code is suggested before the editor opens; the user may still change it there.
            var product = new Product { Code = ProductService.GenerateNextCode() };
            if (!ShowEditor(product, isNew: true))
            {
                return;
            }
            ProductService.Insert(product);
            // Opening stock is written only for a positive quantity with a chosen warehouse. It
            // runs after Insert because it uses product.Id.
            if (product.OpeningQuantity.HasValue && product.OpeningQuantity.Value > 0
                && product.OpeningWarehouseId.HasValue)
            {
                InventoryService.SetQuantity(product.Id, product.OpeningWarehouseId.Value,
                    product.OpeningQuantity.Value);
            }
            Reload();
        }

        /// <summary>修改：打开编辑窗口。</summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Only the focused row is edited; ticked checkboxes do not matter here.
            if (!(Grid.SelectedItem is Product product))
            {
                Warn("请先选中要修改的商品。");
                return;
            }
            // The editor works on the grid's own object, so a cancelled edit may leave changed
            // values on screen until the next Reload; only a confirmed edit is saved.
            if (ShowEditor(product, isNew: false))
            {
                ProductService.Update(product);
                Reload();
            }
        }

        /// <summary>批量调价：调整方式在窗口里选。</summary>
        private void BatchPrice_Click(object sender, RoutedEventArgs e)
        {
            List<Product> rows = Grid.ItemsSource as List<Product>;
            if (rows == null || rows.Count == 0)
            {
                Warn("当前没有可调价的商品。");
                return;
            }
            // 一个都没勾时，改用列表里选中的行
            var picked = CheckedProducts();
            if (picked.Count == 0)
            {
                foreach (object item in Grid.SelectedItems)
                {
                    if (item is Product selected)
                    {
                        picked.Add(selected);
                    }
                }
            }

            // The window gets both counts so it can offer either the whole list or just the picked
            // rows.
            var dlg = new BatchPriceWindow(rows.Count, picked.Count)
            {
                Owner = Window.GetWindow(this),
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // "All" means the rows currently listed, i.e. after the search filter, not every
            // product stored.
            List<Product> targets = dlg.ApplyToAll ? rows : picked;
            int updated = ProductService.AdjustPrices(targets, dlg.AdjustRetail, dlg.AdjustWholesale,
                dlg.AdjustPurchase, dlg.Mode, dlg.Value);
            // A zero count skips the reload and the success message.
            if (updated == 0)
            {
                Warn("没有商品被调价。");
                return;
            }
            Reload();
            MessageBox.Show("已调整 " + updated + " 个商品的价格。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>删除。</summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!(Grid.SelectedItem is Product product))
            {
                Warn("请先选中要删除的商品。");
                return;
            }
            // Only the single focused row is deleted, after an OK confirmation; ticked rows are
            // ignored.
            if (MessageBox.Show("确定要删除商品「" + product.Name + "」吗？", "删除确认",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }
            ProductService.Delete(product.Id);
            Reload();
        }

        /// <summary>刷新。</summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        /// <summary>搜索框内容变化时刷新。</summary>
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Every keystroke re-runs the query and resets numbering and selection.
            Reload();
        }

        /// <summary>双击进编辑。</summary>
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Guarded so that a double-click on empty grid space does not trigger the "select
            // first" warning.
            if (Grid.SelectedItem != null)
            {
                Edit_Click(sender, e);
            }
        }

        // ---------------- 导出：Excel 导出（真实 DataGrid 数据） ----------------

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Exports exactly what the grid shows, so the current search filter limits the file.
            List<Product> rows = Grid.ItemsSource as List<Product>;
            if (rows == null || rows.Count == 0)
            {
                Warn("当前列表没有可导出的商品。");
                return;
            }
            var dialog = new SaveFileDialog
            {
                Title = "导出商品信息",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "商品信息_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx",
            };
            // Cancelling the dialog simply returns; the export never starts.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }
            try
            {
                var data = new List<object[]>(rows.Count);
                foreach (Product product in rows)
                {
                    // Values must follow the order of Headers. Opening stock is not exported, so
                    // re-importing an export registers no stock.
                    data.Add(new object[]
                    {
                        product.Code, product.Name, product.Spec, product.Model, product.Origin, product.Barcode,
                        product.Unit, product.PriceRetail, product.PriceWholesale, product.PricePurchase,
                        product.Remark
                    });
                }
                // Any write error, such as the file being open elsewhere, is caught below and
                // shown as an export failure.
                XlsxService.Write(dialog.FileName, "商品信息", Headers, data);
                MessageBox.Show("已导出 " + rows.Count + " 条商品到：\n" + dialog.FileName,
                    "导出完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------------- 导入：Excel 导入 ----------------

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ExcelImportWindow("导入商品信息", "商品信息", "商品信息导入模板.xlsx", ImportHeaders,
                ImportTip)
            {
                Owner = Window.GetWindow(this),
            };
            // A confirmed dialog with no file chosen is treated as a cancel.
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedFile))
            {
                return;
            }

            List<string[]> rows;
            try
            {
                // Read failures and database failures are caught separately, so the message tells
                // which stage failed.
                rows = XlsxService.Read(dialog.SelectedFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取文件失败：" + ex.Message, "导入失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string message;
            try
            {
                // A failure here leaves whatever was already written before the exception; nothing
                // below rolls it back.
                message = ImportRows(rows);
            }
            catch (Exception ex)
            {
                MessageBox.Show("写入数据库失败：" + ex.Message, "导入失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The list is reloaded for any import result, including "no data rows" and "missing
            // column" messages.
            Reload();
            MessageBox.Show(message, "导入结果", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// 按表头把每一行匹到列上再入库，这样用户调整列的位置、多带几列都不会导入错。
        /// 编码留空就接着往后排，不跟已有编码撞车，也不跟本次文件里的编码撞车。
        /// </summary>
        private static string ImportRows(List<string[]> rows)
        {
            // Row 0 is the header, so a file with only a header, or an empty file, imports
            // nothing.
            if (rows.Count < 2)
            {
                return "文件里没有数据行。\n\n第 1 行应为表头，从第 2 行起是商品数据。";
            }

            Dictionary<string, int> columns = MapColumns(rows[0]);
            foreach (string required in RequiredHeaders)
            {
                if (!columns.ContainsKey(required))
                {
                    // The message lists all import columns, not only the missing one, so the user
                    // can rebuild the header.
                    return "表头缺少「" + required + "」列。\n\n需要的列（顺序不限）：\n" + string.Join("、", ImportHeaders);
                }
            }

            // 编码必须全局唯一：同一批里填了重复编码的那几行会被跳过，库里已有的也不会被盖掉
            var used = new HashSet<string>(ProductService.GetAllCodes(), StringComparer.OrdinalIgnoreCase);
            // Numbering for blank codes continues from the highest number among existing codes;
            // how that number is taken from a code is decided by ProductService.
            int sequence = ProductService.MaxCodeNumber(used);
            var items = new List<ImportRow>();
            int duplicates = 0;
            int skippedNoName = 0;
            for (int r = 1; r < rows.Count; r++)
            {
                string[] row = rows[r];
                // Rows that are entirely blank are skipped silently and are not counted in any
                // summary line.
                if (IsBlank(row))
                {
                    continue;
                }
                string name = Cell(row, columns, "商品名称");
                if (string.IsNullOrEmpty(name))
                {
                    skippedNoName++;
                    continue;
                }
                string code = Cell(row, columns, "商品编码");
                if (string.IsNullOrEmpty(code))
                {
                    // Tries successive numbers until one is unused. For example, if MaxCodeNumber
                    // gives 12 and 13 is already in the file, the row gets BuildCode(14).
                    do
                    {
                        code = ProductService.BuildCode(++sequence);
                    }
                    while (!used.Add(code));
                }
                else if (!used.Add(code))
                {
                    // Duplicate rows are not merged or updated; the first occurrence wins and
                    // existing products stay untouched.
                    duplicates++;
                    continue;
                }
                items.Add(new ImportRow
                {
                    Product = new Product
                    {
                        Code = code,
                        Name = name,
                        Spec = Cell(row, columns, "规格"),
                        Model = Cell(row, columns, "型号"),
                        Origin = Cell(row, columns, "产地"),
                        Barcode = Cell(row, columns, "条形码"),
                        Unit = Cell(row, columns, "计量单位"),
                        PriceRetail = Price(row, columns, "零售价"),
                        PriceWholesale = Price(row, columns, "批发价"),
                        PricePurchase = Price(row, columns, "进价"),
                        Remark = Cell(row, columns, "备注"),
                    },
                    OpeningQuantity = Price(row, columns, "期初库存"),
                    OpeningWarehouse = Cell(row, columns, "期初仓库"),
                });
            }

            if (items.Count > 0)
            {
                var products = new List<Product>(items.Count);
                foreach (ImportRow item in items)
                {
                    products.Add(item.Product);
                }
                // All products go in with one call. ApplyOpeningStock, called in the next
                // statement, must come after it because it uses each product's Id.
                ProductService.InsertMany(products);
            }

            // The stock summary is appended right after the count line; the skip lines follow it.
            string summary = "成功导入 " + items.Count + " 条商品。" + ApplyOpeningStock(items);
            if (duplicates > 0)
            {
                summary += "\n跳过 " + duplicates + " 条：商品编码已存在。";
            }
            if (skippedNoName > 0)
            {
                summary += "\n跳过 " + skippedNoName + " 行：商品名称为空。";
            }
            return summary;
        }

        /// <summary>
        /// 把 Excel 里填的期初库存登记到库存表，顺带把数量记到商品档案上。
        /// 数量为零的跳过。
        /// 仓库填了但库里没有的按名称自动建一个；仓库没填的跳过。
        /// </summary>
        private static string ApplyOpeningStock(List<ImportRow> rows)
        {
            // Warehouse names are matched ignoring case. If two stored warehouses share a name,
            // the first one returned by the query is used.
            var warehouseIdByName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (Warehouse warehouse in WarehouseService.Query(null))
            {
                if (!string.IsNullOrEmpty(warehouse.Name) && !warehouseIdByName.ContainsKey(warehouse.Name))
                {
                    warehouseIdByName[warehouse.Name] = warehouse.Id;
                }
            }

            int stocked = 0;
            int created = 0;
            int orphan = 0;
            var toSave = new List<Product>();
            foreach (ImportRow row in rows)
            {
                // Covers both rows left blank and rows whose quantity was forced to 0 by Price.
                if (row.OpeningQuantity <= 0)
                {
                    continue;
                }
                // A quantity without a warehouse is counted as skipped; the product itself is
                // still imported.
                if (string.IsNullOrEmpty(row.OpeningWarehouse))
                {
                    orphan++;
                    continue;
                }
                if (!warehouseIdByName.TryGetValue(row.OpeningWarehouse, out long warehouseId))
                {
                    var warehouse = new Warehouse { Name = row.OpeningWarehouse };
                    WarehouseService.Insert(warehouse);
                    // The new warehouse is added to the map, so later rows with the same name
                    // reuse it instead of creating another.
                    warehouseIdByName[row.OpeningWarehouse] = warehouse.Id;
                    warehouseId = warehouse.Id;
                    created++;
                }
                // 直接按数量覆盖而不是相加，重复导入同一份文件也不会把库存堆叠上去
                InventoryService.SetQuantity(row.Product.Id, warehouseId, row.OpeningQuantity);
                // The opening values are copied onto the product so SetOpeningStock can save them
                // to the product record.
                row.Product.OpeningQuantity = row.OpeningQuantity;
                row.Product.OpeningWarehouseId = warehouseId;
                toSave.Add(row.Product);
                stocked++;
            }
            // Runs even when nothing was stocked, in which case it receives an empty list.
            ProductService.SetOpeningStock(toSave);

            // Each summary line begins with a line break so it can be appended directly after the
            // count line.
            string summary = string.Empty;
            if (stocked > 0)
            {
                summary += "\n已登记 " + stocked + " 条期初库存。";
            }
            if (created > 0)
            {
                summary += "\n已自动新建 " + created + " 个仓库。";
            }
            if (orphan > 0)
            {
                summary += "\n跳过 " + orphan + " 条期初库存：填写了期初库存但没有填期初仓库。";
            }
            return summary;
        }

        /// <summary>表头 → 列下标。同名多列取第一列，空白表头跳过。</summary>
        private static Dictionary<string, int> MapColumns(string[] headerRow)
        {
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < headerRow.Length; c++)
            {
                // Headers are trimmed and compared ignoring case, so " 商品名称 " still matches.
                // Column order and extra columns do not matter.
                string header = (headerRow[c] ?? string.Empty).Trim();
                if (header.Length > 0 && !columns.ContainsKey(header))
                {
                    columns[header] = c;
                }
            }
            return columns;
        }

        /// <summary>取一行里指定表头的单元格文本；表头不存在或单元格缺失、为空都返回 null。</summary>
        private static string Cell(string[] row, Dictionary<string, int> columns, string header)
        {
            // A row shorter than the header, or a header that is absent, reads as null rather than
            // throwing.
            if (row == null || !columns.TryGetValue(header, out int index) || index >= row.Length)
            {
                return null;
            }
            string text = (row[index] ?? string.Empty).Trim();
            // Blank and whitespace-only cells both become null, so callers test only for null or
            // empty.
            return text.Length == 0 ? null : text;
        }

        /// <summary>价格、数量这类数值列，留空、无法解析或不大于 0 都按 0 算。</summary>
        private static double Price(string[] row, Dictionary<string, int> columns, string header)
        {
            // A missing column or empty cell returns 0 before any parsing is tried.
            string text = Cell(row, columns, header);
            if (text == null)
            {
                return 0;
            }
            // The invariant culture is tried first, without thousands separators, so a comma is
            // left to the current culture: "1,234.5" reads as 1234.5 where the comma groups
            // thousands, and "12,5" as 12.5 where it is the decimal mark. NumberStyles.Any also
            // accepts currency symbols. Zero and negatives both fall through to 0.
            if ((double.TryParse(text, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                     System.Globalization.CultureInfo.InvariantCulture, out double value)
                 || double.TryParse(text, System.Globalization.NumberStyles.Any,
                     System.Globalization.CultureInfo.CurrentCulture, out value)) && value > 0)
            {
                return value;
            }
            return 0;
        }

        private static bool IsBlank(string[] row)
        {
            // A null row counts as blank so that ImportRows skips it without reading cells.
            if (row == null)
            {
                return true;
            }
            foreach (string cell in row)
            {
                // A single cell with visible text makes the row non-blank, even if that cell lies
                // under an unmapped header.
                if (!string.IsNullOrWhiteSpace(cell))
                {
                    return false;
                }
            }
            return true;
        }

        // ---------------- 编辑窗口 / 公用 ----------------

        /// <summary>弹出商品编辑窗口；取消返回 false。</summary>
        private bool ShowEditor(Product product, bool isNew)
        {
            // Owned by this view's window so the modal dialog stays on top of it and centres on
            // it.
            var dialog = new ProductEditWindow(product, isNew)
            {
                Owner = Window.GetWindow(this),
            };
            // A dialog closed without a true result, including by the window's close button,
            // counts as cancel.
            return dialog.ShowDialog() == true;
        }

        private void Warn(string message)
        {
            // Warnings use the information icon and a single OK button.
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>导入文件里的一行：商品档案加上期初库存。</summary>
        private class ImportRow
        {
            /// <summary>
            /// The product as inserted. ApplyOpeningStock reads its Id and later sets its opening
            /// fields.
            /// </summary>
            public Product Product;
            /// <summary>
            /// Already passed through Price, so it is either positive or 0.
            /// </summary>
            public double OpeningQuantity;
            /// <summary>
            /// The warehouse name as typed, trimmed, or null. It is matched to a warehouse by name
            /// only when the quantity is positive.
            /// </summary>
            public string OpeningWarehouse;
        }
    }
}
