/*
 * Code-behind for the main window, which pairs a nine-button sidebar with a strip of work tabs
 * that share a single content area. Sidebar clicks rebuild the view held in the fixed navigation
 * tab, while the UIHelper events FunctionRequested, ViewRequested and CloseRequested open, replace
 * or close the other tabs. All tab state lives in _workTabs, and ActivateTab is the single place
 * that marks a tab active and shows its content. A 20-second timer compares the time of the last
 * input with the auto-lock setting, and when that time is exceeded it shows a modal login. Closing
 * the window asks for confirmation and can back up the database; a silent flag skips both message
 * boxes when a lock ends in exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AltaVo.Helpers;
using AltaVo.Models;
using AltaVo.Services;
using AltaVo.Views.Accounts;
using AltaVo.Views.Employees;
using AltaVo.Views.IncomeExpenses;
using AltaVo.Views.Inventory;
using AltaVo.Views.Modules;
using AltaVo.Views.Money;
using AltaVo.Views.Products;
using AltaVo.Views.Reports;
using AltaVo.Views.Sales;
using AltaVo.Views.Shared;
using AltaVo.Views.Sys;
using AltaVo.Views.Tools;
using AltaVo.Views.Units;
using AltaVo.Views.Warehouses;

namespace AltaVo.Views
{
    /// <summary>
    /// 管理系统主窗口：左侧九个模块导航 + 可关闭的多选项卡工作区。
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>左侧导航按钮，顺序与右侧主区模块 <c>switch</c> 的 case 号一致。
        /// 第九格为「帮助」入口。</summary>
        private readonly Button[] _sidebarTabs;

        /// <summary>固定不可关闭的「导航」工作区。</summary>
        private readonly WorkTab _navTab;

        /// <summary>当前展示在「导航」工作区的模块下标。</summary>
        private int _moduleIndex;

        /// <summary>打开的工作区选项卡（含固定的「导航」）。</summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<WorkTab> _workTabs
            = new System.Collections.ObjectModel.ObservableCollection<WorkTab>();

        /// <summary>导航工作区的承载宿主；切换模块只替换其内容。</summary>
        private readonly ContentControl _navHost = new ContentControl();

        /// <summary>自动锁定的检测周期。</summary>
        private readonly DispatcherTimer _lockTimer = new DispatcherTimer();

        /// <summary>最近一次鼠标/键盘活动时间。</summary>
        private DateTime _lastActivity = DateTime.Now;

        /// <summary>自动锁定流程中用户放弃登录时为真：直接退出，跳过退出确认和备份提示。</summary>
        private bool _silentExit;

        /// <summary>用户菜单宽度（弹层右缘与按钮右缘对齐）。</summary>
        private const double UserMenuWidth = 150;

        /// <summary>右键菜单作用的选项卡。</summary>
        private WorkTab _contextTab;

        public MainWindow()
        {
            // Must run before _sidebarTabs is built, because Tab1 to Tab9 are created by the XAML
            // loaded here.
            InitializeComponent();
            _sidebarTabs = new Button[] { Tab1, Tab2, Tab3, Tab4, Tab5, Tab6, Tab7, Tab8, Tab9 };

            UserInfo.Text = App.CurrentUserName;
            // Visibility has to be settled before the SwitchModule(0) call below, since
            // SwitchModule falls back to the first visible button when the requested one is
            // hidden.
            ApplySidebarPermissions();
            // If the backup folder cannot be created, the exception is swallowed and the window
            // still opens.
            try { SystemService.EnsureBackupFolder(); } catch (Exception) { }

            // The navigation tab goes in first, so it sits at index 0 and is the tab that
            // CloseTabsExcept, SwitchModule and the close handlers fall back to.
            _navTab = new WorkTab { Title = "导航", Content = _navHost, CanClose = false };
            _workTabs.Add(_navTab);
            TabStrip.ItemsSource = _workTabs;

            // These handlers let views in other tabs open a function by menu name, open a
            // ready-made view, or close the current tab without holding a reference to this
            // window.
            UIHelper.FunctionRequested += OpenFunctionTab;
            UIHelper.CloseRequested += CloseActiveTab;
            UIHelper.ViewRequested += OpenViewTab;
            Closed += (s, e) =>
            {
                // Removing the handlers on Closed stops UIHelper from raising requests into a
                // window that has already closed.
                UIHelper.FunctionRequested -= OpenFunctionTab;
                UIHelper.CloseRequested -= CloseActiveTab;
                UIHelper.ViewRequested -= OpenViewTab;
            };
            Closing += MainWindow_Closing;
            SetupAutoLock();

            // 初始进入第一个模块
            SwitchModule(0);
        }

        /// <summary>换操作员等场景调用：刷新当前用户显示并重载主区（所有选项卡底层视图一并重建）。</summary>
        public void RefreshCurrentUser()
        {
            UserInfo.Text = App.CurrentUserName;
            CloseUserMenu();
            ApplySidebarPermissions();
            // Closing every tab except navigation drops views built under the previous operator's
            // rights; SwitchModule then rebuilds the navigation view, or falls back if the current
            // module is now hidden.
            CloseTabsExcept(_navTab);
            SwitchModule(_moduleIndex);
        }

        // ==================== 左上角用户菜单 ====================

        /// <summary>点击用户名：弹出用户菜单。再次点击收起菜单。</summary>
        private void UserMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (UserMenuPopup.IsOpen)
            {
                UserMenuPopup.IsOpen = false;
                return;
            }
            // The offset is measured from the button's left edge, so with a button 120 wide it is
            // -30, which moves the 150-wide menu 30 to the left so that its right edge meets the
            // button's right edge.
            UserMenuPopup.HorizontalOffset = UserMenuButton.ActualWidth - UserMenuWidth;
            UserMenuPopup.IsOpen = true;
        }

        /// <summary>关闭用户菜单弹层（其它操作打开窗口前调用）。</summary>
        private void CloseUserMenu()
        {
            UserMenuPopup.IsOpen = false;
        }

        /// <summary>换操作员。</summary>
        private void SwitchUser_Click(object sender, RoutedEventArgs e)
        {
            CloseUserMenu();
            Sys.SwitchUserView.Prompt(this);
        }

        /// <summary>修改密码。</summary>
        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            CloseUserMenu();
            OpenFunctionTab("修改密码");
        }

        /// <summary>使用教程：进入帮助模块。</summary>
        private void Tutorial_Click(object sender, RoutedEventArgs e)
        {
            CloseUserMenu();
            // Index 8 is the ninth sidebar button, the help module; if that button is hidden,
            // SwitchModule lands on the first visible one instead.
            SwitchModule(8);
        }

        /// <summary>退出程序：关闭主窗口（自动备份询问照常）。</summary>
        private void ExitApp_Click(object sender, RoutedEventArgs e)
        {
            CloseUserMenu();
            Close();
        }

        /// <summary>按当前操作员权限隐藏无权使用的板块。</summary>
        private void ApplySidebarPermissions()
        {
            // The button's text is used as the permission key, so a button whose Content is not a
            // string passes null to CanAccess.
            foreach (Button btn in _sidebarTabs)
                btn.Visibility = PermissionService.CanAccess(btn.Content as string)
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>权限设置保存后调用：刷新板块可见性 + 已打开的选项卡的按钮权限。</summary>
        public void RefreshPermissions()
        {
            ApplySidebarPermissions();
            // Every open tab's content, the navigation host included, is walked again so that
            // buttons reflect the new rights without the tabs being closed.
            foreach (WorkTab t in _workTabs)
                UIHelper.ApplyButtonPermissions(t.Content as DependencyObject);
            // Rebuilding the current module is needed because the navigation view was created
            // under the old rights, and the module may now be hidden.
            SwitchModule(_moduleIndex);
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // No is the default button, so only an explicit Yes lets the close go ahead; when
            // _silentExit is set, the question is skipped entirely.
            if (!_silentExit && MessageBox.Show("确定要退出系统吗？", "退出确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // The backup-on-exit setting is read with true as the second argument, and when it is
            // off the window closes with no backup at all.
            if (!SettingsService.GetBool(SystemService.KeyBackupOnExit, true)) return;  // 已关闭自动备份
            try
            {
                // A failed backup does not cancel the close; the user is only warned, and only
                // when the exit is not silent.
                SystemService.Backup(SystemService.BackupFolder);
                // 自动锁定退出（_silentExit=真）时不弹窗
                if (!_silentExit) MessageBox.Show("数据库备份成功。", "备份数据",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (!_silentExit) MessageBox.Show("退出前的自动备份没有成功，请手动备份一次。\n\n失败原因：" + ex.Message,
                    "自动备份失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>以主窗口为单位监视鼠标/键盘活动；闲置超时则锁定系统。</summary>
        private void SetupAutoLock()
        {
            // Preview events are routed from the window down to the target, so input inside any
            // child view refreshes the activity time before the child can mark the event handled.
            PreviewMouseMove += MarkActivity;
            PreviewMouseDown += MarkActivity;
            PreviewKeyDown += MarkActivity;
            // Idle time is checked only once per tick, so with a 10-minute setting the lock
            // appears after 10 minutes to 10 minutes 20 seconds of inactivity.
            _lockTimer.Interval = TimeSpan.FromSeconds(20);
            _lockTimer.Tick += (s, e) => CheckAutoLock();
            _lockTimer.Start();
        }

        private void MarkActivity(object sender, InputEventArgs e)
        {
            _lastActivity = DateTime.Now;
        }

        /// <summary>闲置超过设定分钟数则弹出登录框锁定；取消登录则退出程序。</summary>
        private void CheckAutoLock()
        {
            if (!SettingsService.GetBool(SystemService.KeyAutoLock, true))
            {
                _lastActivity = DateTime.Now;   // 关闭时持续重置，避免功能关闭期间累积闲置计时
                return;
            }
            // A setting below 1 minute, such as 0 or a negative value, turns locking off even
            // while the auto-lock switch is on.
            int minutes = SettingsService.GetInt(SystemService.KeyAutoLockMinutes, 10);
            if (minutes < 1) return;
            // With 10 minutes set and the last input 10 minutes 5 seconds ago, TotalMinutes is
            // about 10.08, which is not below 10, so the lock goes ahead.
            if ((DateTime.Now - _lastActivity).TotalMinutes < minutes) return;

            // Reset before the dialog, so the lapse that triggered this lock is not counted again.
            _lastActivity = DateTime.Now;
            // The timer stops while the modal login is up; otherwise it would keep ticking during
            // the dialog and stack another lock after each further idle period. It starts again,
            // with the idle time counted from the new login, once the login succeeds.
            _lockTimer.Stop();
            // ShowDialog returns true only when the login sets DialogResult to true; false, or
            // null when the dialog is simply closed, leads to exit.
            if (new LoginWindow { Owner = this }.ShowDialog() == true)
            {
                // A successful login may bring in a different operator, so the whole work area is
                // rebuilt under that operator's rights, and every closable tab is closed in the
                // process.
                RefreshCurrentUser();
                _lastActivity = DateTime.Now;
                _lockTimer.Start();
            }
            else
            {
                // Set before Shutdown so that the closing handler skips both the exit question and
                // the backup message boxes.
                _silentExit = true;   // 放弃登录：静默退出
                Application.Current.Shutdown();
            }
        }

        // ==================== 模块切换 ====================

        /// <summary>左侧方块点击：切换「导航」工作区的模块。</summary>
        private void Sidebar_Click(object sender, RoutedEventArgs e)
        {
            // IndexOf returns -1 for any sender that is not one of the nine sidebar buttons, and
            // that click is then ignored.
            int index = Array.IndexOf(_sidebarTabs, sender);
            if (index >= 0)
                SwitchModule(index);
        }

        /// <summary>把第 index 个模块嵌入「导航」工作区。</summary>
        /// <param name="index">模块下标（对应 _sidebarTabs 的顺序 = UI 卡片顺序）。</param>
        private void SwitchModule(int index)
        {
            // Precondition: index must be between 0 and 8, because the array is read before any
            // fallback; when every button is hidden, the navigation host is emptied and no tab is
            // activated.
            if (_sidebarTabs[index].Visibility != Visibility.Visible)    // 无权板块：改落到首个可见板块
            {
                int first = -1;
                for (int ti = 0; ti < _sidebarTabs.Length; ti++)
                    if (_sidebarTabs[ti].Visibility == Visibility.Visible) { first = ti; break; }
                if (first < 0) { _navHost.Content = null; return; }
                index = first;
            }
            _moduleIndex = index;
            for (int i = 0; i < _sidebarTabs.Length; i++)
                _sidebarTabs[i].Tag = (i == index) ? "Active" : null;   // Tag 触发高亮样式

            // A new view instance is built on every switch, so any state held by the previous
            // module view is discarded.
            UserControl view = index switch
            {
                0 => new BusinessEntryView(BusinessModule.Sales),      // 销售
                1 => new BusinessEntryView(BusinessModule.Purchase),   // 采购
                2 => new BusinessEntryView(BusinessModule.Inventory),  // 库存
                3 => new BusinessEntryView(BusinessModule.Finance),    // 财务
                4 => new ReportQueryView(),                            // 报表分析
                5 => new BasicDataView(),                              // 基础资料
                6 => new OtherFunctionsView(),                         // 辅助功能
                7 => new SystemManagementView(),                       // 系统管理
                8 => new AltaVo.Views.Sys.TutorialView(),       // 帮助
                _ => new BusinessEntryView(BusinessModule.Sales)
            };
            _navHost.Content = view;
            ActivateTab(_navTab);
        }

        // ==================== 工作区选项卡 ====================

        /// <summary>按菜单名打开（已打开则切换到该选项卡）功能视图。</summary>
        private void OpenFunctionTab(string title)
        {
            // Tabs are matched by title alone, so a second request for a name that is already open
            // only brings that tab to the front.
            foreach (WorkTab tab in _workTabs)
                if (tab.Title == title) { ActivateTab(tab); return; }

            UIElement view = CreateFunctionView(title);
            // Permissions are applied once to what exists now, and again on each Loaded event;
            // Loaded can fire each time the view re-enters the content area, which covers controls
            // that the view builds after construction.
            UIHelper.ApplyButtonPermissions(view);
            if (view is FrameworkElement fe)
                fe.Loaded += (s, e) => UIHelper.ApplyButtonPermissions(view);   // 视图自建画面时补上权限

            var tabItem = new WorkTab { Title = title, Content = view };
            _workTabs.Add(tabItem);
            ActivateTab(tabItem);
        }

        /// <summary>打开一个动作类视图：同标题的旧选项卡直接关闭后
        /// 开新的，让工具栏动作每次都拿到刷新后的数据。</summary>
        private void OpenViewTab(string title, UIElement content)
        {
            // The loop runs backwards so that RemoveAt does not shift indexes still to be visited;
            // the fixed navigation tab is kept even when its title matches.
            for (int i = _workTabs.Count - 1; i >= 0; i--)
                if (_workTabs[i].CanClose && _workTabs[i].Title == title)
                    _workTabs.RemoveAt(i);

            UIHelper.ApplyButtonPermissions(content);
            if (content is FrameworkElement fe)
                fe.Loaded += (s, e) => UIHelper.ApplyButtonPermissions(content);

            var tabItem = new WorkTab { Title = title, Content = content };
            _workTabs.Add(tabItem);
            ActivateTab(tabItem);
        }

        /// <summary>菜单名 → 视图工厂；其它名称一律给开发中占位页。</summary>
        private static UIElement CreateFunctionView(string title) => title switch
        {
            // 基础资料
            "商品信息"   => new ProductListView(),
            "员工信息"   => new EmployeeListView(),
            "单位信息"   => new UnitListView(),
            "结算账户"   => new AccountListView(),
            "仓库信息"   => new WarehouseListView(),
            "收支项目"   => new IncomeExpenseListView(),
            // 进销业务（几类单据共用一套视图）
            "销售单"     => new SalesOrderEntryView(),
            "销售退货单" => new SalesOrderEntryView { Kind = SalesDocKind.SaleReturn },
            "进货单"     => new SalesOrderEntryView { Kind = SalesDocKind.Purchase },
            "进货退货单" => new SalesOrderEntryView { Kind = SalesDocKind.PurchaseReturn },
            // 库存单据
            "盘点单"     => new SalesOrderEntryView { Kind = SalesDocKind.Stocktaking },
            "调拨单"     => new SalesOrderEntryView { Kind = SalesDocKind.Transfer },
            "其它入库单" => new SalesOrderEntryView { Kind = SalesDocKind.OtherIn },
            "其它出库单" => new SalesOrderEntryView { Kind = SalesDocKind.OtherOut },
            // 资金单据
            "收款单"     => new MoneyDocEntryView { Kind = MoneyDocKind.Receipt },
            "付款单"     => new MoneyDocEntryView { Kind = MoneyDocKind.Payment },
            "收入单"     => new MoneyDocEntryView { Kind = MoneyDocKind.Income },
            "支出单"     => new MoneyDocEntryView { Kind = MoneyDocKind.Expense },
            "转账单"     => new MoneyDocEntryView { Kind = MoneyDocKind.Transfer },
            // 查询
            "单据查询中心" => new SalesOrderListView(),
            "库存查询中心" => new InventoryListView(),
            "订单录入"   => new Orders.OrderEntryListView(),
            // 报表分析
            "进货报表"     => new TradeReportView { Kind = TradeReportKind.Purchase },
            "销售报表"     => new TradeReportView { Kind = TradeReportKind.Sale },
            "利润报表"     => new TradeReportView { Kind = TradeReportKind.Profit },
            "现金流水"     => new TradeReportView { Kind = TradeReportKind.IncomeExpense },
            "回款报表"     => new TradeReportView { Kind = TradeReportKind.Receipt },
            "库存进出汇总" => new TradeReportView { Kind = TradeReportKind.StockSummary },
            "库存进出明细" => new TradeReportView { Kind = TradeReportKind.StockDetail },
            "库存报表"     => new InventoryListView(),
            // 辅助功能（办公小工具）
            "计算器"     => new CalculatorView(),
            "记事本"     => new NotepadView(),
            "日历"       => new CalendarView(),
            "汇率换算"   => new CurrencyView(),
            "单位换算"   => new UnitConvertView(),
            "万年历"     => new PerpetualCalendarView(),
            // 系统管理
            "打印模板"   => new PrintTemplateSettingsView(),
            "备份数据"   => CreateBackupView(BackupRestoreMode.Backup),
            "恢复数据"   => CreateBackupView(BackupRestoreMode.Restore),
            "数据迁移"   => new NewErpExportView(),
            "系统结存"   => new SettlementView(),
            "系统初始化" => new RebuildView(),
            "系统配置"   => new SystemConfigView(),
            "权限设置"   => new PermissionView(),
            "修改密码"   => new ChangePasswordView(),
            "更换操作员" => new SwitchUserView(),
            // 帮助
            "检查更新"   => CreateInfoView(InfoKind.CheckUpdate),
            "产品升级"   => CreateInfoView(InfoKind.Upgrade),
            "联系我们"   => CreateInfoView(InfoKind.Contact),
            "关于我们"   => CreateInfoView(InfoKind.About),
            // 维护信息（序列号维护）
            "维护信息"   => new LicenseView(),
            _ => CreatePlaceholder(title)
        };

        private static UIElement CreateBackupView(BackupRestoreMode mode)
        {
            var v = new BackupRestoreView { Mode = mode };
            // Mode is assigned in the object initializer, which runs after the constructor, so the
            // layout can only be fixed by this explicit call once Mode is set.
            v.ApplyMode();    // 版头/按钮按备份/恢复实例固定
            return v;
        }

        private static UIElement CreateInfoView(InfoKind kind)
        {
            var v = new InfoView { Kind = kind };
            // Kind is likewise set only after construction, so ApplyKind has to be called
            // afterwards to lay out the view for that kind.
            v.ApplyKind();    // 标题/环境/按钮按实例固定
            return v;
        }

        private static UIElement CreatePlaceholder(string title)
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(new TextBlock
            {
                Text = title, FontSize = 20, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var hint = new TextBlock
            {
                Text = "功能开发中…", FontSize = 14, Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // A resource reference rather than a fixed brush, so the hint colour follows any later
            // change to the SubTextBrush resource.
            hint.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
            panel.Children.Add(hint);
            return panel;
        }

        /// <summary>激活目标选项卡，只切换主区内容。</summary>
        private void ActivateTab(WorkTab target)
        {
            // Exactly one tab is left marked active, and it is the one whose content is shown
            // below.
            foreach (WorkTab tab in _workTabs)
                tab.IsActive = ReferenceEquals(tab, target);
            // Inactive tabs keep their view objects in _workTabs, so switching back shows the same
            // instance with its state intact.
            ContentArea.Content = target.Content;
        }

        /// <summary>点击选项卡头切换。</summary>
        private void TabHeader_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is WorkTab tab)
                ActivateTab(tab);
        }

        /// <summary>点击选项卡上的关闭按钮；关闭的是当前页时激活相邻的选项卡。</summary>
        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            // The navigation tab has CanClose false, so its close button does nothing.
            if ((sender as FrameworkElement)?.Tag is not WorkTab tab || !tab.CanClose) return;
            int index = _workTabs.IndexOf(tab);
            _workTabs.Remove(tab);
            // With three tabs open, closing the active one at index 2 leaves two, and Min(2, 1)
            // activates the new last tab; closing the tab at index 1 activates the tab that moved
            // into index 1.
            if (tab.IsActive)
                ActivateTab(_workTabs[Math.Min(index, _workTabs.Count - 1)]);
        }

        /// <summary>关闭当前选项卡。</summary>
        private void CloseActiveTab()
        {
            // Only an active tab that can be closed is removed; when navigation is active, a close
            // request does nothing.
            for (int i = 0; i < _workTabs.Count; i++)
            {
                WorkTab tab = _workTabs[i];
                if (tab.IsActive && tab.CanClose)
                {
                    _workTabs.RemoveAt(i);
                    ActivateTab(_workTabs[Math.Min(i, _workTabs.Count - 1)]);
                    return;
                }
            }
        }

        /// <summary>右键打开：目标就是右键点下去的选项卡（不切换当前页）。</summary>
        private void TabContextMenu_Opening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            WorkTab tab = (sender as FrameworkElement)?.Tag as WorkTab;
            _contextTab = tab;
            // Setting Handled cancels the menu when the header carries no WorkTab, and _contextTab
            // is then null, so the menu actions do nothing.
            if (tab == null) { e.Handled = true; return; }

            bool canCloseAny = false, canCloseOther = false;
            foreach (WorkTab t in _workTabs)
            {
                if (!t.CanClose) continue;
                canCloseAny = true;
                if (!ReferenceEquals(t, tab)) canCloseOther = true;
            }
            // Item 0 is enabled by canCloseOther and item 1 by canCloseAny, so the menu order in
            // the XAML must stay matched to these indexes.
            var menu = ((FrameworkElement)sender).ContextMenu;
            ((MenuItem)menu.Items[0]).IsEnabled = canCloseOther;
            ((MenuItem)menu.Items[1]).IsEnabled = canCloseAny;
        }

        /// <summary>关闭其它选项卡（可关闭的全关，仅保留右键点的那个）。</summary>
        private void CloseOtherTabs_Click(object sender, RoutedEventArgs e)
        {
            // _contextTab is the tab captured when the menu opened, not necessarily the active
            // tab, and the tab that is kept also becomes active.
            if (_contextTab != null) CloseTabsExcept(_contextTab);
        }

        /// <summary>关闭所有选项卡（固定「导航」保留）。</summary>
        private void CloseAllTabs_Click(object sender, RoutedEventArgs e)
        {
            CloseTabsExcept(_navTab);
        }

        /// <summary>关闭所有可关闭的选项卡，仅保留 keep。</summary>
        private void CloseTabsExcept(WorkTab keep)
        {
            // The loop runs backwards so that removal by index stays valid; keep is activated
            // afterwards even if it was not the active tab before.
            for (int i = _workTabs.Count - 1; i >= 0; i--)
            {
                WorkTab tab = _workTabs[i];
                if (tab.CanClose && !ReferenceEquals(tab, keep))
                    _workTabs.RemoveAt(i);
            }
            ActivateTab(keep);
        }
    }
}
