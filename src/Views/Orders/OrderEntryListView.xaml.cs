using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaVo.Models;
using AltaVo.Services;
using AltaVo.Views.Shared;
using Microsoft.Win32;

namespace AltaVo.Views.Orders
{
	public partial class OrderEntryListView : UserControl
	{
		private const string ImportTip = "提示：表头请勿改动；「物料编码」为必填列；「序号」列导入时忽略；「总价」留空时按 采购数量 × 单价 自动计算。";

		private static readonly string[] Headers = new string[13]
		{
			"序号", "物料编码", "报价书编码", "物料描述", "报价开始时间", "计量单位", "采购数量", "单价", "总价", "计划申报人",
			"计划申报部门", "备注1", "备注2"
		};

		private static readonly string[] RequiredHeaders = new string[1] { "物料编码" };

		/// <summary>
		/// The last entry is the custom one. ApplyQuickDate handles only indexes 0 to 4 and leaves
		/// the dates alone for it, and other code selects it by Length − 1.
		/// </summary>
		private static readonly string[] QuickDateOptions = new string[6] { "今天", "本周", "本月", "本季度", "本年", "自定义" };

		/// <summary>
		/// This is set while the code itself changes the quick-date combo or the date pickers. It
		/// keeps QuickDate_SelectionChanged and Date_Changed from reloading, or from flipping the
		/// combo to the custom entry, in response.
		/// </summary>
		private bool _applyingQuickDate;

		private List<OrderEntry> _rows = new List<OrderEntry>();

		public OrderEntryListView()
		{
			InitializeComponent();
			LoadQuickDates();
			Grid.Sorting += Grid_Sorting;
			// Reload returns early until the control is loaded, so the first query waits for
			// Loaded.
			base.Loaded += delegate
			{
				Reload();
			};
		}

		private void Reload()
		{
			if (!base.IsLoaded)
			{
				return;
			}
			string field = (FieldBox.SelectedItem as ComboBoxItem)?.Content as string;
			string search = SearchBox.Text;
			string from = DateFromBox.SelectedDate?.ToString("yyyy-MM-dd");
			string to = DateToBox.SelectedDate?.ToString("yyyy-MM-dd");
			List<OrderEntry> list = OrderEntryService.Query(field, search, from, to);
			// Index is the 1-based row number shown in the grid. It is recomputed on every reload
			// and after sorting.
			for (int i = 0; i < list.Count; i++)
			{
				list[i].Index = i + 1;
			}
			Grid.ItemsSource = list;
			// _rows is the same list the grid shows. Sorting and renumbering it in place therefore
			// show after a refresh, and export follows the current order.
			_rows = list;
			double total = 0.0;
			foreach (OrderEntry item in list)
			{
				total += item.Total;
			}
			StatusText.Text = "共 " + list.Count + " 条记录\u3000总价合计：" + total.ToString("N2");
		}

		private void Add_Click(object sender, RoutedEventArgs e)
		{
			OrderEntry entry = new OrderEntry();
			if (ShowEditor(entry, isNew: true))
			{
				OrderEntryService.Insert(entry);
				Reload();
			}
		}

		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			if (!(Grid.SelectedItem is OrderEntry entry))
			{
				Warn("请先选中要修改的记录。");
			}
			else if (ShowEditor(entry, isNew: false))
			{
				OrderEntryService.Update(entry);
				Reload();
			}
		}

