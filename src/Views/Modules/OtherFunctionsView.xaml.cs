/*
 * Adds eight fixed utility and system-helper entry icons to IconPanel through UIHelper.AddIcon, in
 * call order. Each icon has a title, a short label and a color; the "数据迁移" entry is labelled "恢复".
 */
using System.Windows.Controls;
using AltaVo.Helpers;

namespace AltaVo.Views.Modules
{
    /// <summary>
    /// 其它功能：辅助工具与系统辅助功能汇总入口。
    /// </summary>
    public partial class OtherFunctionsView : UserControl
    {
        public OtherFunctionsView()
        {
            InitializeComponent();
            UIHelper.AddIcon(IconPanel, "数据迁移", "恢复", UIHelper.Green);
            UIHelper.AddIcon(IconPanel, "计算器", "计算", UIHelper.Blue);
            UIHelper.AddIcon(IconPanel, "记事本", "记事", UIHelper.Orange);
            UIHelper.AddIcon(IconPanel, "日历", "日历", UIHelper.Green);
            UIHelper.AddIcon(IconPanel, "汇率换算", "汇率", UIHelper.Purple);
            UIHelper.AddIcon(IconPanel, "单位换算", "换算", UIHelper.Teal);
            UIHelper.AddIcon(IconPanel, "万年历", "万年", UIHelper.Blue);
            UIHelper.AddIcon(IconPanel, "打印模板", "打印", UIHelper.Teal);
        }
    }
}
