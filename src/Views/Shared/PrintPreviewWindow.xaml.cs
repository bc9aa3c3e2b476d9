/*
 * Shows a print preview of one PrintData, laid out with the template for the style chosen in
 * StyleCombo. Reload does the main work: it loads the template for the document key and style,
 * builds the viewer's document, shows paper size and printable width, reapplies the zoom and
 * queues a page-counter refresh. The _loading flag stops the change handlers from acting while the
 * constructor or RefreshStyles fill the combos. Picking another style saves it as the selected
 * style for the document key. Saving in the template settings window refreshes the style list and
 * redraws the preview. Printing uses the template from the most recent Reload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AltaVo.Models.Printing;
using AltaVo.Services;

namespace AltaVo.Views.Shared
{
    /// <summary>
    /// 小票/单据 打印预览：
    /// 方案切换、缩放、翻页；「模板设置」弹窗保存后重新排版；
    /// 「打印…」选择打印机后打印。
    /// </summary>
    public partial class PrintPreviewWindow : Window
    {
        private readonly PrintData _data;
        private PrintTemplate _template;
        /// <summary>
        /// Starts true so that filling the combos in the constructor does not trigger the
        /// Style_Changed or Zoom_Changed handlers.
        /// </summary>
        private bool _loading = true;

        public PrintPreviewWindow(PrintData data)
        {
            InitializeComponent();
            // 允许在 30%～400% 之间缩放，方便查看整页版式。
            Viewer.MinZoom = 30;
            Viewer.MaxZoom = 400;
            _data = data;
            Title = "打印预览 — " + data.Title;

            ZoomCombo.ItemsSource = new[] { "50%", "75%", "100%", "150%" };
            // Index 2 is "100%". It is not applied here, because Zoom_Changed also needs IsLoaded;
            // the first Reload applies it.
            ZoomCombo.SelectedIndex = 2;

            RefreshStyles();
            _loading = false;
            // The first render waits until the window has loaded, and _template stays null until
            // then.
            Loaded += (s, e) => Reload();
        }

        private void RefreshStyles()
        {
            // The old value is saved and restored, so a call from the constructor leaves _loading
            // true and a later call from Template_Click leaves it false.
            bool wasLoading = _loading;
            _loading = true;
            var styles = PrintTemplateService.GetStyleNames(_data.DocKey);
            string sel = PrintTemplateService.GetSelectedStyle(_data.DocKey);
            StyleCombo.ItemsSource = styles;
            // If the saved style is no longer in the list, the first style is used, so the list
            // must hold at least one name.
            StyleCombo.SelectedItem = styles.Contains(sel) ? sel : styles[0];
            _loading = wasLoading;
        }

        private void Reload()
        {
            string style = StyleCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(style)) style = PrintTemplateService.GetSelectedStyle(_data.DocKey);
            _template = PrintTemplateService.Load(_data.DocKey, style);
            Viewer.Document = PrintRenderer.Build(_data, _template);
            PaperText.Text = _template.Paper.Size + (_template.Paper.Landscape ? " 横向" : " 纵向")
                + "　可用宽度 " + PrintTemplateService.PrintableWidthMm(_template).ToString("0.#") + " mm";
            ApplyZoom();
            // Queued at Background priority so it runs after the higher-priority layout work for
            // the new document. PageViewsChanged updates the counter again later.
            Dispatcher.BeginInvoke(new Action(UpdatePageInfo), DispatcherPriority.Background);
        }

        private void ApplyZoom()
        {
            string z = ZoomCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(z)) return;
            double v;
            // For example, "150%" becomes 150 and sets the zoom to 150. Text that is not a number,
            // or is zero or less, leaves the zoom unchanged.
            if (double.TryParse(z.TrimEnd('%'), out v) && v > 0) Viewer.Zoom = v;
        }

        private void UpdatePageInfo()
        {
            int count = Viewer.PageCount;
            int cur = Viewer.MasterPageNumber;
            // A page number below 1 is shown as page 1 when pages exist; with no pages the label
            // is left empty.
            if (cur < 1) cur = count > 0 ? 1 : 0;
            PageText.Text = count > 0 ? "第 " + cur + " 页 / 共 " + count + " 页" : string.Empty;
            FirstButton.IsEnabled = PrevButton.IsEnabled = Viewer.CanGoToPreviousPage;
            NextButton.IsEnabled = LastButton.IsEnabled = Viewer.CanGoToNextPage;
        }

        private void Zoom_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded && !_loading) ApplyZoom();
        }

        private void Style_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            string style = StyleCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(style)) return;
            // Saving the choice before Reload means RefreshStyles, and later previews with the
            // same DocKey, select this style.
            PrintTemplateService.SetSelectedStyle(_data.DocKey, style);
            Reload();
        }

        private void Viewer_PageViewsChanged(object sender, EventArgs e) { UpdatePageInfo(); }
        private void First_Click(object sender, RoutedEventArgs e) { Viewer.FirstPage(); UpdatePageInfo(); }
        private void Prev_Click(object sender, RoutedEventArgs e) { Viewer.PreviousPage(); UpdatePageInfo(); }
        private void Next_Click(object sender, RoutedEventArgs e) { Viewer.NextPage(); UpdatePageInfo(); }
        private void Last_Click(object sender, RoutedEventArgs e) { Viewer.LastPage(); UpdatePageInfo(); }

        private void Template_Click(object sender, RoutedEventArgs e)
        {
            string style = StyleCombo.SelectedItem as string;
            var win = new PrintTemplateSettingsWindow(_data.DocKey, style) { Owner = this };
            win.ShowDialog();
            if (win.Saved)
            {
                // The settings window may have changed the style list. RefreshStyles sets _loading
                // while it swaps the list, so Style_Changed does not run a second reload before
                // this one.
                RefreshStyles();
                Reload();
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Prints with _template as it was at the last Reload, so the printout matches the
                // style shown in the preview.
                PrintRenderer.Print(_data, _template, dlg, _data.Title);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "打印失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }

    /// <summary>模板页「表头可见性」一行。</summary>
    public class PrintHeaderRow
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public string DisplayName { get; set; }
        public PrintHeaderRow() { }
    }

    /// <summary>模板页「明细列」一行。</summary>
    public class PrintColumnRow
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public string Header { get; set; }
        public string WidthText { get; set; }
        public double Width { get; set; }
        public string AlignText { get; set; }
        public PrintColumnRow() { }
    }
}
