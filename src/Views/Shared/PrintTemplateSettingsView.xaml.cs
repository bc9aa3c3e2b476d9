/*
 * Provides the editor for print templates: picking a document type fills the style list, picking a
 * style loads that stored template into text boxes, check boxes, paper controls and two grids, and
 * each edit rebuilds a template from those controls to drive a debounced live preview and a
 * column-width summary. Two flags gate the event handlers: _loading silences change handlers while
 * controls are filled from code, and _styleLoading silences the style combo while its list is
 * replaced. A document switch can carry a style to select through _pendingStyle, which the
 * document combo handler consumes once. Creating, renaming, deleting, resetting, importing and
 * saving styles go through PrintTemplateService and, on success, reload the form from storage and
 * set Saved.
 */
using AltaVo.Models.Printing;
using AltaVo.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace AltaVo.Views.Shared
{
    /// <summary>
    /// 打印模板设置界面：选单据 → 选样式 → 调整表头 / 列 → 实时预览。
    /// </summary>
    public partial class PrintTemplateSettingsView : System.Windows.Controls.UserControl
    {
        // 设置项与单据 Key 逐一对应（与 PrintTemplateService.DocKeys 同序）。
        private readonly string[] _docKeys = PrintTemplateService.DocKeys;

        /// <summary>
        /// Editable backing rows for the header and column grids; Collect reads them in list order,
        /// so reordering them reorders the printed template.
        /// </summary>
        private readonly List<PrintHeaderRow> _headerRows = new List<PrintHeaderRow>();
        private readonly List<PrintColumnRow> _columnRows = new List<PrintColumnRow>();
        /// <summary>
        /// Debounce timer for the preview: each edit stops and restarts it, so the preview is
        /// rebuilt only after 200 ms pass with no further edit.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer();

        /// <summary>
        /// Last template loaded from storage; Collect takes DocKey from it and falls back to its
        /// values when a numeric box cannot be parsed. It stays null until the first load, which
        /// UpdateSummary checks for.
        /// </summary>
        private PrintTemplate _template;
        /// <summary>
        /// Sample data for the current document type, used both for preview rendering and for
        /// header field labels.
        /// </summary>
        private PrintData _previewData;
        private string _styleName = PrintTemplateService.DefaultStyleName; // 当前正在编辑的样式名称
        private string _pendingStyle;   // 切换单据时想定位到的样式名称
        /// <summary>
        /// Starts true so change events raised while the view is being built are ignored;
        /// LoadTemplateInto also sets it while it fills the controls.
        /// </summary>
        private bool _loading = true;
        private bool _styleLoading;     // 正在刷新样式下拉框（抑制其 SelectionChanged）

        /// <summary>本次是否改过打印模板（保存或恢复默认）。</summary>
        public bool Saved { get; private set; }

        #region 构造

        public PrintTemplateSettingsView()
        {
            InitializeComponent();

            _timer.Interval = TimeSpan.FromMilliseconds(200);
            // The tick stops the timer first, so each restart yields exactly one preview rebuild.
            _timer.Tick += delegate { _timer.Stop(); RefreshPreview(); };

            var names = new List<string>();
            // The names list is index-aligned with _docKeys; CurrentDocKey maps the combo's
            // selected index straight back into _docKeys.
            foreach (string key in _docKeys) names.Add(PrintTemplateService.DocTypeNameOf(key));
            DocCombo.ItemsSource = names;

            // Cleared before the first selection so that DocCombo_SelectionChanged is allowed to
            // run LoadDoc for the first document.
            _loading = false;
            DocCombo.SelectedIndex = 0;
        }

        /// <summary>指定单据与样式打开。单据名允许为空。</summary>
        public PrintTemplateSettingsView(string docKey, string styleName) : this()
        {
            // A null, empty or unknown key gives -1, leaving the first document already loaded by
            // the parameterless constructor and ignoring styleName.
            int index = string.IsNullOrEmpty(docKey) ? -1 : Array.IndexOf(_docKeys, docKey);
            if (index < 0) return;

            // Setting SelectedIndex to its current value raises no SelectionChanged, so the
            // requested style has to be loaded directly here.
            if (DocCombo.SelectedIndex == index)
            {
                LoadDoc(styleName);
                return;
            }

            // Handed to DocCombo_SelectionChanged, which is raised by the next line and loads the
            // document with this style.
            _pendingStyle = styleName;
            DocCombo.SelectedIndex = index;
        }
        #endregion

        #region 加载

        /// <summary>
        /// Falls back to the first key when nothing is selected, so callers always get a valid key.
        /// </summary>
        private string CurrentDocKey => DocCombo.SelectedIndex < 0 ? _docKeys[0] : _docKeys[DocCombo.SelectedIndex];

        /// <summary>切换单据。</summary>
        private void DocCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || DocCombo.SelectedIndex < 0) return;

            string style = _pendingStyle;
            // Cleared at once so later manual document switches use the stored selected style
            // instead of a stale request.
            _pendingStyle = null;
            LoadDoc(style);
        }

        /// <summary>切换样式：点样式下拉框时加载对应样式。</summary>
        private void StyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made by LoadDoc while it swaps the combo's items, and clearing of
            // the selection.
            if (_loading || _styleLoading || StyleCombo.SelectedIndex < 0) return;

            string style = StyleCombo.SelectedItem as string;
            // Reselecting the style already being edited does nothing, so the form is not reloaded
            // and edits in progress stay.
            if (string.IsNullOrEmpty(style) || string.Equals(style, _styleName, StringComparison.Ordinal)) return;

            _styleName = style;
            // Recorded so that LoadDoc, which falls back to GetSelectedStyle when no preferred
            // style is given, returns to this style later.
            PrintTemplateService.SetSelectedStyle(CurrentDocKey, style);
            LoadTemplateInto(CurrentDocKey, style);
        }

        /// <summary>
        /// 切换纸张预设：非「自定义」预设把宽高写进输入框并锁定；
        /// 选「自定义」时解锁，让用户按成品图上的实测值手输。
        /// </summary>
        private void PaperCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;

            // Presets are applied only on user changes; during LoadTemplateInto this handler
            // returns early and the sizes come from PaperBaseSizeMm.
            ApplyPaperPreset();
            UpdateSummary();

            _timer.Stop();
            _timer.Start();
        }

        private void ApplyPaperPreset()
        {
            string size = PaperCombo.SelectedItem as string;
            // The custom preset is matched by exact ordinal text; any other selection, including
            // none, locks both size boxes.
            bool custom = string.Equals(size, PrintTemplateService.CustomPaperSize, StringComparison.Ordinal);

            PaperWidthBox.IsReadOnly = !custom;
            PaperHeightBox.IsReadOnly = !custom;
            if (custom) return; // 自定义：保留用户现有尺寸，不覆盖输入框

            // When the preset is unknown to the service the boxes keep their previous text, though
            // they stay locked.
            if (PrintTemplateService.TryGetPresetSize(size, out double width, out double height))
            {
                // "0.#" keeps at most one decimal, e.g. 210 shows as "210" and 148.5 as "148.5".
                PaperWidthBox.Text = width.ToString("0.#");
                PaperHeightBox.Text = height.ToString("0.#");
            }
        }

        /// <param name="preferredStyle">优先选中的样式名称；为空或该样式不存在则选默认样式。</param>
        private void LoadDoc(string preferredStyle)
        {
            string docKey = CurrentDocKey;

            List<string> styles = PrintTemplateService.GetStyleNames(docKey);
            // A preferred style is used only if it exists for this document; for example after a
            // delete LoadDoc(null) falls back to the stored selected style.
            _styleName = !string.IsNullOrEmpty(preferredStyle) && styles.Contains(preferredStyle)
                ? preferredStyle
                : PrintTemplateService.GetSelectedStyle(docKey);

            // Guards the style combo while its items and selection are set from code, so its
            // handler neither reloads nor records the choice through SetSelectedStyle.
            _styleLoading = true;
            StyleCombo.ItemsSource = styles;
            StyleCombo.SelectedItem = _styleName;
            _styleLoading = false;

            // Loads from storage, so any unsaved edits in the form are replaced by the stored
            // template.
            LoadTemplateInto(docKey, _styleName);
        }

        private void LoadTemplateInto(string docKey, string styleName)
        {
            // Suppresses Setting_Changed, PaperCombo_SelectionChanged and the grid handlers while
            // each control below is set, until the flag is cleared once filling is done.
            _loading = true;

            _template = PrintTemplateService.Load(docKey, styleName);
            // Must be set before the header rows are built, because DefaultFieldName reads its
            // header labels.
            _previewData = PrintSampleData.Create(docKey);

            TitleBox.Text = _template.Title;
            TitleSizeBox.Text = _template.TitleFontSize.ToString("0.#");
            FontSizeBox.Text = _template.FontSize.ToString("0.#");
            CompanyCheck.IsChecked = _template.ShowCompany;

            TotalCheck.IsChecked = _template.Footer.ShowTotal;
            AmountWordsCheck.IsChecked = _template.Footer.ShowAmountInWords;
            HandlerCheck.IsChecked = _template.Footer.ShowHandler;
            PaidCheck.IsChecked = _template.Footer.ShowPaid;
            AccountCheck.IsChecked = _template.Footer.ShowAccount;
            DiscountCheck.IsChecked = _template.Footer.ShowDiscount;
            DocReceivableCheck.IsChecked = _template.Footer.ShowDocumentReceivable;
            TotalReceivableCheck.IsChecked = _template.Footer.ShowTotalReceivable;
            SignatureCheck.IsChecked = _template.Footer.ShowSignature;
            PrintDateCheck.IsChecked = _template.Footer.ShowPrintDate;
            FooterBox.Text = _template.Footer.CustomText;

            // 已付款 / 账户 / 签字行只属于往来单据，其余单据没有这些字段，隐藏避免误导。
            bool supplier = _template.DocKey == "Sales.Purchase" || _template.DocKey == "Sales.PurchaseReturn";
            // Purchase and purchase-return count as supplier documents, sale and sale-return as
            // customer documents; together they are the partner documents.
            bool partner = supplier || _template.DocKey == "Sales.Sale" || _template.DocKey == "Sales.SaleReturn";
            Visibility partnerVisibility = partner ? Visibility.Visible : Visibility.Collapsed;
            PaidCheck.Visibility = partnerVisibility;
            AccountCheck.Visibility = partnerVisibility;
            SignatureCheck.Visibility = partnerVisibility;
            DocReceivableCheck.Visibility = partnerVisibility;
            TotalReceivableCheck.Visibility = partnerVisibility;
            // Discount also applies to receipt and payment documents, which otherwise hide every
            // partner-only option.
            bool needsDiscount = partner || _template.DocKey == "Money.Receipt" || _template.DocKey == "Money.Payment";
            DiscountCheck.Visibility = needsDiscount ? Visibility.Visible : Visibility.Collapsed;
            // Labels are rewritten only for partner documents; for the rest these boxes are
            // collapsed anyway.
            if (partner)
            {
                PaidCheck.Content = supplier ? "打印付款金额" : "打印收款金额";
                AccountCheck.Content = supplier ? "打印付款账户" : "打印收款账户";
                SignatureCheck.Content = supplier ? "打印供应商签字" : "打印客户签字";
                DocReceivableCheck.Content = supplier ? "打印本单应付" : "打印本单应收";
                TotalReceivableCheck.Content = supplier ? "打印累计应付" : "打印累计应收";
            }

            PaperCombo.SelectedItem = _template.Paper.Size;
            PortraitRadio.IsChecked = !_template.Paper.Landscape;
            LandscapeRadio.IsChecked = _template.Paper.Landscape;

            // 宽高显示"纸张基准方向"下的短边 × 长边；横向打印时系统会把页面转 90°。
            PrintTemplateService.PaperBaseSizeMm(_template, out double paperWidth, out double paperHeight);
            // The boxes show the size from PaperBaseSizeMm, not the template's stored Width and
            // Height directly.
            PaperWidthBox.Text = paperWidth.ToString("0.#");
            PaperHeightBox.Text = paperHeight.ToString("0.#");
            bool customPaper = string.Equals(_template.Paper.Size, PrintTemplateService.CustomPaperSize, StringComparison.Ordinal);
            // Same lock rule as ApplyPaperPreset, applied here because that method does not run
            // while _loading is set.
            PaperWidthBox.IsReadOnly = !customPaper;
            PaperHeightBox.IsReadOnly = !customPaper;

            MarginTopBox.Text = _template.Paper.MarginTop.ToString("0.#");
            MarginBottomBox.Text = _template.Paper.MarginBottom.ToString("0.#");
            MarginLeftBox.Text = _template.Paper.MarginLeft.ToString("0.#");
            MarginRightBox.Text = _template.Paper.MarginRight.ToString("0.#");

            // Header rows keep the template's order; Name is the sample label for the key, or the
            // key itself when there is none.
            _headerRows.Clear();
            foreach (PrintFieldSetting field in _template.Header)
                _headerRows.Add(new PrintHeaderRow
                {
                    Key = field.Key,
                    Name = DefaultFieldName(field.Key),
                    Visible = field.Visible,
                    DisplayName = field.DisplayName
                });
            // Resetting ItemsSource to null first makes the grid re-read the same List, which
            // raises no change notifications of its own.
            HeaderGrid.ItemsSource = null;
            HeaderGrid.ItemsSource = _headerRows;

            _columnRows.Clear();
            foreach (PrintColumnSetting column in _template.Columns)
            {
                _columnRows.Add(new PrintColumnRow
                {
                    Key = column.Key,
                    Name = PrintTemplateService.ColumnHeaderOf(column.Key),
                    Visible = column.Visible,
                    Header = column.Header,
                    Width = column.Width,
                    WidthText = column.Width.ToString("0.#"),
                    AlignText = AlignTextOf(column.Align)
                });
            }
            ColumnGrid.ItemsSource = null;
            ColumnGrid.ItemsSource = _columnRows;

            _loading = false;
            // Both run at once here rather than through the timer, so a newly loaded style is
            // previewed without delay.
            UpdateSummary();
            RefreshPreview();
            HintText.Text = "正在设置「" + PrintTemplateService.DocTypeNameOf(docKey) + "」的样式「" + styleName + "」。";
        }

        /// <summary>
        /// Returns the sample header's label for the key; with no sample data, no matching field,
        /// or an empty label it returns the key unchanged.
        /// </summary>
        private string DefaultFieldName(string key)
        {
            if (_previewData != null && _previewData.Header != null)
            {
                PrintField field = _previewData.Header.Find(item => item.Key == key);
                if (field != null && !string.IsNullOrEmpty(field.Label)) return field.Label;
            }
            return key;
        }
        #endregion

        #region 编辑

        /// <summary>
        /// Shared change handler for the form's inputs: refreshes the width summary immediately and
        /// restarts the preview debounce.
        /// </summary>
        private void Setting_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            UpdateSummary();
            _timer.Stop();
            _timer.Start();
        }

        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (_loading) return;
            // CellEditEnding is raised before the edited value reaches the row object, so the work
            // is queued at Background priority to run after the commit and read the new value.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateSummary();
                _timer.Stop();
                _timer.Start();
            }), DispatcherPriority.Background);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(sender, -1);
        private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(sender, 1);

        private void Move(object sender, int offset)
        {
            if (_loading) return;

            // Commits any cell or row still being edited in either grid, so a typed value is
            // written to its row before the list is reordered and rebound.
            HeaderGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            HeaderGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ColumnGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ColumnGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // The button's Tag carries its row; header and column rows are checked separately and
            // only the grid that owns the row is rebound.
            if ((sender as FrameworkElement)?.Tag is PrintHeaderRow headerRow)
            {
                MoveIn(_headerRows, headerRow, offset);
                HeaderGrid.ItemsSource = null;
                HeaderGrid.ItemsSource = _headerRows;
            }
            if ((sender as FrameworkElement)?.Tag is PrintColumnRow columnRow)
            {
                MoveIn(_columnRows, columnRow, offset);
                ColumnGrid.ItemsSource = null;
                ColumnGrid.ItemsSource = _columnRows;
            }

            _timer.Stop();
            _timer.Start();
        }

        /// <summary>
        /// Moves an item by offset within the list; an item not in the list or a target outside it
        /// does nothing. With three items, moving the first up gives target -1 and no change, while
        /// moving it down removes it and reinserts it at index 1.
        /// </summary>
        private static void MoveIn<T>(List<T> list, T item, int offset)
        {
            int index = list.IndexOf(item);
            int target = index + offset;
            if (index < 0 || target < 0 || target >= list.Count) return;
            list.RemoveAt(index);
            list.Insert(target, item);
        }

        /// <summary>新建样式：以当前编辑中的排版为起点另存一套新样式。</summary>
        private void NewStyle_Click(object sender, RoutedEventArgs e)
        {
            string docKey = CurrentDocKey;

            // The suggested name lets the user confirm with Enter; Owner keeps the dialog above
            // the hosting window.
            var input = new TextInputWindow("新建样式", "样式名称", SuggestStyleName(docKey)) { Owner = Window.GetWindow(this) };
            if (input.ShowDialog() != true) return;

            // The name is normalized before the existence check, so the check and the later save
            // use the same form of the name.
            string name = PrintTemplateService.NormalizeStyleName(input.TextValue);
            if (PrintTemplateService.StyleExists(docKey, name))
            {
                System.Windows.MessageBox.Show("已存在名为「" + name + "」的样式，请换一个名称。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // 立即落盘一份当前排版，否则刷新下拉框时列表里没有它，也不会被选中。
            PrintTemplate template = Collect();
            template.StyleName = name;
            PrintTemplateService.Save(template);
            Saved = true;

            // Reloads the document so the combo lists the new style and selects it; the previous
            // style keeps its stored layout.
            LoadDoc(name);
            HintText.Text = "已新建样式「" + name + "」。";
        }

        /// <summary>重命名当前样式。</summary>
        private void RenameStyle_Click(object sender, RoutedEventArgs e)
        {
            string docKey = CurrentDocKey;
            if (string.IsNullOrEmpty(_styleName)) return;

            var input = new TextInputWindow("重命名样式", "样式名称", _styleName) { Owner = Window.GetWindow(this) };
            if (input.ShowDialog() != true) return;

            string name = PrintTemplateService.NormalizeStyleName(input.TextValue);
            // An unchanged name after normalization is a no-op.
            if (string.Equals(name, _styleName, StringComparison.Ordinal)) return;

            if (PrintTemplateService.StyleExists(docKey, name))
            {
                System.Windows.MessageBox.Show("已存在名为「" + name + "」的样式，请换一个名称。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            PrintTemplateService.RenameStyle(docKey, _styleName, name);
            Saved = true;
            // Reloads from storage under the new name, so edits not yet saved are replaced by the
            // stored layout.
            LoadDoc(name);
            HintText.Text = "样式已重命名为「" + name + "」。";
        }

        /// <summary>删除当前样式（「基本样式」不可删，恢复默认即可）。</summary>
        private void DeleteStyle_Click(object sender, RoutedEventArgs e)
        {
            string docKey = CurrentDocKey;
            string name = _styleName;
            if (string.IsNullOrEmpty(name)) return;

            // The default style is compared by exact ordinal text and cannot be deleted; only
            // reset applies to it.
            if (string.Equals(name, PrintTemplateService.DefaultStyleName, StringComparison.Ordinal))
            {
                System.Windows.MessageBox.Show("「基本样式」不能删除，可用「恢复默认」重置其排版。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            if (System.Windows.MessageBox.Show("确定删除样式「" + name + "」吗？该样式下的打印设置将一并删除。",
                "删除样式", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
            {
                return;
            }

            PrintTemplateService.DeleteStyle(docKey, name);
            Saved = true;
            // The deleted name is no longer in the list, so LoadDoc falls back to the stored
            // selected style.
            LoadDoc(null);
            HintText.Text = "样式「" + name + "」已删除。";
        }

        /// <summary>为新样式建议一个未被占用的名称，便于直接回车确认。</summary>
        private static string SuggestStyleName(string docKey)
        {
            List<string> existing = PrintTemplateService.GetStyleNames(docKey);
            // Counts up from 2 until a name is free; the existing list is finite, so the loop
            // ends. With the default style and "样式2" present, it returns "样式3".
            for (int index = 2; ; index++)
            {
                string candidate = "样式" + index;
                if (!existing.Contains(candidate)) return candidate;
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            string docKey = CurrentDocKey;
            string styleName = _styleName;
            if (System.Windows.MessageBox.Show("确定要把样式「" + styleName + "」的打印模板恢复成默认吗？",
                "恢复默认", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
            {
                return;
            }

            // Resets the style being edited, then reloads it, so the form shows the default layout
            // under the same name.
            PrintTemplateService.ResetToDefault(docKey, styleName);
            Saved = true;
            LoadDoc(styleName);
            HintText.Text = "已恢复默认模板。";
        }

        /// <summary>把当前单据的所有打印样式导出为 .hytpl 文件。</summary>
        private void ExportStyle_Click(object sender, RoutedEventArgs e)
        {
            string docKey = CurrentDocKey;
            // The suggested file name joins the document type name, a fixed suffix and today's
            // date formatted as yyyyMMdd.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出打印样式",
                Filter = "打印样式文件 (*.hytpl)|*.hytpl",
                FileName = PrintTemplateService.DocTypeNameOf(docKey) + "打印样式_" + DateTime.Now.ToString("yyyyMMdd") + ".hytpl"
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                // On failure the message is shown and the hint and the Saved flag stay unchanged.
                PrintTemplateService.ExportStyleFile(docKey, dialog.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("导出失败：" + ex.Message, "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            HintText.Text = "已导出「" + PrintTemplateService.DocTypeNameOf(docKey) + "」的打印样式。";
            System.Windows.MessageBox.Show("打印样式已导出到：\n" + dialog.FileName
                + "\n\n可在另一台电脑的「打印模板设置」里点「导入样式」选择该文件。",
                "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>导入打印样式文件；同名样式询问是否覆盖本机。</summary>
        private void ImportStyle_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "导入打印样式",
                Filter = "打印样式文件 (*.hytpl)|*.hytpl|所有文件 (*.*)|*.*"
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            // A null package means the file could not be used; the service supplies the text shown
            // to the user.
            var package = PrintTemplateService.ReadStyleFile(dialog.FileName, out string error);
            if (package == null)
            {
                System.Windows.MessageBox.Show(error, "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            bool overwrite = false;
            // Conflicts are counted before importing so the user can choose: Cancel aborts, Yes
            // overwrites, No keeps local styles; with no conflicts overwrite stays false.
            int conflicts = PrintTemplateService.CountConflicts(package);
            if (conflicts > 0)
            {
                System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(
                    "本机已存在 " + conflicts + " 个同名样式。\n\n"
                    + "选「是」覆盖本机同名样式（适合从另一台电脑还原自己调好的排版）；\n"
                    + "选「否」保留本机样式，导入的样式自动改名（如「基本样式（导入）」）。",
                    "样式重名", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
                if (result == System.Windows.MessageBoxResult.Cancel) return;
                overwrite = result == System.Windows.MessageBoxResult.Yes;
            }

            List<string> imported = PrintTemplateService.ImportStyleFile(package, overwrite);
            // An empty result leaves the form and the Saved flag as they were.
            if (imported.Count == 0)
            {
                System.Windows.MessageBox.Show("没有导入任何样式。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            Saved = true;
            // Three cases: an unknown document keeps the current one and refreshes its list, the
            // current document reloads with the first imported style, and any other document is
            // switched to with that style pending.
            int docIndex = Array.IndexOf(_docKeys, package.DocKey);
            if (docIndex < 0)
            {
                LoadDoc(null); // 未知单据：留在当前单据，刷新样式列表
            }
            else if (DocCombo.SelectedIndex == docIndex)
            {
                LoadDoc(imported[0]); // 当前单据：直接选中导入的样式
            }
            else
            {
                // Consumed by DocCombo_SelectionChanged, which the next line raises, to select the
                // first imported style after the switch.
                _pendingStyle = imported[0];
                DocCombo.SelectedIndex = docIndex;
            }

            HintText.Text = "已从样式文件导入 " + imported.Count + " 套样式。";
            System.Windows.MessageBox.Show("已导入 " + imported.Count + " 套样式：" + string.Join("、", imported.ToArray())
                + "\n可在打印预览里切换使用。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Pending grid edits are committed first so Collect sees them.
            HeaderGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            HeaderGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ColumnGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ColumnGrid.CommitEdit(DataGridEditingUnit.Row, true);

            PrintTemplate template = Collect();
            PrintTemplateService.Save(template);
            Saved = true;
            // Reloads the saved style from storage so the form reflects exactly what was written.
            LoadDoc(template.StyleName);

            HintText.Text = "样式「" + template.StyleName + "」已保存，打印该单据时立即生效。";
            System.Windows.MessageBox.Show("打印样式已保存。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        #endregion

        #region 预览

        /// <summary>发现列宽合计超过页面可用宽度时提示，避免用户以为设置没生效。</summary>
        private void UpdateSummary()
        {
            // Can be reached before the named element is connected or before any template is
            // loaded; both cases skip the summary.
            if (ColumnSummary == null || _template == null) return;

            double used = 0;
            foreach (PrintColumnRow row in _columnRows)
                if (row.Visible) used += ParseDouble(row.WidthText, row.Width);

            // Collect is used so that unsaved paper size and margin edits are reflected. For
            // example, columns summing to 190 mm against 180 mm available mark the summary as
            // over.
            double available = PrintTemplateService.PrintableWidthMm(Collect());
            bool over = used > available;
            ColumnSummary.Text = "已选列宽合计 " + used.ToString("0.#") + " mm　/　可用宽度 " + available.ToString("0.#") + " mm"
                + (over ? "　（超出部分打印时按比例压缩）" : string.Empty);
            // Over-width turns the text red; otherwise it takes the SubTextBrush resource.
            ColumnSummary.Foreground = over
                ? new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35))
                : (Brush)FindResource("SubTextBrush");
        }

        private void RefreshPreview()
        {
            // Skips until sample data exists and the viewer is connected.
            if (_previewData == null || PreviewViewer == null) return;
            // Renders the sample data with a template built from the current controls, so the
            // preview shows unsaved edits; zoom is set again after each rebuild.
            PreviewViewer.Document = PrintRenderer.Build(_previewData, Collect());
            PreviewViewer.Zoom = 75;
        }
        #endregion

        #region 收集

        /// <summary>
        /// Builds a new template from the controls and grid rows; it needs _template to be loaded
        /// for DocKey and the numeric fallbacks, e.g. a font size box holding "abc" yields the
        /// loaded template's FontSize.
        /// </summary>
        private PrintTemplate Collect()
        {
            var template = new PrintTemplate
            {
                DocKey = _template.DocKey,
                StyleName = _styleName,   // 沿用正在编辑的样式名称，名称改动走「重命名」
                Title = TitleBox.Text,
                FontSize = ParseDouble(FontSizeBox.Text, _template.FontSize),
                TitleFontSize = ParseDouble(TitleSizeBox.Text, _template.TitleFontSize),
                ShowCompany = CompanyCheck.IsChecked == true,
                Footer = new PrintFooterSetting
                {
                    ShowTotal = TotalCheck.IsChecked == true,
                    ShowAmountInWords = AmountWordsCheck.IsChecked == true,
                    ShowHandler = HandlerCheck.IsChecked == true,
                    ShowPaid = PaidCheck.IsChecked == true,
                    ShowAccount = AccountCheck.IsChecked == true,
                    ShowDiscount = DiscountCheck.IsChecked == true,
                    ShowDocumentReceivable = DocReceivableCheck.IsChecked == true,
                    ShowTotalReceivable = TotalReceivableCheck.IsChecked == true,
                    ShowSignature = SignatureCheck.IsChecked == true,
                    ShowPrintDate = PrintDateCheck.IsChecked == true,
                    CustomText = FooterBox.Text
                },
                Paper = new PrintPaperSetting
                {
                    Size = PaperCombo.SelectedItem as string ?? "A4",
                    Landscape = LandscapeRadio.IsChecked == true,
                    Width = ParseDouble(PaperWidthBox.Text, _template.Paper.Width),
                    Height = ParseDouble(PaperHeightBox.Text, _template.Paper.Height),
                    MarginTop = ParseDouble(MarginTopBox.Text, _template.Paper.MarginTop),
                    MarginBottom = ParseDouble(MarginBottomBox.Text, _template.Paper.MarginBottom),
                    MarginLeft = ParseDouble(MarginLeftBox.Text, _template.Paper.MarginLeft),
                    MarginRight = ParseDouble(MarginRightBox.Text, _template.Paper.MarginRight)
                }
            };

            // Header and column entries are added in grid order, which is how the Move buttons
            // change the printed order.
            foreach (PrintHeaderRow row in _headerRows)
                template.Header.Add(new PrintFieldSetting
                {
                    Key = row.Key,
                    DisplayName = row.DisplayName,
                    Visible = row.Visible
                });

            foreach (PrintColumnRow row in _columnRows)
                template.Columns.Add(new PrintColumnSetting
                {
                    Key = row.Key,
                    Header = row.Header,
                    Width = ParseDouble(row.WidthText, row.Width),
                    Align = AlignOf(row.AlignText),
                    Visible = row.Visible
                });

            return template;
        }

        /// <summary>
        /// Trims the text and parses it with double.TryParse under the current culture; null or
        /// unparseable text returns fallback, while " 12.5 " gives 12.5.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
            => double.TryParse((text ?? string.Empty).Trim(), out double value) ? value : fallback;

        /// <summary>
        /// Maps stored alignment to its display label; anything other than Left or Right, including
        /// null, shows as centered.
        /// </summary>
        private static string AlignTextOf(string align)
        {
            switch (align)
            {
                case "Left": return "左对齐";
                case "Right": return "右对齐";
                default: return "居中";
            }
        }

        /// <summary>
        /// Inverse of AlignTextOf; a label it does not know maps to an empty string.
        /// </summary>
        private static string AlignOf(string text)
        {
            switch (text)
            {
                case "左对齐": return "Left";
                case "居中": return "Center";
                case "右对齐": return "Right";
                default: return string.Empty;
            }
        }
        #endregion
    }
}
