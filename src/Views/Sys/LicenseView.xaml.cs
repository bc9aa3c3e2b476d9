/*
 * Shows the license state from LicenseService: the machine code plus status text, colour, expiry,
 * remaining time and the renew button label for each state. Refresh runs on Loaded and again after
 * a successful renew dialog, which receives the current state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    /// <summary>我的授权 —— 展示授权状态 + 引导续期</summary>
    public partial class LicenseView
    {
        public LicenseView()
        {
            InitializeComponent();
            Loaded += (s, e) => Refresh();
        }

        private void Refresh()
        {
            MachineCodeBox.Text = LicenseService.MachineCode;
            LicenseInfo info = LicenseService.GetState();

            // Active, Expired and Tampered set the button caption; Permanent collapses the button
            // instead.
            switch (info.State)
            {
                case LicenseState.Active:
                    StateText.Text = "维护期内";
                    StateText.Foreground = FindResource("TextBrush") as Brush;
                    ExpiryText.Text = info.Expiry.HasValue ? info.Expiry.Value.ToString("yyyy 年 MM 月 dd 日") : null;
                    // Date drops the time, so an expiry ten days from today shows "10 天" and one
                    // expiring today shows "0 天".
                    int days = (info.Expiry.Value.Date - DateTime.Today).Days;
                    RemainText.Text = days + " 天";
                    RenewButton.Content = "续期";
                    break;
                case LicenseState.Permanent:
                    StateText.Text = "永久维护";
                    StateText.Foreground = FindResource("TextBrush") as Brush;
                    ExpiryText.Text = "永久有效";
                    RemainText.Text = "—";
                    RenewButton.Visibility = Visibility.Collapsed;
                    break;
                case LicenseState.Expired:
                    StateText.Text = "维护已到期，请更新维护";
                    StateText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E53935"));
                    ExpiryText.Text = info.Expiry.HasValue ? info.Expiry.Value.ToString("yyyy 年 MM 月 dd 日") : null;
                    RemainText.Text = "已到期";
                    RenewButton.Content = "立即续期";
                    break;
                case LicenseState.Tampered:
                    StateText.Text = "维护异常";
                    StateText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E53935"));
                    ExpiryText.Text = "—";
                    // For Tampered, the remaining-time field shows the error text from the license
                    // state.
                    RemainText.Text = info.Error;
                    RenewButton.Content = "重新激活";
                    break;
                // Covers the not-activated state and any other value.
                default:
                    StateText.Text = "未激活";
                    ExpiryText.Text = "—";
                    RemainText.Text = "—";
                    RenewButton.Content = "立即激活";
                    break;
            }
        }

        // 续期 —— 打开激活窗口，带入当前授权状态
        private void Renew_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner keeps the dialog above the hosting window; ShowDialog blocks until it
            // closes.
            OnboardingWindow win = new OnboardingWindow(LicenseService.GetState())
            {
                Owner = Window.GetWindow(this)
            };
            // Only a true result updates anything; cancelling leaves the display as it was.
            if (win.ShowDialog() == true)
            {
                LicenseService.TouchLastRun();
                Refresh();
            }
        }

        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw when another process holds the clipboard; the empty
                // catch makes a failed copy do nothing, without a message.
                Clipboard.SetText(MachineCodeBox.Text);
                MessageBox.Show("识别代码已复制。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => UIHelper.RequestCloseCurrentTab();
    }
}
