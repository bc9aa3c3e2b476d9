/*
 * Adds the system management entry icons to IconPanel through UIHelper.AddIcon, in call order.
 * Each icon has a title, a short label and a color. Only the permission icon depends on the
 * current operator.
 */
using System.Windows.Controls;
using AltaVo.Helpers;

namespace AltaVo.Views.Modules
{
    /// <summary>
    /// 系统管理：备份/恢复/结存/初始化/配置 + 检查更新/产品升级 + 联系我们/关于我们。
    /// 「权限设置」只有 admin 管理员可见；修改密码/更换操作员则是所有人都能用（不然没法自己改密码）。
    /// </summary>
    public partial class SystemManagementView : UserControl
    {
        public SystemManagementView()
        {
            InitializeComponent();
            UIHelper.AddIcon(IconPanel, "备份数据", "备份", UIHelper.Blue);
            UIHelper.AddIcon(IconPanel, "恢复数据", "恢复", UIHelper.Green);
            UIHelper.AddIcon(IconPanel, "系统结存", "结存", UIHelper.Purple);
            UIHelper.AddIcon(IconPanel, "系统初始化", "重建", UIHelper.Red);
            UIHelper.AddIcon(IconPanel, "系统配置", "配置", UIHelper.Blue);
            // App.IsAdmin is read once, when the view is constructed. The panel shows or hides
            // "权限设置" for whoever is the operator at that time.
            if (App.IsAdmin)
                UIHelper.AddIcon(IconPanel, "权限设置", "权限", UIHelper.Orange);
            UIHelper.AddIcon(IconPanel, "修改密码", "密码", UIHelper.Purple);
            UIHelper.AddIcon(IconPanel, "更换操作员", "换员", UIHelper.Teal);
            UIHelper.AddIcon(IconPanel, "检查更新", "更新", UIHelper.Blue);
            UIHelper.AddIcon(IconPanel, "产品升级", "升级", UIHelper.Green);
            UIHelper.AddIcon(IconPanel, "联系我们", "联系", UIHelper.Orange);
            UIHelper.AddIcon(IconPanel, "关于我们", "关于", UIHelper.Blue);
            UIHelper.AddIcon(IconPanel, "维护信息", "维护", UIHelper.Teal);
        }
    }
}
