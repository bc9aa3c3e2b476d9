/*
 * Fills IconPanel with entry icons for one business module, chosen at construction by a switch
 * over BusinessModule. Each case adds its icons through UIHelper.AddIcon in a fixed order.
 * "单据查询中心" appears under both Sales and Purchase.
 */
using System.Windows.Controls;
using AltaVo.Helpers;

namespace AltaVo.Views.Modules
{
    /// <summary>
    /// 新单处理：销售单据、进货单据、库存单据（盘点、调拨、其他入库/出库）、财务单据。
    /// </summary>
    public partial class BusinessEntryView : UserControl
    {
        /// <summary>
        /// Parameterless construction shows the sales icons.
        /// </summary>
        public BusinessEntryView() : this(BusinessModule.Sales) { }

        /// <summary>按所属模块只添加该模块下的图标，避免同一窗口内出现其他模块的入口。</summary>
        public BusinessEntryView(BusinessModule module)
        {
            InitializeComponent();
            AddIcons(module);
        }

        private void AddIcons(BusinessModule module)
        {
            // A BusinessModule value with no case here adds no icons and leaves the panel empty.
            switch (module)
            {
                case BusinessModule.Sales:
                    UIHelper.AddIcon(IconPanel, "销售单", "销售", UIHelper.Blue);
                    UIHelper.AddIcon(IconPanel, "销售退货单", "销退", UIHelper.Orange);
                    UIHelper.AddIcon(IconPanel, "单据查询中心", "查询", UIHelper.Teal);
                    break;
                case BusinessModule.Purchase:
                    UIHelper.AddIcon(IconPanel, "进货单", "进货", UIHelper.Blue);
                    UIHelper.AddIcon(IconPanel, "进货退货单", "进退", UIHelper.Orange);
                    UIHelper.AddIcon(IconPanel, "订单录入", "订单", UIHelper.Purple);
                    UIHelper.AddIcon(IconPanel, "单据查询中心", "查询", UIHelper.Teal);
                    break;
                case BusinessModule.Inventory:
                    UIHelper.AddIcon(IconPanel, "盘点单", "盘点", UIHelper.Green);
                    UIHelper.AddIcon(IconPanel, "调拨单", "调拨", UIHelper.Purple);
                    UIHelper.AddIcon(IconPanel, "其它入库单", "入库", UIHelper.Green);
                    UIHelper.AddIcon(IconPanel, "其它出库单", "出库", UIHelper.Orange);
                    UIHelper.AddIcon(IconPanel, "库存查询中心", "库存", UIHelper.Teal);
                    break;
                case BusinessModule.Finance:
                    UIHelper.AddIcon(IconPanel, "收款单", "收款", UIHelper.Green);
                    UIHelper.AddIcon(IconPanel, "付款单", "付款", UIHelper.Red);
                    UIHelper.AddIcon(IconPanel, "收入单", "收入", UIHelper.Green);
                    UIHelper.AddIcon(IconPanel, "支出单", "支出", UIHelper.Red);
                    UIHelper.AddIcon(IconPanel, "转账单", "转账", UIHelper.Purple);
                    break;
            }
        }
    }
}
