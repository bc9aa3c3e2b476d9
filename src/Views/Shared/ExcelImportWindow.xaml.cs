/*
 * Lets the user pick an .xlsx file to import, and can first save a blank template built from the
 * caller's sheet name and header columns. The caller sets the title, sheet name, default template
 * file name, headers and tip text through the constructor, shows the window modally, and reads
 * SelectedFile once ShowDialog returns true. Saving a template and choosing a file are separate
 * steps that can happen in any order. Only the Import button, after a file has been chosen, closes
 * the window with a true result.
 */
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using AltaVo.Services;

namespace AltaVo.Views.Shared
{
    /// <summary>
    /// 「下载模板 → 按模板填写 → 选择文件导入」三合一弹窗（商品/采购/供应商/会员 通用）。
    /// 调用方传入 sheet 名、模板默认文件名与表头列，弹窗返回用户选择的文件路径。
    /// </summary>
    public partial class ExcelImportWindow : Window
    {
        private readonly string _sheetName;
        private readonly string _templateFileName;
        private readonly string[] _headers;

        /// <summary>点「导入」后的文件路径；未选或取消为 null。</summary>
        public string SelectedFile { get; private set; }

        public ExcelImportWindow(string title, string sheetName, string templateFileName, string[] headers, string tip)
        {
            InitializeComponent();
            Title = title;
            _sheetName = sheetName;
            _templateFileName = templateFileName;
            _headers = headers;
            TipText.Text = tip;
        }

        private void DownloadTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "保存导入模板",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = _templateFileName
            };
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // No data rows are passed, so the file holds only what Write produces from the
                // sheet name and the header columns.
                XlsxService.Write(dlg.FileName, _sheetName, _headers, new List<object[]>());
                MessageBox.Show(
                    "模板已保存到：\n" + dlg.FileName + "\n\n请在第 1 行表头下方逐行填写数据，填好后回到本窗口点「选择文件」。",
                    "模板已保存", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // A write failure is shown to the user instead of being thrown, and the window
                // stays open so they can try again.
                MessageBox.Show("保存模板失败：" + ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择要导入的 Excel 文件",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                CheckFileExists = true
            };
            // If the open dialog is cancelled, the file chosen earlier and its path in the box
            // stay as they were.
            if (dlg.ShowDialog(this) != true) return;

            SelectedFile = dlg.FileName;
            FilePathBox.Text = dlg.FileName;
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // The file is checked only when Import is clicked, and an empty path keeps the window
            // open.
            if (string.IsNullOrEmpty(SelectedFile))
            {
                MessageBox.Show("请先点「选择文件」添加要导入的 Excel 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes with false, but any path already chosen stays in SelectedFile.
            DialogResult = false;
        }
    }
}
