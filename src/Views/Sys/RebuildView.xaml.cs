/*
 * Asks for a warning confirmation, then passes the three keep checkboxes (products, inventory,
 * documents) to SystemService.Rebuild. Comparing IsChecked with true turns an unset three-state
 * value into false, so that data is not kept. Any exception is caught and shown with its message,
 * and the tab stays open either way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    /// <summary>系统初始化：按勾选保留商品/库存/单据，其余业务数据清空。</summary>
    public partial class RebuildView : UserControl
    {
        public RebuildView()
        {
            InitializeComponent();
        }

        private void Rebuild_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要进行系统初始化吗？\n\n未勾选保留的数据将被清空且无法找回，请确认已备份数据。",
                "系统初始化", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            try
            {
                SystemService.Rebuild(KeepProductsCheck.IsChecked == true, KeepInventoryCheck.IsChecked == true,
                    KeepDocumentsCheck.IsChecked == true);
                MessageBox.Show("系统初始化完成。", "系统初始化", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("初始化失败：" + ex.Message, "系统初始化", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => UIHelper.RequestCloseCurrentTab();
    }
}
