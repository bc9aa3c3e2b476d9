/*
 * Plain settings classes for a print template, with no behavior of their own. They cover which
 * header fields and detail columns appear, on/off switches for footer items, paper size and
 * margins, and an export package that groups several templates. By default every field, column and
 * footer item is visible. The default paper is "A4" at 210 × 297, the A4 size in millimetres, not
 * landscape, with margins of 5.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AltaVo.Models.Printing
{
    public class PrintFieldSetting
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class PrintColumnSetting
    {
        public string Key { get; set; }
        public string Header { get; set; }
        /// <summary>
        /// Width and Align are stored exactly as given, and nothing here checks their range or
        /// allowed values.
        /// </summary>
        public double Width { get; set; }
        public string Align { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class PrintFooterSetting
    {
        public bool ShowTotal { get; set; } = true;
        public bool ShowAmountInWords { get; set; } = true;
        public bool ShowHandler { get; set; } = true;
        public bool ShowPaid { get; set; } = true;
        public bool ShowAccount { get; set; } = true;
        public bool ShowDiscount { get; set; } = true;
        public bool ShowDocumentReceivable { get; set; } = true;
        public bool ShowTotalReceivable { get; set; } = true;
        public bool ShowSignature { get; set; } = true;
        public bool ShowPrintDate { get; set; } = true;
        /// <summary>
        /// CustomText has no default, so it stays null until it is set.
        /// </summary>
        public string CustomText { get; set; }
    }

    public class PrintPaperSetting
    {
        /// <summary>
        /// Size, Width and Height are independent. Changing Size does not update the numbers, and
        /// setting Landscape does not swap Width and Height.
        /// </summary>
        public string Size { get; set; } = "A4";
        public double Width { get; set; } = 210;
        public double Height { get; set; } = 297;
        public bool Landscape { get; set; }
        public double MarginTop { get; set; } = 5;
        public double MarginBottom { get; set; } = 5;
        public double MarginLeft { get; set; } = 5;
        public double MarginRight { get; set; } = 5;
    }

    /// <summary>
    /// 多单据打印模板导出包格式
    /// </summary>
    public class PrintTemplatePackage
    {
        public string Format { get; set; }
        public int Version { get; set; }
        public string DocKey { get; set; }
        public string DocTypeName { get; set; }
        public string ExportedAt { get; set; }
        /// <summary>
        /// Templates starts as an empty list, so it is null only if it is explicitly set to null.
        /// </summary>
        public List<PrintTemplate> Templates { get; set; } = new List<PrintTemplate>();
    }

    public class PrintTemplate
    {
        public string DocKey { get; set; }
        public string StyleName { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Body text defaults to size 12 and the title to size 20; no bounds are enforced.
        /// </summary>
        public double FontSize { get; set; } = 12;
        public double TitleFontSize { get; set; } = 20;
        public bool ShowCompany { get; set; } = true;
        public List<PrintFieldSetting> Header { get; set; } = new List<PrintFieldSetting>();
        public List<PrintColumnSetting> Columns { get; set; } = new List<PrintColumnSetting>();
        /// <summary>
        /// Footer and Paper are created with their own defaults, so a new template already has
        /// footer and paper settings without further setup.
        /// </summary>
        public PrintFooterSetting Footer { get; set; } = new PrintFooterSetting();
        public PrintPaperSetting Paper { get; set; } = new PrintPaperSetting();
    }
}
