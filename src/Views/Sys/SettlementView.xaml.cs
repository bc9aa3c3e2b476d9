/*
 * Asks for a warning confirmation that all documents will be cleared, then calls
 * SystemService.Settle. Success gives an information box. Any exception is caught and its message
 * shown as an error. The tab stays open in both cases.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AltaVo.Helpers;
using AltaVo.Services;

namespace AltaVo.Views.Sys
{
    /// <summary>系统结存：加权平均成本固化为期初成本价，清空全部单据。</summary>
    public partial class SettlementView : UserControl
    {
        public SettlementView()
        {
            InitializeComponent();
        }

        private void Settle_Click(object sender, RoutedEventArgs e)
        {
            // Cancel or closing the message box returns without calling Settle.
            if (MessageBox.Show("确定要进行系统结存吗？\n\n全部单据将被清空且无法找回，请确认已备份数据。",
                "系统结存", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            try
            {
                SystemService.Settle();
                MessageBox.Show("系统结存完成。", "系统结存", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("结存失败：" + ex.Message, "系统结存", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => UIHelper.RequestCloseCurrentTab();
    }
}
