/*
 * Shows a PrintTemplateSettingsView, built from the document key and style name, as the whole
 * window content, and passes that view's Saved flag through so the caller knows whether templates
 * changed.
 */
using System.Windows;

namespace AltaVo.Views.Shared
{
    /// <summary>打印预览里的「模板设置」弹窗：就是打印模板设置界面换了个窗口装着。</summary>
    public partial class PrintTemplateSettingsWindow : Window
    {
        private readonly PrintTemplateSettingsView _view;

        /// <summary>本次是否改过打印模板（保存、新建、改名、删除、导入或恢复默认）。</summary>
        public bool Saved => _view.Saved;

        public PrintTemplateSettingsWindow(string docKey, string styleName)
        {
            InitializeComponent();
            _view = new PrintTemplateSettingsView(docKey, styleName);
            Content = _view;
        }
    }
}
