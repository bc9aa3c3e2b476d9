/*
 * Runs start-up as a fixed chain where each step can end the application. The database must open
 * before print styles are seeded, and login must succeed before the license is read. Only a
 * licensed session reaches the main window, and every Shutdown() is followed by return so no later
 * step runs.
 */
using System;
using System.Windows;
using AltaVo.Services;
using AltaVo.Views;

namespace AltaVo
{
    /// <summary>
    /// 启动顺序：打开数据库 → 种内置打印样式 → 登录 → 授权检查（未激活先激活，否则退出）→ 主窗口。
    /// 退出时（主窗口的退出备份之后）把工作库落盘封存。
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                DatabaseService.Initialize();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            // A failed self-check does not stop start-up; the user is warned and the run
            // continues.
            if (DatabaseService.IntegrityProblem)
            {
                MessageBox.Show("数据库自检发现问题，本次运行不会覆盖账套文件，请尽快从备份恢复。\n\n" + DatabaseService.IntegrityMessage,
                    "数据库自检", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            PrintTemplateService.EnsureBuiltinStyles();

            if (new LoginWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            LicenseInfo info = LicenseService.GetState();
            // Active and Permanent pass straight through; any other state must be cleared in the
            // onboarding dialog, and the license is re-read afterwards so closing the dialog
            // without activating still exits.
            if (info.State != LicenseState.Active && info.State != LicenseState.Permanent)
            {
                var onboarding = new OnboardingWindow(info);
                onboarding.ShowDialog();
                if (!onboarding.Verified || !LicenseService.IsActivated())
                {
                    Shutdown();
                    return;
                }
            }
            LicenseService.TouchLastRun();

            var main = new MainWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            DatabaseService.Shutdown();
            base.OnExit(e);
        }
    }
}