		private void Delete_Click(object sender, RoutedEventArgs e)
		{
			if (!(Grid.SelectedItem is OrderEntry orderEntry))
			{
				Warn("请先选中要删除的记录。");
			}
			else if (MessageBox.Show("确定要删除物料编码「" + orderEntry.MaterialCode + "」的记录吗？", "删除确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{
				OrderEntryService.Delete(orderEntry.Id);
				Reload();
			}
		}

		private void Search_Click(object sender, RoutedEventArgs e)
		{
			Reload();
		}

		private void Reset_Click(object sender, RoutedEventArgs e)
		{
			// The guard keeps clearing the dates and selecting the custom entry from each
			// triggering a reload. A single Reload runs at the end.
			_applyingQuickDate = true;
			FieldBox.SelectedIndex = 0;
			SearchBox.Text = string.Empty;
			DateFromBox.SelectedDate = null;
			DateToBox.SelectedDate = null;
			QuickDateCombo.SelectedIndex = QuickDateOptions.Length - 1;
			_applyingQuickDate = false;
			Reload();
		}

		private void LoadQuickDates()
		{
			_applyingQuickDate = true;
			foreach (string content in QuickDateOptions)
			{
				QuickDateCombo.Items.Add(new ComboBoxItem
				{
					Content = content
				});
			}
			QuickDateCombo.SelectedIndex = 0;
			ApplyQuickDate(0);
			_applyingQuickDate = false;
		}

		private void ApplyQuickDate(int index)
		{
			DateTime today = DateTime.Today;
			DateTime from;
			DateTime to;
			switch (index)
			{
			case 0:
				from = today;
				to = today;
				break;
			case 1:
			{
				// Weeks run Monday to Sunday. Sunday steps back 6 days and any other day steps
				// back DayOfWeek − 1, so a Wednesday gives delta 2 and the range runs from Monday
				// to the following Sunday.
				int delta = ((today.DayOfWeek == DayOfWeek.Sunday) ? 6 : ((int)(today.DayOfWeek - 1)));
				from = today.AddDays(-delta);
				to = from.AddDays(6.0);
				break;
			}
			case 2:
				from = new DateTime(today.Year, today.Month, 1);
				// The last day is the first of the next month minus one day, so February ends on
				// the 28th or the 29th, whichever the year has.
				to = from.AddMonths(1).AddDays(-1.0);
				break;
			case 3:
			{
				// Quarter is 0 to 3. For August (month 8) it is 7 / 3 = 2, which gives July 1 to
				// September 30.
				int quarter = (today.Month - 1) / 3;
				from = new DateTime(today.Year, quarter * 3 + 1, 1);
				to = from.AddMonths(3).AddDays(-1.0);
				break;
			}
			case 4:
				from = new DateTime(today.Year, 1, 1);
				to = new DateTime(today.Year, 12, 31);
				break;
			default:
				return;
			}
			_applyingQuickDate = true;
			DateFromBox.SelectedDate = from;
			DateToBox.SelectedDate = to;
			_applyingQuickDate = false;
		}

		private void QuickDate_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_applyingQuickDate && base.IsLoaded)
			{
				ApplyQuickDate(QuickDateCombo.SelectedIndex);
				Reload();
			}
		}

		private void Date_Changed(object sender, SelectionChangedEventArgs e)
		{
			if (!_applyingQuickDate && base.IsLoaded)
			{
				_applyingQuickDate = true;
				// Editing a date by hand turns the quick-date choice into the custom entry.
				QuickDateCombo.SelectedIndex = QuickDateOptions.Length - 1;
				_applyingQuickDate = false;
				Reload();
			}
		}

		private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (Grid.SelectedItem != null)
			{
				Edit_Click(sender, e);
			}
		}

		private void Export_Click(object sender, RoutedEventArgs e)
		{
			if (!(Grid.ItemsSource is List<OrderEntry> list) || list.Count == 0)
			{
				Warn("当前列表没有可导出的记录。");
				return;
			}
			SaveFileDialog dialog = new SaveFileDialog
			{
				Title = "导出订单录入",
				Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
				FileName = "订单录入_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
			};
			if (dialog.ShowDialog(Window.GetWindow(this)) != true)
			{
				return;
			}
			try
			{
				List<object[]> rows = new List<object[]>(list.Count);
				for (int i = 0; i < list.Count; i++)
				{
					OrderEntry orderEntry = list[i];
					// The element order must match Headers, which is written as the header row
					// above these values.
					rows.Add(new object[13]
					{
						(double)(i + 1),
						orderEntry.MaterialCode,
						orderEntry.QuoteCode,
						orderEntry.MaterialDesc,
						orderEntry.QuoteStartDate,
						orderEntry.Unit,
						orderEntry.Quantity,
						orderEntry.Price,
						orderEntry.Total,
						orderEntry.Applicant,
						orderEntry.Department,
						orderEntry.Remark,
						orderEntry.Remark2
					});
				}
				XlsxService.Write(dialog.FileName, "订单录入", Headers, rows);
				MessageBox.Show("已导出 " + list.Count + " 条记录到：\n" + dialog.FileName, "导出完成", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void Import_Click(object sender, RoutedEventArgs e)
		{
			ExcelImportWindow dialog = new ExcelImportWindow("导入订单录入", "订单录入", "订单录入导入模板.xlsx", Headers, ImportTip)
			{
				Owner = Window.GetWindow(this)
			};
			if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedFile))
			{
				return;
			}
			List<string[]> rows;
			string message;
			// Reading the file and writing to the database fail with separate messages, and
			// nothing is written when reading fails.
			try
			{
				rows = XlsxService.Read(dialog.SelectedFile);
			}
			catch (Exception ex)
			{
				MessageBox.Show("读取文件失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			try
			{
				message = ImportRows(rows);
			}
			catch (Exception ex)
			{
				MessageBox.Show("写入数据库失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			// Clearing every filter and reloading brings the newly imported rows into view.
			Reset_Click(sender, e);
			MessageBox.Show(message, "导入结果", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		private static string ImportRows(List<string[]> rows)
		{
			// Row 1 is the header, so at least two rows are needed before there is any data.
			if (rows.Count < 2)
			{
				return "文件里没有数据行。\n\n第 1 行应为表头，从第 2 行起是订单数据。";
			}
			// Columns are found by header text in any order, ignoring case. The serial number
			// column is never read.
			Dictionary<string, int> columns = MapColumns(rows[0]);
			foreach (string header in RequiredHeaders)
			{
				if (!columns.ContainsKey(header))
				{
					return "表头缺少「" + header + "」列。\n\n需要的列（顺序不限）：\n" + string.Join("、", Headers);
				}
			}
			List<OrderEntry> list = new List<OrderEntry>();
			int skipped = 0;
			for (int i = 1; i < rows.Count; i++)
			{
				string[] row = rows[i];
				// Wholly blank rows are dropped silently. Rows that have data but no material code
				// are counted as skipped instead.
				if (IsBlank(row))
				{
					continue;
				}
				string materialCode = Cell(row, columns, "物料编码");
				if (string.IsNullOrEmpty(materialCode))
				{
					skipped++;
					continue;
				}
				double quantity = Number(row, columns, "采购数量");
				double price = Number(row, columns, "单价");
				double total = Number(row, columns, "总价");
				// Only an empty total cell is computed, rounded to 2 decimals (4 × 2.5 gives 10).
				// A written 0, or text that fails to parse, stays 0.
				if (Cell(row, columns, "总价") == null)
				{
					total = Math.Round(quantity * price, 2);
				}
				list.Add(new OrderEntry
				{
					MaterialCode = materialCode,
					QuoteCode = Cell(row, columns, "报价书编码"),
					MaterialDesc = Cell(row, columns, "物料描述"),
					QuoteStartDate = DateText(Cell(row, columns, "报价开始时间")),
					Unit = Cell(row, columns, "计量单位"),
					Quantity = quantity,
					Price = price,
					Total = total,
					Applicant = Cell(row, columns, "计划申报人"),
					Department = Cell(row, columns, "计划申报部门"),
					Remark = Cell(row, columns, "备注1"),
					Remark2 = Cell(row, columns, "备注2")
				});
			}
			// All accepted rows go in through one InsertMany call, and the call is skipped when
			// there are none.
			if (list.Count > 0)
			{
				OrderEntryService.InsertMany(list);
			}
			string message = "成功导入 " + list.Count + " 条记录。";
			if (skipped > 0)
			{
				message = message + "\n跳过 " + skipped + " 行：物料编码为空。";
			}
			return message;
		}

		private static Dictionary<string, int> MapColumns(string[] headerRow)
		{
			// Blank header cells are ignored, and for a repeated header the leftmost column wins.
			Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < headerRow.Length; i++)
			{
				string header = (headerRow[i] ?? string.Empty).Trim();
				if (header.Length > 0 && !columns.ContainsKey(header))
				{
					columns[header] = i;
				}
			}
			return columns;
		}

		private static string Cell(string[] row, Dictionary<string, int> columns, string header)
		{
			// A missing column, a short row and a blank cell all read as null.
			if (row == null || !columns.TryGetValue(header, out var value) || value >= row.Length)
			{
				return null;
			}
			string text = (row[value] ?? string.Empty).Trim();
			if (text.Length == 0)
			{
				return null;
			}
			return text;
		}

		private static double Number(string[] row, Dictionary<string, int> columns, string header)
		{
			string text = Cell(row, columns, header);
			if (text == null)
			{
				return 0.0;
			}
			// Empty, unparseable, zero and negative values all come out as 0.
			double result;
			// 不变区域不认千分位，逗号交给本机区域：逗号作小数点的机器上 "12,5" 读作 12.5
			return (!double.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && !double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out result)) ? 0.0 : ((result > 0.0) ? result : 0.0);
		}

		private static string DateText(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			// The current culture is tried before the invariant one, and any parsed date is stored
			// as yyyy-MM-dd.
			if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var result) || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
			{
				return result.ToString("yyyy-MM-dd");
			}
			// Plain numbers are taken as OLE Automation date serials. Serials out of range throw
			// ArgumentException and fall through to the raw text.
			if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var serial) && serial > 0.0)
			{
				try
				{
					return DateTime.FromOADate(serial).ToString("yyyy-MM-dd");
				}
				catch (ArgumentException)
				{
				}
			}
			return text;
		}

		private static bool IsBlank(string[] row)
		{
			if (row == null)
			{
				return true;
			}
			foreach (string value in row)
			{
				if (!string.IsNullOrWhiteSpace(value))
				{
					return false;
				}
			}
			return true;
		}

		private bool ShowEditor(OrderEntry entry, bool isNew)
		{
			return new OrderEntryEditWindow(entry, isNew)
			{
				Owner = Window.GetWindow(this)
			}.ShowDialog().GetValueOrDefault();
		}

		private void Warn(string message)
		{
			MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
		{
			string sortMemberPath = e.Column.SortMemberPath;
			if (string.IsNullOrEmpty(sortMemberPath))
			{
				return;
			}
			// Marking the event handled stops the DataGrid from sorting its own view. The list
			// itself is sorted and renumbered below.
			e.Handled = true;
			// Ascending flips to descending, and an unsorted or descending column becomes
			// ascending.
			ListSortDirection direction = ((e.Column.SortDirection == ListSortDirection.Ascending) ? ListSortDirection.Descending : ListSortDirection.Ascending);
			foreach (DataGridColumn column in Grid.Columns)
			{
				column.SortDirection = null;
			}
			e.Column.SortDirection = direction;
			int sign = (direction == ListSortDirection.Ascending) ? 1 : (-1);
			_rows.Sort((OrderEntry a, OrderEntry b) => sign * CompareRows(a, b, sortMemberPath));
			for (int i = 0; i < _rows.Count; i++)
			{
				_rows[i].Index = i + 1;
			}
			// A List raises no change notifications, so the grid has to be refreshed to show the
			// new order.
			Grid.Items.Refresh();
		}

		private static int CompareRows(OrderEntry a, OrderEntry b, string path)
		{
			// An unknown property name makes every pair compare equal.
			PropertyInfo property = typeof(OrderEntry).GetProperty(path);
			if (property == null)
			{
				return 0;
			}
			object left = property.GetValue(a);
			object right = property.GetValue(b);
			if (left is string)
			{
				return string.Compare((string)left, (string)right, StringComparison.CurrentCulture);
			}
			// Numeric properties compare by value as double, so 10 sorts after 9 rather than by
			// its text.
			if (left is byte || left is sbyte || left is short || left is ushort || left is int || left is uint || left is long || left is ulong || left is float || left is double || left is decimal)
			{
				return Convert.ToDouble(left).CompareTo(Convert.ToDouble(right));
			}
			// Everything else, including nulls, compares by its text, and Convert.ToString turns
			// null into an empty string.
			return string.Compare(Convert.ToString(left), Convert.ToString(right), StringComparison.CurrentCulture);
		}
	}
}
