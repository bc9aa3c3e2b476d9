/*
 * Edits one money document of the kind in Kind, using MoneyDoc's helpers to decide which panels
 * and columns show and what the labels read. The current MoneyDocument is kept in _doc for the
 * life of the view: Show loads it onto the screen, the pickers write party data straight into it,
 * and Collect copies the remaining screen fields back before Save or Print. Lines live in _lines,
 * the grid's source, and each line's property changes recompute the total. CreatePrintData turns a
 * document into PrintData for PrintPreviewWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Helpers;
using AltaVo.Models;
using AltaVo.Models.Printing;
using AltaVo.Services;
using AltaVo.Views.Accounts;
using AltaVo.Views.Employees;
using AltaVo.Views.IncomeExpenses;
using AltaVo.Views.Shared;
using AltaVo.Views.Units;

namespace AltaVo.Views.Money
{
    /// <summary>资金单据录入：收款单 / 付款单 / 收入单 / 支出单 / 转账单 共用一个视图，按 Kind 显示往来单位、
    /// 收支项目、转入账户、优惠等字段。单据体每行「账户 + 金额 + 备注」，由「增行」依次弹出选择窗口填好。</summary>
    public partial class MoneyDocEntryView : UserControl
    {
        /// <summary>单据类型：菜单用对象初始值设定（构造时还没有），修改时由 LoadDocument 取单据自己的类型。</summary>
        public MoneyDocKind Kind { get; set; }

        /// <summary>当前单据；Id 为 0 表示还没保存（保存后 Insert 写回 Id，再保存就是修改）。</summary>
        private MoneyDocument _doc;
        /// <summary>
        /// The grid's rows; Show adds the document's own MoneyItem objects, so grid edits change
        /// them directly, and Collect later copies this list into _doc.Items.
        /// </summary>
        private readonly ObservableCollection<MoneyItem> _lines = new ObservableCollection<MoneyItem>();

        public MoneyDocEntryView()
        {
            InitializeComponent();
            Grid.ItemsSource = _lines;
            // 切换选项卡也会再触发 Loaded：只有还没有单据时才开新单
            Loaded += (s, e) =>
            {
                if (_doc == null) NewDocument();
            };
        }

        /// <summary>开一张同类型的新单。</summary>
        private void NewDocument()
        {
            // Id stays 0, so the first Save inserts; the code is fetched from MoneyDocService when
            // the blank document opens.
            Show(new MoneyDocument
            {
                Kind = Kind, Code = MoneyDocService.NextCode(Kind),
                Date = DateTime.Today.ToString("yyyy-MM-dd"), Items = new List<MoneyItem>()
            });
        }

        /// <summary>打开一张已保存的单据（单据查询中心「修改」）。</summary>
        public void LoadDocument(MoneyDocument doc)
        {
            // Kind is set before Show because Show lays out panels and columns from Kind, not from
            // the document.
            Kind = doc.Kind;
            Show(doc);
        }

        /// <summary>按类型排布画面并填入单据。</summary>
        private void Show(MoneyDocument doc)
        {
            _doc = doc;
            PartyPanel.Visibility = MoneyDoc.HasParty(Kind) ? Visibility.Visible : Visibility.Collapsed;
            PartyLabel.Text = MoneyDoc.PartyFieldName(Kind) + "：";
            DiscountPanel.Visibility = MoneyDoc.HasDiscount(Kind) ? Visibility.Visible : Visibility.Collapsed;
            ProjectColumn.Visibility = MoneyDoc.HasProject(Kind) ? Visibility.Visible : Visibility.Collapsed;
            ToAccountColumn.Visibility = MoneyDoc.HasToAccount(Kind) ? Visibility.Visible : Visibility.Collapsed;
            AccountColumn.Header = MoneyDoc.AccountFieldName(Kind);

            CodeBox.Text = doc.Code;
            // An empty or unparseable date string falls back to today.
            DateBox.SelectedDate = DateTime.TryParse(doc.Date, out DateTime date) ? date : DateTime.Today;
            PartyBox.Text = doc.CustomerName;
            HandlerBox.Text = doc.Handler;
            RemarkBox.Text = doc.Remark;
            // A zero discount shows as an empty box; Collect reads an empty box back as 0.
            DiscountBox.Text = doc.Discount == 0 ? string.Empty : doc.Discount.ToString();
            _lines.Clear();
            // Lines go through AddLine so each gets a RowNo and a change handler.
            foreach (MoneyItem item in doc.Items) AddLine(item);
            UpdateTotal();
        }

        private void AddLine(MoneyItem item)
        {
            // Numbering follows position: appending to 3 lines gives RowNo 4.
            item.RowNo = _lines.Count + 1;
            // Any property change on the line, such as an Amount typed in the grid, refreshes the
            // total.
            item.PropertyChanged += (s, e) => UpdateTotal();
            _lines.Add(item);
        }

        private void UpdateTotal()
        {
            double discount = 0;
            // The discount box only counts for kinds that have a discount, and text that fails to
            // parse counts as 0.
            if (MoneyDoc.HasDiscount(Kind)) double.TryParse(DiscountBox.Text, out discount);
            // Example: lines of 100 and 50.5 with a discount of 10 give 140.5, shown as 140.50
            // after the label from PaidFieldName.
            TotalText.Text = MoneyDoc.PaidFieldName(Kind) + "：" + Math.Round(_lines.Sum(i => i.Amount) - discount, 2).ToString("N2");
        }

        private void Discount_TextChanged(object sender, TextChangedEventArgs e) => UpdateTotal();

        // ==================== 表头 ====================

        private void PickParty_Click(object sender, RoutedEventArgs e)
        {
            // The picker lists units of the type MoneyDoc.PartyUnitType gives for this kind.
            var picker = new UnitPickerWindow { Owner = Window.GetWindow(this), UnitType = MoneyDoc.PartyUnitType(Kind) };
            if (picker.ShowDialog() != true) return;
            // The party id and name go into _doc right away; Collect does not read them from the
            // screen, it only checks that CustomerId is set.
            _doc.CustomerId = picker.SelectedUnit.Id;
            _doc.CustomerName = PartyBox.Text = picker.SelectedUnit.Name;
        }

        private void PickHandler_Click(object sender, RoutedEventArgs e)
        {
            var picker = new EmployeePickerWindow { Owner = Window.GetWindow(this) };
            // Only the employee's name is kept, as text in HandlerBox.
            if (picker.ShowDialog() == true) HandlerBox.Text = picker.SelectedEmployee.Name;
        }

        // ==================== 单据体 ====================

        /// <summary>增行：依次选收支项目（收入/支出单）、账户、转入账户（转账单），金额和备注在表格里填。</summary>
        private void AddLine_Click(object sender, RoutedEventArgs e)
        {
            // The item is added only after every picker has returned a choice; cancelling any of
            // them, or picking the same account twice for a transfer, drops it.
            var item = new MoneyItem();
            if (MoneyDoc.HasProject(Kind))
            {
                // Income documents ask for an income item, every other kind with projects for an
                // expense item.
                var picker = new IncomeExpensePickerWindow
                {
                    Owner = Window.GetWindow(this), Direction = Kind == MoneyDocKind.Income ? "收入" : "支出"
                };
                if (picker.ShowDialog() != true) return;
                item.ProjectName = picker.SelectedItem.Name;
            }
            Account account = PickAccount(MoneyDoc.AccountFieldName(Kind));
            if (account == null) return;
            item.AccountId = account.Id;
            item.AccountCode = account.Code;
            item.AccountName = account.Name;
            if (MoneyDoc.HasToAccount(Kind))
            {
                Account to = PickAccount("转入账户");
                if (to == null) return;
                if (to.Id == account.Id) { Warn("转出账户和转入账户不能相同。"); return; }
                item.ToAccountId = to.Id;
                item.ToAccountCode = to.Code;
                item.ToAccountName = to.Name;
            }
            AddLine(item);
            Grid.SelectedItem = item;
        }

        private Account PickAccount(string fieldName)
        {
            // The window title names the field being chosen, so the same picker serves both
            // account steps.
            var picker = new AccountPickerWindow { Owner = Window.GetWindow(this), Title = "选择" + fieldName };
            return picker.ShowDialog() == true ? picker.SelectedAccount : null;
        }

        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            if (Grid.SelectedItem is not MoneyItem item) { Warn("请先选中要删除的行。"); return; }
            _lines.Remove(item);
            // Remaining rows are renumbered from 1, e.g. removing row 2 of 3 turns old row 3 into
            // row 2.
            for (int i = 0; i < _lines.Count; i++) _lines[i].RowNo = i + 1;
            UpdateTotal();
        }

        // ==================== 保存 / 删除 / 打印 ====================

        /// <summary>把画面内容写回当前单据；输入不全时提示并返回 null。</summary>
        private MoneyDocument Collect()
        {
            // Commits any cell still being edited so its value reaches the MoneyItem before the
            // checks and copy below.
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
            string docType = MoneyDoc.DocTypeOf(Kind);
            // Kinds with a party need one picked, and the party picker is the only place here that
            // sets CustomerId.
            if (MoneyDoc.HasParty(Kind) && _doc.CustomerId == null) { Warn("请先选择" + MoneyDoc.PartyFieldName(Kind) + "。"); return null; }
            if (_lines.Count == 0) { Warn("请先点「增行」录入" + docType + "的明细。"); return null; }
            double discount = 0;
            // An empty discount box is accepted as 0; any other text must parse as a number.
            if (MoneyDoc.HasDiscount(Kind) && DiscountBox.Text.Trim().Length > 0 && !double.TryParse(DiscountBox.Text, out discount))
            {
                Warn("优惠金额请输入数字。");
                return null;
            }
            // Code, CustomerId and CustomerName are not touched here: the code stays as generated
            // or loaded, the party as set by the picker.
            _doc.Kind = Kind;
            _doc.Date = (DateBox.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            _doc.Handler = HandlerBox.Text.Trim();
            _doc.Remark = RemarkBox.Text.Trim();
            _doc.Discount = discount;
            _doc.Items = _lines.ToList();
            // SyncTotal runs only after Items and Discount are in place.
            _doc.SyncTotal();
            return _doc;
        }

        /// <summary>
        /// Starts a new document straight away; unsaved changes on the screen are dropped without a
        /// prompt.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e) => NewDocument();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            MoneyDocument doc = Collect();
            if (doc == null) return;
            try
            {
                // Because _doc is kept after Insert, a second Save of the same document goes to
                // Update.
                if (doc.Id == 0) MoneyDocService.Insert(doc);
                else MoneyDocService.Update(doc);
            }
            catch (Exception ex)
            {
                // On failure _doc still holds the collected screen values, so the user can adjust
                // and save again.
                MessageBox.Show("保存失败：" + ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MessageBox.Show(MoneyDoc.DocTypeOf(Kind) + "「" + doc.Code + "」已保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // A document never saved has Id 0 and nothing to delete.
            if (_doc.Id == 0) { Warn("当前单据还没有保存。"); return; }
            if (MessageBox.Show("确定要删除" + MoneyDoc.DocTypeOf(Kind) + "「" + _doc.Code + "」吗？", "删除确认",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            try { MoneyDocService.Delete(_doc.Id); }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // After deletion the tab holding this view is closed instead of opening a new
            // document.
            UIHelper.RequestCloseCurrentTab();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Printing runs the same checks as saving and writes the screen into _doc, but makes
            // no MoneyDocService call, so unsaved changes can be printed.
            MoneyDocument doc = Collect();
            if (doc == null) return;
            new PrintPreviewWindow(CreatePrintData(doc)) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>单据的打印数据（字段键、列键同 PrintSampleData；金额按不变区域性 0.00 书写）。</summary>
        public PrintData CreatePrintData(MoneyDocument doc)
        {
            if (doc == null) return null;
            // The template key joins the prefix with the enum name, e.g. Money.Income for an
            // income document.
            string docKey = "Money." + doc.Kind;
            var data = new PrintData { DocKey = docKey, Title = PrintTemplateService.DocTypeNameOf(docKey) };
            data.Header.Add(new PrintField { Key = "DocCode", Label = "单据编号", Value = doc.Code });
            data.Header.Add(new PrintField { Key = "DocDate", Label = "单据日期", Value = doc.Date });
            // The party field is added only for kinds that have one; the other header fields are
            // always present.
            if (MoneyDoc.HasParty(doc.Kind))
                data.Header.Add(new PrintField { Key = "Party", Label = MoneyDoc.PartyFieldName(doc.Kind), Value = doc.CustomerName });
            data.Header.Add(new PrintField { Key = "Handler", Label = "经手人", Value = doc.Handler });
            data.Header.Add(new PrintField { Key = "Remark", Label = "备注", Value = doc.Remark });

            // Column headers come from the default template for this key, while every row below
            // carries values for all item keys whichever columns the template uses.
            foreach (PrintColumnSetting setting in PrintTemplateService.GetDefault(docKey).Columns)
                data.Columns.Add(new PrintColumnData { Key = setting.Key, Header = PrintTemplateService.ColumnHeaderOf(setting.Key) });
            for (int i = 0; i < doc.Items.Count; i++)
            {
                MoneyItem item = doc.Items[i];
                data.Rows.Add(new Dictionary<string, string>
                {
                    { "No", (i + 1).ToString() },
                    { "ProjectName", item.ProjectName },
                    { "AccountCode", item.AccountCode },
                    { "AccountName", item.AccountName },
                    { "FromAccount", item.AccountName },
                    { "ToAccount", item.ToAccountName },
                    { "Amount", Money(item.Amount) },
                    { "ItemRemark", item.Remark }
                });
            }
            // The amount total uses doc.TotalAmount rather than a sum of the rows built here.
            data.Totals.Add(new PrintField { Key = "Amount", Value = Money(doc.TotalAmount) });

            // Discount appears only for kinds that have one; paid amount and handler close every
            // footer.
            if (MoneyDoc.HasDiscount(doc.Kind))
                data.Footer.Add(new PrintField { Key = "Discount", Label = "优惠金额", Value = Money(doc.Discount) });
            data.Footer.Add(new PrintField { Key = "Paid", Label = MoneyDoc.PaidFieldName(doc.Kind), Value = Money(doc.PaidAmount) });
            data.Footer.Add(new PrintField { Key = "Handler", Label = "经手人", Value = doc.Handler });
            return data;
        }

        /// <summary>
        /// Invariant two-decimal text without grouping: 1234.5 becomes 1234.50, unlike the N2 total
        /// on screen.
        /// </summary>
        private static string Money(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        private void Warn(string message) =>
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
