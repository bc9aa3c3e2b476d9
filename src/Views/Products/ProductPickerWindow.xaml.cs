/*
 * Lets the user tick one or more products from a searchable, sortable list, and can create a new
 * product without leaving the list. The price mode chooses which settings key and which default
 * column set are used. BuildColumns builds the grid columns from the saved choice and sets
 * _showCostColumn. It must run before Reload, which reads that flag when it builds a fresh
 * ProductPickRow list into _rows. Sorting, ticking, the status line and Confirm all work on _rows,
 * and Confirm hands the ticked rows to the caller through SelectedProducts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AltaVo.Models;
using AltaVo.Services;
using AltaVo.Views.Shared;

namespace AltaVo.Views.Products
{
    /// <summary>
    /// 商品选择器窗口：显示商品列表（支持自定义列 + 自动记忆、搜索，
    /// 列表里的库存为所选仓库的数量），并在窗口里直接提供“新增商品”功能，
    /// 这样挑商品时不必离开开单界面去建新商品。
    /// 支持复选框多选；调用方传入的“调价方式”（零售价 / 进价 / 成本均价）
    /// 决定本窗口默认显示哪组列。
    /// </summary>
    public partial class ProductPickerWindow : Window
    {
        // 商品选择列设置。
        // 不同调价方式（零售价 / 进价 / 成本均价）各自记忆一套默认列。
        private const string RetailColumnsKey = "ProductPicker.Columns";
        private const string PurchaseColumnsKey = "ProductPicker.PurchaseColumns";
        private const string CostColumnsKey = "ProductPicker.CostColumns";

        /// <summary>
        /// All columns the user may choose from. This order decides the order of the grid columns,
        /// whatever order the saved setting lists them in.
        /// </summary>
        private static readonly string[] ColumnOptions =
        {
            "商品编码", "商品名称", "规格", "型号", "产地", "条形码",
            "计量单位", "零售价", "批发价", "进价", "成本均价", "库存数量", "备注"
        };
        private static readonly string[] RetailDefaultColumns =
        {
            "商品编码", "商品名称", "规格", "型号", "产地", "计量单位", "零售价", "库存数量", "备注"
        };
        private static readonly string[] PurchaseDefaultColumns =
        {
            "商品编码", "商品名称", "规格", "型号", "产地", "计量单位", "进价", "库存数量", "备注"
        };
        private static readonly string[] CostDefaultColumns =
        {
            "商品编码", "商品名称", "规格", "型号", "产地", "计量单位", "成本均价", "库存数量", "备注"
        };

        private readonly long? _warehouseId;       // null = 不限仓库（商品管理等场景）
        /// <summary>
        /// Stock per product id, read once when the window is built. Reloads and searches reuse it
        /// without querying again.
        /// </summary>
        private readonly Dictionary<long, double> _stocks;
        private readonly ProductPriceMode _priceMode;
        /// <summary>
        /// Set by BuildColumns when the average-cost column is visible. Reload reads it to decide
        /// whether to take a cost snapshot.
        /// </summary>
        private bool _showCostColumn;
        /// <summary>
        /// Every reload replaces this list. Sorting, select-all, the status line and Confirm all
        /// work on it.
        /// </summary>
        private List<ProductPickRow> _rows = new List<ProductPickRow>();  // 最新一次查询结果

        /// <summary>确认后用户勾选（可多选）的商品行，按显示顺序。</summary>
        public List<ProductPickRow> SelectedProducts { get; private set; }

        /// <summary>
        /// Purchase and Cost each have their own settings key. Retail, and any other mode value,
        /// uses the retail key.
        /// </summary>
        private string ColumnsKey
        {
            get
            {
                switch (_priceMode)
                {
                    case ProductPriceMode.Purchase:
                        return PurchaseColumnsKey;
                    case ProductPriceMode.Cost:
                        return CostColumnsKey;
                    default:
                        return RetailColumnsKey;
                }
            }
        }

        private string[] DefaultColumns
        {
            get
            {
                switch (_priceMode)
                {
                    case ProductPriceMode.Purchase:
                        return PurchaseDefaultColumns;
                    case ProductPriceMode.Cost:
                        return CostDefaultColumns;
                    default:
                        return RetailDefaultColumns;
                }
            }
        }

        /// <summary>按“零售价”口径选择商品。</summary>
        public ProductPickerWindow(long? warehouseId)
            : this(warehouseId, ProductPriceMode.Retail)
        {
        }

        /// <param name="warehouseId">所在仓库 id；null 表示不限仓库。</param>
        /// <param name="priceMode">调价方式：零售价 / 进价 / 成本均价——只影响默认显示哪列。</param>
        public ProductPickerWindow(long? warehouseId, ProductPriceMode priceMode)
        {
            InitializeComponent();
            SelectedProducts = new List<ProductPickRow>();
            _warehouseId = warehouseId;
            _priceMode = priceMode;
            // Stock is read for the given warehouse id, or with null when no warehouse is given.
            _stocks = InventoryService.GetQuantities(warehouseId);
            BuildColumns();
            // Sorting is taken over in Grid_Sorting so that _rows itself gets reordered.
            Grid.Sorting += Grid_Sorting;
            Loaded += (s, e) =>
            {
                // The first query runs only once the window has loaded. Reload ignores earlier
                // calls.
                Reload();
                SearchBox.Focus();
            };
        }

        private void Reload()
        {
            // Text changes raised before the window has loaded are ignored. The Loaded handler
            // does the first load.
            if (!IsLoaded) return;
            List<Product> products = ProductService.Query(SearchBox.Text);
            var rows = new List<ProductPickRow>(products.Count);
            // “成本均价”列显示时才取一次成本快照，复用到所有行上。
            CostService.CostSnapshot costSnapshot = _showCostColumn ? CostService.Replay() : null;
            foreach (Product p in products)
            {
                double stock;
                // A product with no entry in the stock map shows 0, because TryGetValue leaves the
                // out value at its default.
                _stocks.TryGetValue(p.Id, out stock);
                // Index is set before Add, so numbering starts at 1. Rows are always new objects,
                // so ticks made before a search or reload are not kept.
                rows.Add(new ProductPickRow
                {
                    Index = rows.Count + 1,
                    Id = p.Id,
                    Code = p.Code,
                    Name = p.Name,
                    Spec = p.Spec,
                    Model = p.Model,
                    Origin = p.Origin,
                    Barcode = p.Barcode,
                    Unit = p.Unit,
                    PriceRetail = p.PriceRetail,
                    PriceWholesale = p.PriceWholesale,
                    PricePurchase = p.PricePurchase,
                    CostPrice = CostService.AverageOf(costSnapshot, p.Id, p.PricePurchase),
                    Stock = stock,
                    Remark = p.Remark
                });
            }

            // The grid is bound to the plain list, which does not announce changes. Later reorders
            // therefore need Grid.Items.Refresh.
            Grid.ItemsSource = rows;
            // 行上的“选中”复选框会触发 PropertyChanged，据此刷新底部已选数量。
            foreach (ProductPickRow r in rows)
            {
                r.PropertyChanged += OnRowPropertyChanged;
            }
            _rows = rows;
            UpdateStatus();
        }

        private void OnRowPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                UpdateStatus();
            }
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStatus();
        }

        // ===== 表头点击排序：只在内存里排 _rows（不回数据库）=====
        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // For a column created from a binding, the sort member path is the bound property
            // name, for example "PriceRetail". CompareRows looks that name up on ProductPickRow.
            string path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path))
            {
                return;  // “全选”列等不可排序列
            }
            e.Handled = true;  // 不让 DataGrid 自己去排序

            // Unsorted or descending columns go to ascending, and ascending goes to descending.
            // Repeated clicks on one header therefore alternate, starting with ascending.
            ListSortDirection direction = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            // 视觉：先把所有列的排序箭头清掉，再只给当前这一列画上新方向。
            foreach (DataGridColumn column in Grid.Columns)
            {
                column.SortDirection = null;
            }
            e.Column.SortDirection = direction;

            // Descending order reuses the ascending comparison with its sign flipped.
            int sign = direction == ListSortDirection.Ascending ? 1 : -1;
            _rows.Sort((a, b) => sign * CompareRows(a, b, path));
            // 序号列按新的行顺序重新编号，再刷新 DataGrid
            for (int i = 0; i < _rows.Count; i++)
            {
                // Sequence numbers are reassigned so the number column always counts 1, 2, 3… down
                // the displayed order.
                _rows[i].Index = i + 1;
            }
            Grid.Items.Refresh();
        }

        private static int CompareRows(ProductPickRow a, ProductPickRow b, string propertyName)
        {
            // If the name does not match any property, every pair compares as equal.
            PropertyInfo property = typeof(ProductPickRow).GetProperty(propertyName);
            if (property == null)
            {
                return 0;
            }
            object va = property.GetValue(a);
            object vb = property.GetValue(b);
            // Either side may be the text: an empty spec or model is null, not a string.
            if (va is string || vb is string)
            {
                // string.Compare orders null before any text, so rows with an empty spec or model
                // come first in ascending order.
                return string.Compare((string)va, (string)vb, StringComparison.CurrentCulture);
            }
            // All non-text properties shown are numeric, so they are compared as doubles.
            return Convert.ToDouble(va).CompareTo(Convert.ToDouble(vb));
        }

        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 点在复选框上时交给复选框自己处理（避免点击被当成整行选中）
            if (FindParent<CheckBox>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }
            // 点到整行其它位置：把这一行的复选框打勾（反复点行只会保持选中，不会反复切换）
            DataGridRow row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null)
            {
                return;
            }
            // Clicking a row only ever ticks it. Unticking takes a click on the checkbox itself.
            var picked = row.Item as ProductPickRow;
            if (picked != null)
            {
                picked.IsSelected = true;
            }
        }

        // 沿可视树向上查找指定类型的父元素。
        private static T FindParent<T>(DependencyObject start) where T : DependencyObject
        {
            // Walks up from the clicked element until it finds a T. Returns null if none is found.
            for (DependencyObject node = start; node != null;
                node = VisualTreeHelper.GetParent(node))
            {
                var matched = node as T;
                if (matched != null)
                {
                    return matched;
                }
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D. The walk therefore
                // stops at any other element, for example a text run inside a cell, rather than
                // calling GetParent on it.
                if (node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D)
                {
                    continue;
                }
                return null; // 走到非可视化元素时无法再向上查找
            }
            return null;
        }

        private void AllCheck_Click(object sender, RoutedEventArgs e)
        {
            // The header checkbox's new state is copied to every row currently listed, including
            // rows not scrolled into view.
            bool want = ((CheckBox)sender).IsChecked == true;
            foreach (ProductPickRow r in _rows)
            {
                r.IsSelected = want;
            }
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // For example, with 12 rows, a warehouse set and 3 ticked, the status reads "共 12
            // 个商品（库存为所选仓库的数量），已勾选 3 个".
            string text = "共 " + _rows.Count + " 个商品";
            if (_warehouseId != null)
            {
                text += "（库存为所选仓库的数量）";
            }
            int selected = 0;
            foreach (ProductPickRow r in _rows)
            {
                if (r.IsSelected)
                {
                    selected++;
                }
            }
            text += selected > 0 ? "，已勾选 " + selected + " 个" : "，请勾选要添加的商品（可勾选多个）";
            StatusText.Text = text;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Reload();
        }

        private void AddNew_Click(object sender, RoutedEventArgs e)
        {
            // A placeholder code is built from the clock, for example "SP140509" at 14:05:09, for
            // the user to keep or change in the editor.
            var product = new Product
            {
                Code = "SP" + DateTime.Now.ToString("HHmmss"),
                Name = string.Empty,
                Unit = "个",
                PriceRetail = 0,
                PriceWholesale = 0,
                PricePurchase = 0
            };
            var editor = new ProductEditWindow(product, true) { Owner = this };
            if (editor.ShowDialog() != true)
            {
                return;
            }
            // The product is saved only if the editor returned true. The reload then shows it if
            // it matches the current search, and it also clears existing ticks.
            ProductService.Insert(product);
            Reload();
        }

        // ===== 选择列设置 =====
        private void Columns_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new DisplaySettingsWindow(
                "商品选择列设置", "勾选需要在商品列表里显示的列（设置会被记住）：",
                ColumnOptions, ReadColumns(), DefaultColumns) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // An empty choice is saved as the mode's default columns, so the grid is never left
            // with only the two fixed columns.
            List<string> chosen = dialog.VisibleNames.Count > 0
                ? dialog.VisibleNames
                : new List<string>(DefaultColumns);
            // The choice is saved as one comma-joined string under the current mode's key.
            SettingsService.Set(ColumnsKey, string.Join(",", chosen));
            // Columns are rebuilt before reloading, so _showCostColumn is up to date when Reload
            // decides whether it needs cost data.
            BuildColumns();
            Reload();
        }

        private List<string> ReadColumns()
        {
            var chosen = new List<string>();
            string[] fallback = DefaultColumns;
            // The saved string is split on commas and each name is trimmed. Empty pieces are
            // dropped.
            foreach (string name in SettingsService.Get(ColumnsKey, string.Join(",", fallback)).Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0)
                {
                    chosen.Add(trimmed);
                }
            }
            // If nothing usable is left, the mode's defaults are returned instead.
            return chosen.Count > 0 ? chosen : new List<string>(DefaultColumns);
        }

        private void BuildColumns()
        {
            // The grid always starts with two fixed columns, the tick box and the sequence number,
            // followed by the chosen columns.
            Grid.Columns.Clear();
            var selectAll = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "全选 / 全不选"
            };
            // The header checkbox is created fresh on every rebuild, so after a column change it
            // starts unticked.
            selectAll.Click += AllCheck_Click;
            Grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = selectAll,
                Width = new DataGridLength(72),
                CanUserSort = false,   // 勾选列不参与排序
                CellTemplate = (DataTemplate)FindResource("CheckCellTemplate")
            });
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = "序号",
                Width = new DataGridLength(72),
                IsReadOnly = true,
                CanUserSort = false,   // 排完序再看序号列“顺着排”反而没意义
                Binding = new System.Windows.Data.Binding("Index"),
                ElementStyle = (Style)FindResource("RowNumberCell")
            });

            // Names are matched without regard to case. Saved names that are not in ColumnOptions
            // are ignored.
            var columnsVisible = new HashSet<string>(ReadColumns(), StringComparer.OrdinalIgnoreCase);
            _showCostColumn = columnsVisible.Contains("成本均价");
            foreach (string option in ColumnOptions)
            {
                if (columnsVisible.Contains(option))
                {
                    Grid.Columns.Add(CreateColumn(option));
                }
            }
        }

        /// <summary>
        /// Maps a column name to its bound ProductPickRow property and width. Names without their
        /// own case fall through to the remark column.
        /// </summary>
        private DataGridTextColumn CreateColumn(string name)
        {
            switch (name)
            {
                case "商品编码":
                    return TextColumn("商品编码", "Code", 110);
                case "商品名称":
                    // Only the name column stretches to fill leftover width, and it never shrinks
                    // below 160.
                    return TextColumn("商品名称", "Name", new DataGridLength(1, DataGridLengthUnitType.Star), 160);
                case "规格":
                    return TextColumn("规格", "Spec", 100);
                case "型号":
                    return TextColumn("型号", "Model", 100);
                case "产地":
                    return TextColumn("产地", "Origin", 100);
                case "条形码":
                    return TextColumn("条形码", "Barcode", 120);
                case "计量单位":
                    return TextColumn("计量单位", "Unit", 80);
                case "零售价":
                    return NumberColumn("零售价", "PriceRetail", 90);
                case "批发价":
                    return NumberColumn("批发价", "PriceWholesale", 90);
                case "进价":
                    return NumberColumn("进价", "PricePurchase", 90);
                case "成本均价":
                    return NumberColumn("成本均价", "CostPrice", 100);
                case "库存数量":
                    return NumberColumn("库存数量", "Stock", 90, "0.###");
                default:
                    return TextColumn("备注", "Remark", 140);
            }
        }

        private DataGridTextColumn TextColumn(string header, string path, double width)
        {
            return TextColumn(header, path, new DataGridLength(width), 0);
        }

        private DataGridTextColumn TextColumn(string header, string path, DataGridLength width, double minWidth)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Width = width,
                MinWidth = minWidth,
                IsReadOnly = true,
                Binding = new System.Windows.Data.Binding(path)
            };
        }

        /// <summary>
        /// The format goes into the binding's StringFormat. With the default, 12.5 shows as
        /// "12.50". Stock uses "0.###", so 3 shows as "3" and 2.125 as "2.125".
        /// </summary>
        private DataGridTextColumn NumberColumn(string header, string path, double width, string format = "0.00")
        {
            return new DataGridTextColumn
            {
                Header = header,
                Width = new DataGridLength(width),
                IsReadOnly = true,
                Binding = new System.Windows.Data.Binding(path) { StringFormat = "{0:" + format + "}" },
                ElementStyle = (Style)FindResource("RightCell")
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击就把当前行“打上勾再确定”，让双击/确定两种用法都能批量添加下去。
            var picked = Grid.SelectedItem as ProductPickRow;
            // 双击在表头、滚动条上不算选中
            if (picked == null || FindParent<DataGridRow>(e.OriginalSource as DependencyObject) == null)
            {
                return;
            }
            // Ticking then confirming adds this row together with any rows ticked earlier.
            picked.IsSelected = true;
            Confirm();
        }

        private void Confirm()
        {
            var picked = new List<ProductPickRow>();
            // Rows are collected in the order of _rows, which is the displayed order after any
            // sort.
            foreach (ProductPickRow r in _rows)
            {
                if (r.IsSelected)
                {
                    picked.Add(r);
                }
            }
            // With nothing ticked, the window stays open after the message.
            if (picked.Count == 0)
            {
                MessageBox.Show("请先勾选要添加的商品。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SelectedProducts = picked;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    /// <summary>选择器列表里的一行（勾选 + 序号 + 商品信息 + 库存数量）。</summary>
    public class ProductPickRow : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;
        private int _index;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public int Index
        {
            get { return _index; }
            set
            {
                // Setting a property to its current value raises no event, so renumbering to the
                // same Index does not trigger updates.
                if (_index == value) return;
                _index = value;
                RaisePropertyChanged("Index");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Each real change raises PropertyChanged, which the picker uses to recount the
                // ticked rows.
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Spec { get; set; }
        public string Model { get; set; }
        public string Origin { get; set; }
        public string Barcode { get; set; }
        public string Unit { get; set; }
        public double PriceRetail { get; set; }
        public double PriceWholesale { get; set; }
        public double PricePurchase { get; set; }
        /// <summary>该商品当前的成本均价。</summary>
        public double CostPrice { get; set; }
        public double Stock { get; set; }
        public string Remark { get; set; }

        private void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
