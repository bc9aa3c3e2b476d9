/*
 * Fills IconPanel with six fixed basic-data entry icons through UIHelper.AddIcon. Each icon gets a
 * title, a short label and a color, and the icons are added in call order.
 */
using System.Windows;
using System.Windows.Controls;
using AltaVo.Helpers;

namespace AltaVo.Views.Modules
{
    /// <summary>
    /// 基础资料：商品、员工、单位、结算账户、仓库、收支项目六大核心资料。
    /// </summary>
    public partial class BasicDataView : UserControl
    {
        public BasicDataView()
        {
            InitializeComponent();
            UIHelper.AddIcon(IconPanel, "商品信息", "商品", UIHelper.Blue);
            UIHelper.AddIcon(IconPanel, "员工信息", "员工", UIHelper.Green);
            UIHelper.AddIcon(IconPanel, "单位信息", "单位", UIHelper.Orange);
            UIHelper.AddIcon(IconPanel, "结算账户", "账户", UIHelper.Purple);
            UIHelper.AddIcon(IconPanel, "仓库信息", "仓库", UIHelper.Teal);
            UIHelper.AddIcon(IconPanel, "收支项目", "收支", UIHelper.Red);
        }
    }
}
