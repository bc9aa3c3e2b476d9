/*
 * Shows a modal activation dialog: it displays the machine code, takes a serial and passes it to
 * LicenseService.TryActivateWithSerial. An optional LicenseInfo changes the title and subtitle for
 * the Expired and Tampered states. For Tampered it also shows a warning, using the info's error
 * text or a fallback. On success, Verified is set and the dialog closes with DialogResult true
 * after a short delay, so the success message is seen. Cancel closes it with false, and Enter in
 * the serial box takes the same path as the activate button.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AltaVo.Services;

namespace AltaVo.Views
{
    public partial class OnboardingWindow : Window
    {
        /// <summary>
        /// Set to true only after a successful activation; callers can read it together with
        /// DialogResult.
        /// </summary>
        public bool Verified { get; private set; }

        public OnboardingWindow(LicenseInfo info = null)
        {
            InitializeComponent();
            MachineCodeBox.Text = LicenseService.MachineCode;
            SerialBox.Focus();

            if (info != null)
            {
                if (info.State == LicenseState.Expired)
                {
                    Title = "软件维护";
                    SubTitleText.Text = "您的软件需要更新升级维护，请重新输入激活码！";
                }
                else if (info.State == LicenseState.Tampered)
                {
                    Title = "软件维护";
                    SubTitleText.Text = "维护验证未通过，请重新输入激活码。";
                    // When the license info carries no error text, a generic warning is shown
                    // instead.
                    ShowWarn(string.IsNullOrEmpty(info.Error)
                        ? "维护信息异常，请重新输入激活码。"
                        : info.Error);
                }
            }
        }

        private void ShowWarn(string message)
        {
            WarnText.Text = message;
            WarnPanel.Visibility = Visibility.Visible;
        }

        private void ShowError(string message)
        {
            // Hides the success panel so that an error message and a success message are never
            // shown together.
            SuccessPanel.Visibility = Visibility.Collapsed;
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional guards a null Text, and trimming drops whitespace around a
            // pasted code before the blank check.
            var serial = SerialBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(serial))
            {
                ShowError("请输入激活码。");
                return;
            }

            if (LicenseService.TryActivateWithSerial(serial, out var err))
            {
                Verified = true;
                ErrorText.Visibility = Visibility.Collapsed;
                SuccessText.Text = "注册成功，正在进入软件…";
                SuccessPanel.Visibility = Visibility.Visible;
                // Closing is delayed by 900 ms so the success panel is visible; the tick stops the
                // timer before setting DialogResult, so the close happens once.
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(900)
                };
                timer.Tick += (_, args) =>
                {
                    timer.Stop();
                    DialogResult = true;
                };
                timer.Start();
            }
            else
            {
                ShowError(err);
            }
        }

        private void SerialBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Passes null event args, which Activate_Click never reads.
                Activate_Click(sender, null);
            }
        }

        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception here, for example from the clipboard, is swallowed; because
                // SetText runs first, a failed copy leaves the button label unchanged.
                Clipboard.SetText(MachineCodeBox.Text);
                // The current label is kept so the tick can restore it after 1.2 seconds.
                var original = CopyCodeButton.Content as string;
                CopyCodeButton.Content = "已复制";
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
                timer.Tick += (_, args) =>
                {
                    timer.Stop();
                    CopyCodeButton.Content = original;
                };
                timer.Start();
            }
            catch
            {
                // ignore
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
