/*
 * Shows current stock per product, filtered by search text, by warehouse and by an in-stock-only
 * check box. On Loaded the warehouse combo is filled first and then Reload runs. After that, every
 * filter change calls Reload. Reload queries InventoryService, keeps the raw result in _items and
 * binds a copy with row numbers and an appended total row. It also writes the totals to the status
 * bar. Export_Click writes _items to an .xlsx file through XlsxService, so the total row is never
 * exported.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AltaVo.Models;
using AltaVo.Services;

namespace AltaVo.Views.Inventory
{
    /// <summary>
    /// 库存查询中心：展示所有商品的当前库存，
    /// 可按关键字搜索、按仓库筛选（默认「全部仓库」），可只看有库存的商品。
    /// </summary>
    public partial class InventoryListView : UserControl
    {
        // 当前选中的仓库 Id；null 表示「全部仓库」（库存合计）
        private long? _warehouseId;
        // 程序自己填仓库下拉框时置为 true，避免 ItemsSource 变化时触发查询
        private bool _loadingWarehouses;
        /// <summary>
        /// Holds only real query rows, never the total row; both the status bar and the export read
        /// this list.
        /// </summary>
        private List<InventoryItem> _items = new List<InventoryItem>();

        public InventoryListView()
        {
            InitializeComponent();
            // Warehouses are loaded before the query so that _warehouseId is settled when Reload
            // reads it. On a later Loaded, the previously chosen warehouse is kept if it still
            // exists.
            Loaded += (s, e) => { LoadWarehouses(); Reload(); };
        }

        /// <summary>从仓库资料表加载仓库到下拉框，默认选中「全部仓库」。</summary>
        private void LoadWarehouses()
        {
            // Clearing and refilling the combo and setting SelectedIndex raise SelectionChanged.
            // The flag makes the handler ignore those events, and finally clears it even if the
            // warehouse query throws.
            _loadingWarehouses = true;
            try
            {
                WarehouseCombo.Items.Clear();
                WarehouseCombo.Items.Add(new ComboBoxItem { Content = "全部", Tag = null });
                foreach (var w in WarehouseService.Query(null))
                {
                    WarehouseCombo.Items.Add(new ComboBoxItem { Content = w.Name, Tag = w.Id });
                }

                // Index 0 is the "全部" item, so the search starts at 1. If the stored Id is no
                // longer in the list, selection falls back to 0 and _warehouseId becomes null.
                int idx = 0;
                for (int i = 1; i < WarehouseCombo.Items.Count; i++)
                {
                    var item = (ComboBoxItem)WarehouseCombo.Items[i];
                    if (_warehouseId.HasValue && item.Tag != null && (long)item.Tag == _warehouseId.Value)
                    {
                        idx = i;
                        break;
                    }
                }
                WarehouseCombo.SelectedIndex = idx;
                // For example, a stored Id 5 found at index 3 keeps _warehouseId at 5, while no
                // match resets it to null.
                _warehouseId = idx == 0 ? null : (long?)((ComboBoxItem)WarehouseCombo.Items[idx]).Tag;
            }
            finally
            {
                _loadingWarehouses = false;
            }
        }

        private void WarehouseCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingWarehouses) return;
            var item = WarehouseCombo.SelectedItem as ComboBoxItem;
            // The "全部" item has a null Tag, which maps to a null warehouse Id meaning all
            // warehouses.
            _warehouseId = (item != null && item.Tag != null) ? (long?)item.Tag : null;
            Reload();
        }

        private void Reload()
        {
            // Search box and check box events can fire before the control is loaded. This guard
            // stops a query before the warehouse list exists, and the Loaded handler then runs the
            // first query.
            if (!IsLoaded) return;
            bool inStockOnly = InStockOnlyCheck.IsChecked == true;
            _items = InventoryService.Query(SearchBox.Text, _warehouseId, inStockOnly);
            Grid.ItemsSource = BuildDisplayItems(_items);
            // 选了指定仓库时状态栏按当前仓库库存统计；选「全部仓库」时按各仓库库存合计统计
            double qty = 0, amount = 0;
            // The sums come from _items rather than the bound list, so the appended total row is
            // not counted twice.
            foreach (var it in _items)
            {
                qty += it.Quantity;
                amount += it.Amount;
            }
            string scope = _warehouseId.HasValue ? "当前仓库" : "全部仓库";
            StatusText.Text = $"共 {_items.Count} 种商品，{scope}库存合计 {qty:0.###}，库存金额合计 {amount:N2}";
        }

        /// <summary>
        /// 给列表加编号列和一行合计（数量/库存金额列末尾）。
        /// </summary>
        private static List<InventoryItem> BuildDisplayItems(List<InventoryItem> items)
        {
            // An empty result gets no total row.
            if (items.Count == 0) return items;

            double totalQty = 0, totalAmount = 0;
            foreach (var it in items) { totalQty += it.Quantity; totalAmount += it.Amount; }

            var result = new List<InventoryItem>(items.Count + 1);
            for (int i = 0; i < items.Count; i++)
            {
                // RowNo is written onto the query's own objects, so the items in _items carry the
                // numbers too.
                items[i].RowNo = (i + 1).ToString();
                result.Add(items[i]);
            }

            result.Add(new InventoryItem
            {
                RowNo = "合计",
                Quantity = Math.Round(totalQty, 3),
                Amount = Math.Round(totalAmount, 2),
                CostPrice = totalQty == 0 ? 0 : Math.Round(totalAmount / totalQty, 4)
            });
            return result;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();
        private void InStockOnly_Click(object sender, RoutedEventArgs e) => Reload();
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Reload();

        // 导出当前列表
        private static readonly string[] ExportHeaders =
            { "商品编码", "商品名称", "规格", "型号", "产地", "条形码", "计量单位", "库存数量", "成本均价", "库存金额" };

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Exports the raw rows without the total row. Each row's ten values follow the order
            // of ExportHeaders.
            var items = _items;
            if (items == null || items.Count == 0)
            {
                MessageBox.Show("当前列表没有可导出的库存记录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new SaveFileDialog
            {
                Title = "导出库存查询中心",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "库存查询_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
            };
            // Closing or cancelling the save dialog ends the export without writing anything.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                var rows = new List<object[]>(items.Count);
                foreach (var it in items)
                {
                    rows.Add(new object[] { it.Code, it.Name, it.Spec, it.Model, it.Origin,
                        it.Barcode, it.Unit, it.Quantity, it.CostPrice, it.Amount });
                }
                XlsxService.Write(dialog.FileName, "库存查询", ExportHeaders, rows);
                MessageBox.Show($"已导出 {items.Count} 条到：\n{dialog.FileName}", "导出完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
