/*
 * Builds an in-app help page from fixed text: a table-of-contents column of buttons, one per
 * chapter, and a content panel that shows the selected chapter's title and paragraphs. The
 * constructor fills _sections from the static paragraph generators, creates the buttons from that
 * list, then selects the first chapter. Clicking a button calls SelectSection with that button's
 * index, which restyles every button and rebuilds the content panel. A button's position in
 * TocPanel and its chapter's index in _sections must stay equal, because highlighting and content
 * lookup both use the same index.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AltaVo.Views.Sys
{
    public partial class TutorialView : UserControl
    {
        /// <summary>
        /// Chapters in display order. Only BuildSections adds to this list, and nothing in this
        /// class removes entries, so the indexes captured by the TOC buttons stay valid.
        /// </summary>
        private readonly List<TutorialSection> _sections = new List<TutorialSection>();
        /// <summary>
        /// Index of the chapter last passed to SelectSection; it starts at 0 and is set before the
        /// highlight loop runs.
        /// </summary>
        private int _selectedIndex;

        public TutorialView()
        {
            InitializeComponent();
            BuildSections();
            // Must follow BuildSections, because RenderToc creates one button per existing
            // section; if it ran earlier it would create no buttons.
            RenderToc();
            // Runs after RenderToc so the highlight loop finds the buttons. It needs at least one
            // section, otherwise _sections[0] throws ArgumentOutOfRangeException.
            SelectSection(0);
        }

        /// <summary>
        /// Title and body pairs are added in the order the chapters appear. Adding a chapter here
        /// is enough to give it a TOC button, since RenderToc and SelectSection work purely by list
        /// index.
        /// </summary>
        private void BuildSections()
        {
            _sections.Add(new TutorialSection { Title = "一、快速上手", Body = QuickStart() });
            _sections.Add(new TutorialSection { Title = "二、基本资料", Body = BasicData() });
            _sections.Add(new TutorialSection { Title = "三、销售管理", Body = Sales() });
            _sections.Add(new TutorialSection { Title = "四、进货管理", Body = Purchase() });
            _sections.Add(new TutorialSection { Title = "五、库存管理", Body = Inventory() });
            _sections.Add(new TutorialSection { Title = "六、财务管理", Body = Finance() });
            _sections.Add(new TutorialSection { Title = "七、报表管理", Body = Reports() });
            _sections.Add(new TutorialSection { Title = "八、辅助工具", Body = Tools() });
            _sections.Add(new TutorialSection { Title = "九、系统设置", Body = SystemSettings() });
            _sections.Add(new TutorialSection { Title = "十、打印模板", Body = PrintTemplate() });
            _sections.Add(new TutorialSection { Title = "常见问题", Body = FAQ() });
        }

        /// <summary>
        /// Clears TocPanel first, so a second call rebuilds the buttons instead of appending
        /// another set. Buttons are added in list order, so child i belongs to _sections[i].
        /// </summary>
        private void RenderToc()
        {
            TocPanel.Children.Clear();
            for (int i = 0; i < _sections.Count; i++)
            {
                // A for loop shares its variable across iterations, so the click handler must
                // capture this copy. Capturing i would make every button call SelectSection with
                // _sections.Count after the loop ends, which would throw.
                int idx = i;
                var btn = new Button
                {
                    Content = _sections[i].Title,
                    Tag = idx,
                    Height = 32,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 0, 0, 0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    FontSize = 13,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B4423")),
                    Margin = new Thickness(0, 2, 0, 2)
                };
                // Each click re-runs the full selection, including redrawing the content, even
                // when that chapter is already selected.
                btn.Click += (s, e) =>
                {
                    SelectSection(idx);
                };
                TocPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Restyles every TOC button, giving the one at index the highlight background, bold weight
        /// and accent colour and resetting all the others, then renders that chapter. For example,
        /// selecting 3 after 0 removes the highlight from button 0 and highlights button 3, the
        /// purchase chapter.
        /// </summary>
        private void SelectSection(int index)
        {
            _selectedIndex = index;
            // Highlight selected
            for (int i = 0; i < TocPanel.Children.Count; i++)
            {
                // Only buttons are styled. TocPanel must hold nothing but the buttons RenderToc
                // adds, because child index i is compared directly with the section index.
                if (TocPanel.Children[i] is Button button)
                {
                    if (i == index)
                    {
                        // ConvertFromString returns object, hence the cast to Color; a new brush
                        // is built on every selection.
                        button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8DCC6"));
                        button.FontWeight = FontWeights.Bold;
                        button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8560C"));
                    }
                    else
                    {
                        button.Background = Brushes.Transparent;
                        button.FontWeight = FontWeights.Normal;
                        button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B4423"));
                    }
                }
            }
            // An index outside 0 to _sections.Count - 1 leaves every button unhighlighted in the
            // loop above and then throws here.
            RenderContent(_sections[index]);
        }

        /// <summary>
        /// Replaces the content panel's children with a bold title followed by one wrapped
        /// TextBlock per body paragraph. The quick-start chapter, with 17 paragraphs, yields 18
        /// children. An empty Body shows only the title.
        /// </summary>
        private void RenderContent(TutorialSection section)
        {
            ContentPanel.Children.Clear();
            // Title
            var title = new TextBlock
            {
                Text = section.Title,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8560C")),
                Margin = new Thickness(0, 0, 0, 18)
            };
            ContentPanel.Children.Add(title);

            // Body paragraphs
            foreach (var para in section.Body)
            {
                // Every paragraph gets the same style, so headings, numbered steps and bullets are
                // distinguished only by the characters inside the strings.
                var tb = new TextBlock
                {
                    Text = para,
                    FontSize = 14,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 26,
                    Margin = new Thickness(0, 0, 0, 14)
                };
                ContentPanel.Children.Add(tb);
            }
        }

        // -------------------------------------------------------
        //  Section content generators (plain paragraphs)
        // -------------------------------------------------------
        private static List<string> QuickStart() => new List<string>
        {
            "欢迎使用青禾记账！以下是新用户第一次使用软件的完整流程。",
            "【第1步】登录软件",
            "启动程序 → 在登录页选择用户名 → 输入密码（首次使用默认密码为空）→ 点击「登录」。",
            "【第2步】激活账套（首次使用）",
            "如果是新账套，登录后会自动进入激活页面 → 用微信扫描二维码关注公众号 → 把页面上的识别代码发到公众号 → 收到激活码后填入输入框 → 点击「激活」。",
            "【第3步】设置基本资料（重要！请先完成）",
            "左侧菜单点击「基本资料」→ 依次录入：商品信息、单位信息（客户/供应商）、仓库信息、结算账户、员工信息。",
            "【第4步】开账期初",
            "商品信息录入完成后，需要录入每个仓库里现有商品的库存数量和成本价。路径：左侧菜单「基本资料」→ 「商品信息」→ 双击商品进入编辑 → 在下方「仓库库存」中录入期初数量和成本价。",
            "【第5步】开始日常业务",
            "基本资料准备就绪后，就可以开始录单了：",
            "　• 销售出货：左侧菜单「销售管理」→ 「销售单」",
            "　• 采购进货：左侧菜单「进货管理」→ 「进货单」",
            "　• 收付款：左侧菜单「财务管理」→ 「收款单」/「付款单」",
            "　• 查库存：左侧菜单「库存管理」→ 「库存查询中心」",
            "　• 看报表：左侧菜单「报表管理」→ 选择对应报表",
            "💡 提示：建议在系统设置中开启「退出时自动备份」，防止数据丢失。"
        };

        /// <summary>
        /// Basic-data chapter; its bracketed sub-heading lines are ordinary paragraphs. Each
        /// generator builds a new list on every call, but BuildSections calls each one only once.
        /// </summary>
        private static List<string> BasicData() => new List<string>
        {
            "基本资料是所有业务的基础，录单之前必须先把这些信息建好。",
            "【商品信息】",
            "路径：左侧菜单「基本资料」→ 点击「商品信息」图标。",
            "操作：点击顶部「新增」按钮 → 填写商品名称、规格、单位、参考进价、参考售价 → 点击「保存」。",
            "批量导入：支持从 Excel 导入商品，点击工具栏「导入」按钮按模板格式填写。",
            "【单位信息（客户/供应商）】",
            "路径：左侧菜单「基本资料」→ 点击「单位信息」图标。",
            "一个单位可以同时是客户和供应商，在编辑界面勾选对应的类型即可。",
            "【仓库信息】",
            "路径：左侧菜单「基本资料」→ 点击「仓库信息」图标。",
            "如果只有一个仓库，建议也建一个「默认仓库」，因为所有出入库单都需要指定仓库。",
            "【结算账户】",
            "路径：左侧菜单「基本资料」→ 点击「结算账户」图标。",
            "录入您的现金、银行存款、微信、支付宝等账户，用于收付款时选择。",
            "【员工信息】",
            "路径：左侧菜单「基本资料」→ 点击「员工信息」图标。",
            "录入业务员后，销售单可以关联业务员，方便按业务员统计业绩。",
            "【收支项目】",
            "路径：左侧菜单「基本资料」→ 点击「收支项目」图标。",
            "用于收入单和支出单的明细分类，如：房租、水电、工资、运费等。",
            "⚠\uFE0F 注意：基本资料中的数据被单据引用后不能直接删除，如果要停用可以在编辑时勾选「停用」。"
        };

        /// <summary>
        /// Sales chapter. Step numbers and bullet marks are literal text, so inserting a step means
        /// renumbering the strings that follow it by hand.
        /// </summary>
        private static List<string> Sales() => new List<string>
        {
            "销售管理模块处理所有与销售相关的出入库和单据。",
            "【销售单（最常用）】",
            "路径：左侧菜单「销售管理」→ 点击「销售单」图标。",
            "操作步骤：",
            "　1. 点击「新增」创建一张空单",
            "　2. 表头选择：客户、仓库、业务员（可选）、日期",
            "　3. 明细行：点击空白行 → 在弹出的商品选择窗口中选商品 → 输入数量和单价",
            "　4. 点击「保存」，单据立即生效，库存同步减少",
            "　5. 打印：点击顶部「打印」按钮，可选择直接打印或先预览",
            "💡 快捷操作：",
            "　• Ctrl+S 保存",
            "　• 点击商品列会弹出商品选择窗口，也可以直接输入商品编码/名称快速检索",
            "【销售退货单】",
            "路径：左侧菜单「销售管理」→ 点击「销售退货单」图标。",
            "当客户退货时使用，操作与销售单相同，区别是：退货单会增加库存、冲减销售额。",
            "可以基于原销售单生成退货单：在单据查询中心找到原销售单 → 右键 → 生成退货单。",
            "【单据查询中心】",
            "路径：左侧菜单「销售管理」→ 点击「单据查询中心」图标。",
            "在这里可以查看、修改、删除、打印所有已保存的销售单和退货单。",
            "注意：单据保存后立即生效，如需修改请在查询中心直接双击编辑，或删除后重新录入。"
        };

        /// <summary>
        /// Purchase chapter, written as the mirror of the sales chapter: its text describes stock
        /// and payables moving in the opposite direction to sales.
        /// </summary>
        private static List<string> Purchase() => new List<string>
        {
            "进货管理模块处理采购入库相关的业务。",
            "【进货单】",
            "路径：左侧菜单「进货管理」→ 点击「进货单」图标。",
            "操作步骤与销售单基本一致：",
            "　1. 点击「新增」",
            "　2. 表头选择：供应商、入库仓库、日期",
            "　3. 明细行：选择商品 → 输入数量和单价",
            "　4. 保存后立即生效，库存同步增加",
            "💡 与销售单的区别：",
            "　• 往来单位是供应商（而非客户）",
            "　• 库存方向是入库（增加库存）",
            "　• 金额方向是应付（增加对供应商的欠款）",
            "【进货退货单】",
            "路径：左侧菜单「进货管理」→ 点击「进货退货单」图标。",
            "当您向供应商退货时使用，操作与进货单相同，区别是：减少库存、冲减应付账款。",
            "💡 暂估价入库：",
            "如果月底货物已到但发票未到，可以按暂估价格录入进货单，下月发票到时再做调整。"
        };

        /// <summary>
        /// Inventory chapter covering the stock query view, stocktaking, transfers and other
        /// inbound and outbound documents, all as plain paragraphs.
        /// </summary>
        private static List<string> Inventory() => new List<string>
        {
            "库存管理模块处理非销售/进货类的库存变动，以及查看当前库存状态。",
            "【库存查询中心】",
            "路径：左侧菜单「库存管理」→ 点击「库存查询中心」图标。",
            "实时查看每个仓库中每种商品的：数量、单价（移动加权平均）、金额。",
            "支持按商品分类、仓库筛选，也可以直接搜索商品名称。",
            "【盘点单】",
            "路径：左侧菜单「库存管理」→ 点击「盘点单」图标。",
            "定期对实物库存进行核对：",
            "　1. 选择盘点仓库",
            "　2. 系统自动列出该仓库所有商品及其账面数量",
            "　3. 在「盘点数量」列填写实际清点的数量",
            "　4. 保存后，系统自动按盘盈/盘亏调整库存",
            "💡 盘点小技巧：",
            "　• 盘点前建议先停止该仓库的出入库操作",
            "　• 可以先打印盘点表（空白表），手工清点后再录入系统",
            "【调拨单】",
            "路径：左侧菜单「库存管理」→ 点击「调拨单」图标。",
            "用于多仓库之间的货物转移：选择调出仓库和调入仓库，录入商品和数量。",
            "保存后，调出仓库减少库存，调入仓库增加库存，总库存不变。",
            "【其它入库单 / 其它出库单】",
            "路径：左侧菜单「库存管理」→ 点击对应图标。",
            "用于非销售/进货/调拨的库存变动，例如：",
            "　• 其它入库：赠品入库、盘盈入库、借入归还等",
            "　• 其它出库：样品出库、盘亏出库、借出等"
        };

        /// <summary>
        /// Finance chapter for receipt, payment, income, expense and transfer documents. The text
        /// describes behaviour, but nothing in this class enforces it.
        /// </summary>
        private static List<string> Finance() => new List<string>
        {
            "财务管理模块处理资金的收入、支出、收付款和账户间转账。",
            "【收款单】",
            "路径：左侧菜单「财务管理」→ 点击「收款单」图标。",
            "当客户付款给您时使用：",
            "　1. 选择客户",
            "　2. 选择结算账户（如：现金、工商银行、微信）",
            "　3. 填写收款金额",
            "　4. 保存后立即生效：现金/银行增加，应收账款减少）",
            "💡 核销应收：",
            "在收款单中可以选择对应核销的销售单，系统会自动勾对，方便查看客户的欠款余额。",
            "【付款单】",
            "路径：左侧菜单「财务管理」→ 点击「付款单」图标。",
            "当您向供应商付款时使用，操作与收款单类似。保存后：账户减少，应付账款减少。",
            "【收入单】",
            "路径：左侧菜单「财务管理」→ 点击「收入单」图标。",
            "记录与销售无关的收入，如：利息收入、押金收入、其他业务收入等。",
            "不需要选择往来单位，只需选择收支项目和金额。",
            "【支出单】",
            "路径：左侧菜单「财务管理」→ 点击「支出单」图标。",
            "记录日常经营费用，如：房租、水电、工资、运费、办公用品等。",
            "操作：选择收支项目 → 填写金额 → 选择结算账户 → 保存。",
            "【转账单】",
            "路径：左侧菜单「财务管理」→ 点击「转账单」图标。",
            "用于账户间资金转移，如：现金存银行、银行转微信等。",
            "选择转出账户和转入账户，填写金额即可。"
        };

        /// <summary>
        /// Reports chapter. The shared query steps are listed once at the top, and each report then
        /// gets a heading, a menu path and a short description.
        /// </summary>
        private static List<string> Reports() => new List<string>
        {
            "报表管理模块提供各维度的数据统计和经营分析。",
            "【如何查询报表】",
            "所有报表的查询方式基本一致：",
            "　1. 选择日期范围（必填）",
            "　2. 根据报表类型选择筛选条件（如：仓库、业务员、商品分类）",
            "　3. 点击「查询」按钮生成报表",
            "　4. 点击「导出 Excel」可以保存为 Excel 文件",
            "【销售报表】",
            "路径：左侧菜单「报表管理」→ 点击「销售报表」图标。",
            "统计指定时间段的销售数量、销售额、毛利。支持按商品、客户、业务员分组查看。",
            "【进货报表】",
            "路径：左侧菜单「报表管理」→ 点击「进货报表」图标。",
            "统计指定时间段的采购数量、采购金额。支持按商品、供应商分组。",
            "【利润报表】",
            "路径：左侧菜单「报表管理」→ 点击「利润报表」图标。",
            "核心经营报表！销售收入减去销售成本（按移动加权平均计算），得到毛利润。",
            "【现金流水】",
            "路径：左侧菜单「报表管理」→ 点击「现金流水」图标。",
            "查看所有收入和支出的明细流水，相当于一张电子版的现金/银行存款日记账。",
            "每笔记录包含：日期、收支项目、金额、关联单据号。",
            "【回款报表】",
            "路径：左侧菜单「报表管理」→ 点击「回款报表」图标。",
            "统计客户的回款情况，与销售报表对照可以看出哪些客户欠款较多。",
            "【库存进出汇总 / 明细】",
            "路径：左侧菜单「报表管理」→ 点击对应图标。",
            "　• 汇总表：按商品统计 期初 / 本期入库 / 本期出库 / 期末 数量和金额",
            "　• 明细表：逐笔展示每一次出入库，适合追溯某商品的完整流转过程",
            "【库存报表】",
            "路径：左侧菜单「报表管理」→ 点击「库存报表」图标。",
            "与「库存查询中心」相同，展示当前时点的库存结存。"
        };

        /// <summary>
        /// Tools chapter. Its last paragraph refers to chapter ten by the title text used in
        /// BuildSections, so renaming that title leaves this reference out of step.
        /// </summary>
        private static List<string> Tools() => new List<string>
        {
            "辅助工具模块提供一些实用小工具。",
            "【计算器】",
            "路径：左侧菜单「辅助工具」→ 点击「计算器」图标。",
            "内置标准计算器，录单时如果需要临时算价可以快速调出。",
            "【记事本】",
            "路径：左侧菜单「辅助工具」→ 点击「记事本」图标。",
            "一个简单的便签本，方便记录临时想法或待办事项。内容自动保存。",
            "【日历 / 万年历】",
            "路径：左侧菜单「辅助工具」→ 点击对应图标。",
            "　• 日历：公历日历，可查看日程",
            "　• 万年历：包含农历、节气、宜忌信息",
            "【汇率换算】",
            "路径：左侧菜单「辅助工具」→ 点击「汇率换算」图标。",
            "支持主要货币之间的换算。",
            "【单位换算】",
            "路径：左侧菜单「辅助工具」→ 点击「单位换算」图标。",
            "支持长度、重量、面积、体积等常用单位换算。",
            "【打印模板】",
            "路径：左侧菜单「辅助工具」→ 点击「打印模板」图标。",
            "自定义各类单据的打印格式，详细介绍见「十、打印模板」。"
        };

        private static List<string> SystemSettings() => new List<string>
        {
            "系统设置模块管理软件的运行参数、用户权限和数据安全。",
            "【权限设置】",
            "路径：左侧菜单「系统设置」→ 点击「权限设置」图标。",
            "重要功能！用于设置不同操作员可以使用哪些功能。",
            "操作：",
            "　1. 先在「基本资料 → 员工信息」中添加操作员",
            "　2. 在这里为每个操作员设置初始密码和权限",
            "　3. 权限按模块和功能点细分，勾选即表示允许使用",
            "⚠\uFE0F 默认管理员账号拥有所有权限，请勿随意取消管理员权限！",
            "【修改密码】",
            "路径：左侧菜单「系统设置」→ 点击「修改密码」图标。",
            "每个操作员都可以在这里修改自己的登录密码。",
            "【更换操作员】",
            "路径：左侧菜单「系统设置」→ 点击「更换操作员」图标。",
            "不退出软件直接切换登录用户。不同操作员登录后看到的功能根据其权限而定。",
            "【备份数据】",
            "路径：左侧菜单「系统设置」→ 点击「备份数据」图标。",
            "手动备份当前账套数据到指定位置。强烈建议定期备份！",
            "【恢复数据】",
            "路径：左侧菜单「系统设置」→ 点击「恢复数据」图标。",
            "从之前的备份文件恢复数据。恢复操作会覆盖当前数据，请谨慎操作！",
            "💡 自动备份：在「系统配置」中可以开启「退出时自动备份」，软件每次关闭时会自动备份。",
            "【系统结存】",
            "路径：左侧菜单「系统设置」→ 点击「系统结存」图标。",
            "月末/年末结账操作，结账后当期数据不可修改。建议在确认所有数据无误后再执行。",
            "【系统初始化】",
            "路径：左侧菜单「系统设置」→ 点击「系统初始化」图标。",
            "清空所有业务数据但保留基本资料。相当于重新开账。⚠\uFE0F 操作前请务必备份！",
            "【系统配置】",
            "路径：左侧菜单「系统设置」→ 点击「系统配置」图标。",
            "在这里设置：是否启动自动备份、默认仓库、小数位数等系统参数。",
            "【关于我们 / 检查更新 / 联系我们 / 产品升级】",
            "路径：左侧菜单「系统设置」→ 点击对应图标。",
            "查看软件版本、检查新版本、联系客服。"
        };

        /// <summary>
        /// Print-template chapter. The paper sizes in millimetres are only help text and drive no
        /// layout in this class.
        /// </summary>
        private static List<string> PrintTemplate() => new List<string>
        {
            "打印模板自定义功能允许您根据业务需要调整单据的打印格式。",
            "【如何使用打印模板】",
            "路径：左侧菜单「辅助工具」→ 点击「打印模板」图标。",
            "或者在录单界面：保存单据后点击顶部「打印」按钮 → 在打印预览窗口点击「编辑模板」。",
            "【模板设置内容】",
            "　1. 表头：公司名称、单据标题、单据编号、日期、往来单位、仓库等字段的位置和显示",
            "　2. 明细：商品表格的列（商品编码、名称、规格、单位、数量、单价、金额）",
            "　3. 表尾：合计金额、制单人、审核人、备注等",
            "　4. 纸张设置：支持 A4 纸、2等分（A5高度）、3等分（A6高度），以及自定义纸张",
            "【纸张设置详解】",
            "　• A4纸：最常用的标准纸张，210×297mm",
            "　• 2等分：把A4纸沿高度对半分（210×148.5mm），适合打印一式两联的单据",
            "　• 3等分：把A4纸沿高度三等分（210×99mm），适合带孔的连续打印纸",
            "　• 自定义：特殊尺寸的纸张，手动输入宽度和高度",
            "【每种单据独立模板】",
            "系统支持13种单据各存一套独立模板：",
            "销售单、销售退货单、进货单、进货退货单、盘点单、调拨单、其它入库单、其它出库单、收款单、付款单、收入单、支出单、转账单。",
            "💡 模板会自动保存，下次打印同类型单据时使用最新模板。"
        };

        /// <summary>
        /// FAQ chapter. Each question and its answer are separate paragraphs, and an answer can run
        /// over several paragraphs, as Q6 and Q7 do.
        /// </summary>
        private static List<string> FAQ() => new List<string>
        {
            "以下是用户最常遇到的问题，点击问题可快速跳转。",
            "Q1：软件怎么使用？第一次使用的完整流程",
            "答：参见本教程第一章「快速上手」，按5个步骤依次完成：登录 → 激活账套 → 录入基本资料 → 开账期初 → 开始录单。",
            "Q2：如何新增一个商品？",
            "答：左侧菜单「基本资料」→「商品信息」→ 点击「新增」按钮 → 填写商品信息 → 保存。也可以用 Excel 批量导入。",
            "Q3：如何修改已保存的单据？",
            "答：左侧菜单「销售管理」→「单据查询中心」→ 找到要修改的单据 → 双击打开 → 修改后保存。也可以删除后重新录入。",
            "Q4：库存不准了怎么办？",
            "答：使用盘点单进行调整。路径：左侧菜单「库存管理」→「盘点单」→ 选择仓库 → 录入实际盘点数量 → 保存，系统自动调整库存。",
            "Q5：如何查看某个客户的欠款？",
            "答：左侧菜单「报表管理」→「回款报表」→ 选择日期范围 → 查询。或者打开该客户的单位信息，查看「应收账款」余额。",
            "Q6：数据存在哪里？会丢失吗？",
            "答：数据库是本地 SQLite 文件，存储在用户目录下的「青禾记账」文件夹中。为防止意外，建议：",
            "　• 在「系统设置 → 系统配置」中开启「退出时自动备份」",
            "　• 定期手动备份到U盘或云盘",
            "Q7：如何添加新的操作员并设置权限？",
            "答：第1步：左侧菜单「基本资料」→「员工信息」→ 添加员工。",
            "　　第2步：左侧菜单「系统设置」→「权限设置」→ 找到该员工 → 勾选允许的功能 → 设置密码。",
            "Q8：打印效果不对，怎么调整？",
            "答：在单据界面点击「打印」→ 在预览窗口点击「编辑模板」。调整表头、明细、表尾的字段位置，或修改纸张设置（A4/2等分/3等分）。修改后自动保存。",
            "Q9：如何导出报表到 Excel？",
            "答：查询报表后，点击报表界面顶部的「导出Excel」按钮 → 选择保存位置 → 确定。",
            "Q10：换电脑了怎么办？",
            "答：在旧电脑上「系统设置」→「备份数据」→ 备份到U盘。在新电脑安装软件后「系统设置」→「恢复数据」→ 选择U盘中的备份文件即可。",
            "Q11：忘记密码了怎么办？",
            "答：联系系统管理员在「系统设置 → 权限设置」中为您重置密码。如果所有密码都忘了，请联系客服。",
            "Q12：如何录入期初库存？",
            "答：左侧菜单「基本资料」→「商品信息」→ 双击商品进入编辑 → 在下方「仓库库存」区域，为每个仓库录入数量和成本价 → 保存。"
        };
    }

    /// <summary>
    /// Plain data holder for one chapter: the title used by both the TOC and the content panel, and
    /// the paragraphs RenderContent shows one TextBlock each.
    /// </summary>
    public class TutorialSection
    {
        public string Title { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a section created without a body renders
        /// its title alone instead of throwing in RenderContent's foreach.
        /// </summary>
        public List<string> Body { get; set; } = new List<string>();
    }
}
