/*
 * Builds one of four text pages in code from Kind. ApplyKind clears BodyPanel, then sets the title
 * and heading and appends styled TextBlock lines, some holding hyperlinks that open through the
 * shell. Kind is read only at call time, so it must be set before ApplyKind, and changing it later
 * needs another call. The action button reuses Kind: Upgrade shows contact details, and every
 * other kind shows a message naming the running version. Version text comes from the executing
 * assembly.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Reflection;
using AltaVo.Helpers;

namespace AltaVo.Views.Sys
{
    #region 产品升级 / 检查更新 / 联系我们 / 关于我们（合并为 InfoView）

    /// <summary>展示一块文字内容（产品升级 / 检查更新 / 联系我们 / 关于我们）</summary>
    public partial class InfoView
    {
        /// <summary>
        /// One static brush is shared by every hyperlink on every page.
        /// </summary>
        private static readonly Brush LinkBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E6FD9"));

        public InfoKind Kind { get; set; }

        public InfoView()
        {
            InitializeComponent();
        }

        /// <summary>按当前类型生成页面内容</summary>
        public void ApplyKind()
        {
            // Clearing first keeps repeated ApplyKind calls from appending a second copy of the
            // lines.
            BodyPanel.Children.Clear();
            switch (Kind)
            {
                case InfoKind.Upgrade:
                    TitleText.Text = "产品升级";
                    HeadingText.Text = "云帆产品系列";
                    AddLine("云帆 · 仓库版　　仓库进出与库存台账");
                    AddLine("云帆 · 进销存　　采购、销售、库存一体");
                    AddLine("云帆 · 财贸　　　进销存 + 资金往来与财务报表");
                    AddLine("云帆 · 工贸　　　进销存 + 生产加工与委外");
                    AddLine("云帆 · ERP　　　 多仓库、多门店、多账套的完整管理");
                    // An empty string adds a blank line of height 28 as a spacer.
                    AddLine("");
                    AddLine("升级方式：联系客服获取对应版本的安装程序，直接覆盖安装即可，");
                    AddLine("原有账套数据会自动保留。建议升级前先做一次数据备份。");
                    AddLine("");
                    AddLinkLine("官方网站：", "www.yunfan-soft.example", "https://www.yunfan-soft.example");
                    AddLinkLine("客服邮箱：", "service@yunfan-soft.example", "mailto:service@yunfan-soft.example");
                    AddLine("微信公众号：云帆进销存管理系统");
                    ActionButton.Content = "联系客服升级";
                    ActionButton.Visibility = Visibility.Visible;       // 升级页面显示按钮
                    break;
                case InfoKind.Contact:
                    TitleText.Text = "联系我们";
                    HeadingText.Text = "云帆 • 联系我们";
                    AddLinkLine("官方网站：", "www.yunfan-soft.example", "https://www.yunfan-soft.example");
                    AddLinkLine("客服邮箱：", "service@yunfan-soft.example", "mailto:service@yunfan-soft.example");
                    AddLine("微信公众号：云帆进销存管理系统");
                    AddLine("");
                    AddLine("工作时间：周一至周六 9:00 - 18:00");
                    break;
                case InfoKind.About:
                    TitleText.Text = "关于我们";
                    HeadingText.Text = "云帆创业版";
                    AddLine("版本：" + VersionText());
                    AddLine("适用系统：Windows 7 SP1 / Win10 / Win11（需安装 .NET Framework 4.7.2+）");
                    AddLine("");
                    AddLine("面向小微商户的轻量级进销存与账务管理软件，");
                    AddLine("单机运行、数据本地存储，无需联网即可使用。");
                    AddLine("");
                    AddLinkLine("官网：", "www.yunfan-soft.example", "https://www.yunfan-soft.example");
                    AddLine("");
                    AddLine("© 云帆 版权所有");
                    break;
                // Covers CheckUpdate and any value not matched above.
                default: // CheckUpdate
                    TitleText.Text = "检查更新";
                    HeadingText.Text = "检查更新";
                    AddLine("当前版本：" + VersionText());
                    AddLine("");
                    AddLine("点击下方按钮检查是否有新版本。");
                    AddLine("官网：");
                    // The link gets its own TextBlock, so it renders on the line below the label
                    // rather than beside it as with AddLinkLine.
                    AddLinkInline("www.yunfan-soft.example", "https://www.yunfan-soft.example");
                    ActionButton.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// FindResource throws if no TextBrush resource is found from this view, so the page needs
        /// that resource to build.
        /// </summary>
        private void AddLine(string text)
        {
            TextBlock tb = new TextBlock
            {
                Text = text,
                FontSize = 14,
                Foreground = (Brush)FindResource("TextBrush"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 28
            };
            BodyPanel.Children.Add(tb);
        }

        /// <summary>
        /// Label and link share one TextBlock, so they sit on the same line and wrap together.
        /// </summary>
        private void AddLinkLine(string label, string display, string url)
        {
            TextBlock tb = new TextBlock { FontSize = 14, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap, LineHeight = 28 };
            tb.Inlines.Add(new Run(label));
            tb.Inlines.Add(MakeHyperlink(display, url));
            BodyPanel.Children.Add(tb);
        }

        private void AddLinkInline(string display, string url)
        {
            TextBlock tb = new TextBlock { FontSize = 14, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap, LineHeight = 28 };
            tb.Inlines.Add(MakeHyperlink(display, url));
            BodyPanel.Children.Add(tb);
        }

        /// <summary>
        /// new Uri throws for a malformed url, so each url passed in must be absolute, such as an
        /// https or mailto address.
        /// </summary>
        private static Hyperlink MakeHyperlink(string display, string url)
        {
            Hyperlink link = new Hyperlink
            {
                NavigateUri = new Uri(url),
                Foreground = LinkBrush,
                TextDecorations = System.Windows.TextDecorations.Underline
            };
            link.Inlines.Add(display);
            // A Hyperlink outside a navigation host does not open anything itself, so this handler
            // starts the url through the shell.
            link.RequestNavigate += (s, e) =>
            {
                // UseShellExecute lets the registered handler open the url, a browser for https or
                // a mail client for mailto; failures are swallowed so a missing handler cannot
                // crash the page.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                e.Handled = true;
            };
            return link;
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            // Upgrade returns early; every other kind falls through to the version message.
            if (Kind == InfoKind.Upgrade)
            {
                MessageBox.Show("请联系客服获取对应版本的升级安装包：\n\n官方网站：www.yunfan-soft.example\n客服邮箱：service@yunfan-soft.example\n微信公众号：云帆进销存管理系统",
                    "产品升级", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MessageBox.Show("当前版本 " + VersionText() + "，已是最新版本。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static string VersionText()
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            return ver == null ? "1.0.0.0" : ver.ToString();
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => UIHelper.RequestCloseCurrentTab();
    }

    #endregion
}
