/*
 * A plain-text notepad that loads and saves a UTF-8 file, by default one in the database
 * directory. `_path` is the current file: Save writes to it, Open replaces it before loading, and
 * Save As replaces it only after a successful write. The file is read automatically only on the
 * first Loaded event (tracked by `_read`), so switching away and back keeps any unsaved edits.
 * Ctrl+S is handled in PreviewKeyDown and routed to the same save as the button.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using AltaVo.Services;

namespace AltaVo.Views.Tools
{
    /// <summary>
    /// 简易记事本。默认把内容读写到「数据库同目录」下的 记事本.txt（UTF-8 编码，
    /// 普通记事本可以直接打开）。
    /// </summary>
    public partial class NotepadView : UserControl
    {
        private string _path;
        private bool _read;

        public NotepadView()
        {
            InitializeComponent();

            _path = System.IO.Path.Combine(DatabaseService.DatabaseDirectory, "记事本.txt");

            // 切换标签页回来也会触发 Loaded：文件只在第一次读入，未保存的内容不丢
            Loaded += delegate { if (!_read) { _read = true; LoadFile(_path); } Editor.Focus(); };
            PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // Only the Control flag is tested, so Ctrl+Shift+S also saves.
                if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    Save_Click(s, e);
                    // Marking the key handled stops the editor from also receiving the keystroke.
                    e.Handled = true;
                }
            };
        }

        #region 按钮事件

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (WriteFile(_path)) StatusText.Text = "已保存：" + _path;
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "另存为",
                Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
                FileName = System.IO.Path.GetFileName(_path),
                InitialDirectory = DatabaseService.DatabaseDirectory
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            // If the write fails, the current path stays as it was.
            if (WriteFile(dialog.FileName))
            {
                _path = dialog.FileName;
                PathText.Text = _path;
                StatusText.Text = "已保存：" + _path;
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "打开文本文件",
                Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
                InitialDirectory = Directory.Exists(DatabaseService.DatabaseDirectory)
                    ? DatabaseService.DatabaseDirectory : null
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            // The path changes before loading, so it is replaced even if reading the file then
            // fails.
            _path = dialog.FileName;
            LoadFile(_path);
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(Editor.Text)) return;

            var result = MessageBox.Show("确定要清空全部内容吗？（清空后请点「保存」才会写盘）",
                "清空确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK) return;

            // Only the editor is cleared; the file on disk still holds the old text until the next
            // save.
            Editor.Clear();
            StatusText.Text = "已清空，点「保存」后生效。";
        }

        private void FontCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Editor == null) return;   // InitializeComponent 期间会先触发一次，此时控件还没绑好
            var item = FontCombo.SelectedItem as ComboBoxItem;
            double size;
            // The item content is parsed with the current culture; content that is not a number
            // leaves the font size unchanged.
            if (item != null && double.TryParse(Convert.ToString(item.Content), out size))
                Editor.FontSize = size;
        }

        #endregion

        #region 文件读写

        private void LoadFile(string path)
        {
            PathText.Text = path;
            // A missing file is treated as a new, empty note and is created on the first save.
            if (!File.Exists(path))
            {
                Editor.Clear();
                StatusText.Text = "新建记事本，内容保存在：" + path;
                return;
            }
            try
            {
                Editor.Text = File.ReadAllText(path, Encoding.UTF8);
                StatusText.Text = "已打开：" + path;
            }
            catch (Exception ex)
            {
                // On a read error the editor keeps its previous text.
                MessageBox.Show("打开失败：" + ex.Message, "记事本", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool WriteFile(string path)
        {
            try
            {
                var folder = System.IO.Path.GetDirectoryName(path);
                // Missing folders are created, so Save As can target a new directory.
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);

                File.WriteAllText(path, Editor.Text ?? string.Empty, Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "记事本", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning false tells the callers not to update the path or status text.
                return false;
            }
        }

        #endregion
    }
}
