/*
 * Adds eight fixed report entry icons to IconPanel through UIHelper.AddIcon, in call order. Each
 * icon has a title, a short label and a color, covering purchase, sales, stock, profit, cash flow,
 * collection and stock movement reports.
 */
using System.Windows.Controls;
using AltaVo.Helpers;

namespace AltaVo.Views.Modules
{
    /// <summary>
    /// 报表查询：销售/进货/库存/现金流水/回款/利润等统计报表入口。
    /// </summary>
    public partial class ReportQueryView : UserControl
    {
        public ReportQueryView()
        {
            InitializeComponent();
            UIHelper.AddIcon(IconPanel, "进货报表", "进货", UIHelper.Blue);
            UIHelper.AddIcon(IconPanel, "销售报表", "销售", UIHelper.Green);
            UIHelper.AddIcon(IconPanel, "库存报表", "库存", UIHelper.Teal);
            UIHelper.AddIcon(IconPanel, "利润报表", "利润", UIHelper.Orange);
            UIHelper.AddIcon(IconPanel, "现金流水", "流水", UIHelper.Teal);
            UIHelper.AddIcon(IconPanel, "回款报表", "回款", UIHelper.Blue);
            UIHelper.AddIcon(IconPanel, "库存进出汇总", "进出汇总", UIHelper.Green);
            UIHelper.AddIcon(IconPanel, "库存进出明细", "进出明细", UIHelper.Purple);
        }
    }
}
