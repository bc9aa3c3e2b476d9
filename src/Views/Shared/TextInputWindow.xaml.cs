/*
 * A one-line text dialog: the constructor fills the title, prompt and starting text, and OK sets
 * DialogResult to true, which ends a ShowDialog call so the caller can read TextValue.
 */
using System.Windows;

namespace AltaVo.Views.Shared
{
    /// <summary>输入一行文字的小窗口（新建样式 / 重命名样式）。</summary>
    public partial class TextInputWindow : Window
    {
        public string TextValue => InputBox.Text;

        public TextInputWindow(string title, string prompt, string initialText)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            InputBox.Text = initialText;
            // 建议的名称整段选中，直接回车确认或直接打字替换。
            Loaded += (s, e) => { InputBox.Focus(); InputBox.SelectAll(); };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
