/*
 * Lays out a PrintData record as a WPF FlowDocument sized to a PrintTemplate's paper, and Print
 * passes that document's paginator to a PrintDialog. Build sets the page size, margins and font,
 * then appends blocks in a fixed order: title, header fields, the item table with an optional
 * total row, and the footer. Template entries decide order, visibility and labels, while data
 * entries the template never names are still appended after the template's own. Column widths stay
 * in millimetres until the table is built, and the total row can spell the amount in Chinese
 * capital numerals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AltaVo.Models.Printing;

namespace AltaVo.Services
{
    /// <summary>
    /// 把「打印数据 PrintData」按照「打印模板 PrintTemplate」的设定排版成一份 WPF
    /// FlowDocument，供预览与实际打印共用同一套渲染。
    /// </summary>
    public static class PrintRenderer
    {
        /// <summary>单据头每行输出的字段个数。</summary>
        private const int FieldsPerLine = 4;

        /// <summary>表格边框预留的宽度（毫米）。</summary>
        private const double TableBorderAllowanceMm = 2;

        /// <summary>同一行字段之间的分隔空格。</summary>
        private const string FieldGap = "        ";

        /// <summary>把毫米转换成 WPF 设备无关像素（1in = 96dip = 25.4mm）。</summary>
        public static double MmToDip(double mm)
        {
            // Example: 25.4 mm gives 96 dip, and an A4 width of 210 mm gives about 793.7 dip.
            return mm / 25.4 * 96;
        }

        /// <summary>按模板与数据构造打印/预览用的 FlowDocument。</summary>
        public static FlowDocument Build(PrintData data, PrintTemplate template)
        {
            // A null data or template yields an empty document rather than an exception, so Print
            // then prints that empty document.
            if (data == null || template == null)
                return new FlowDocument();

            PrintPaperSetting paper = template.Paper;
            // Paper size and margins come from the template in millimetres and are converted once
            // here; the same values set both the page box and the column width below.
            double paperWidth = MmToDip(PrintTemplateService.PaperWidthMm(template));
            double paperHeight = MmToDip(PrintTemplateService.PaperHeightMm(template));
            Thickness margin = new Thickness(
                MmToDip(paper.MarginLeft),
                MmToDip(paper.MarginTop),
                MmToDip(paper.MarginRight),
                MmToDip(paper.MarginBottom));

            // A template font size of zero or less falls back to 12. ColumnWidth is the full width
            // between the margins, so text lays out as one column across the page; the 50 dip
            // floor keeps it positive when the margins exceed the paper width.
            FlowDocument document = new FlowDocument
            {
                FontFamily = new FontFamily("微软雅黑"),
                FontSize = template.FontSize > 0 ? template.FontSize : 12,
                Background = Brushes.White,
                PageWidth = paperWidth,
                PageHeight = paperHeight,
                PagePadding = margin,
                ColumnWidth = Math.Max(50, paperWidth - margin.Left - margin.Right)
            };

            // The call order fixes the order of blocks on the page; each helper only appends to
            // document.Blocks.
            AppendTitle(document, data, template);
            AppendHeaderFields(document, data, template);
            AppendTable(document, data, template);
            AppendFooter(document, data, template);

            return document;
        }

        /// <summary>按模板弹出打印对话框并打印数据。</summary>
        public static void Print(PrintData data, PrintTemplate template, PrintDialog dialog, string jobName)
        {
            if (dialog == null)
                return;
            // Because the document is built here, a footer print date, when shown, carries the
            // time of this call; an empty or null job name becomes the default label.
            FlowDocument document = Build(data, template);
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,
                string.IsNullOrEmpty(jobName) ? "打印" : jobName);
        }

        #region 各区域渲染

        /// <summary>标题区：可选的单位名称 + 单据标题。</summary>
        private static void AppendTitle(FlowDocument document, PrintData data, PrintTemplate template)
        {
            // A non-empty template title overrides the data's title; a null data title becomes an
            // empty paragraph.
            string title = string.IsNullOrEmpty(template.Title) ? (data.Title ?? string.Empty) : template.Title;
            // Example: with the default size 20, the company line is drawn at 20 and the title at
            // Math.Round(15) = 15; a title size of 12 gives 12 and 9, and the 9 is raised to the
            // floor of 10.
            double titleSize = template.TitleFontSize > 0 ? template.TitleFontSize : 20;
            if (template.ShowCompany)
            {
                // The company name is read from settings on every render and trimmed; a blank
                // value drops the company line even when ShowCompany is on.
                string company = SettingsService.Get(SystemService.KeyCompanyName, string.Empty).Trim();
                if (company.Length > 0)
                {
                    document.Blocks.Add(new Paragraph(new Run(company))
                    {
                        FontSize = titleSize,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 2)
                    });
                }
            }

            document.Blocks.Add(new Paragraph(new Run(title))
            {
                FontSize = Math.Max(10, Math.Round(titleSize * 0.75)),
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            });
        }

        /// <summary>单据头：按模板里的字段顺序与可见性输出，4 个字段一行。</summary>
        private static void AppendHeaderFields(FlowDocument document, PrintData data, PrintTemplate template)
        {
            // Without a header list nothing is written, not even a remark that ResolveHeaderField
            // could otherwise fill from data.Remark.
            if (data.Header == null)
                return;

            List<string> parts = new List<string>();
            // Keys are recorded before the visibility test. A field the template hides is
            // therefore also kept out of the second pass over data.Header, and a key repeated in
            // the template is handled only once.
            HashSet<string> usedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (PrintFieldSetting setting in template.Header ?? new List<PrintFieldSetting>())
            {
                if (setting == null || !usedKeys.Add(setting.Key) || !setting.Visible)
                    continue;
                PrintField field = ResolveHeaderField(data, setting.Key);
                // Fields with no value are dropped, but their key stays in usedKeys.
                if (field == null || string.IsNullOrEmpty(field.Value))
                    continue;
                // A template DisplayName overrides the data label; with neither, the value is
                // printed alone without a colon.
                string label = string.IsNullOrEmpty(setting.DisplayName) ? (field.Label ?? string.Empty) : setting.DisplayName;
                string content = label.Length > 0 ? label + "：" + field.Value : field.Value;
                // The remark gets its own full-width paragraph. Pending fields are flushed first
                // so they keep their place before it, and the buffer is cleared so they are not
                // written twice.
                if (setting.Key == "Remark")
                {
                    AppendHeaderLines(document, parts);
                    parts.Clear();
                    document.Blocks.Add(new Paragraph(new Run(content))
                    {
                        Margin = new Thickness(0, 0, 0, 4)
                    });
                    continue;
                }
                parts.Add(content);
            }

            // Data fields the template never mentioned follow the template's fields, in data
            // order, with their own labels.
            foreach (PrintField field in data.Header)
            {
                if (field != null && !string.IsNullOrEmpty(field.Value) && usedKeys.Add(field.Key))
                {
                    parts.Add(string.IsNullOrEmpty(field.Label) ? field.Value : field.Label + "：" + field.Value);
                }
            }

            // Flushes whatever remains, including fields gathered after a remark.
            AppendHeaderLines(document, parts);
        }

        /// <summary>把扁平字段按 FieldsPerLine 个一行输出，字段之间以 FieldGap 分隔。</summary>
        private static void AppendHeaderLines(FlowDocument document, List<string> parts)
        {
            // Example: six parts give two paragraphs, the first with parts 0 to 3 joined by
            // FieldGap and the second with parts 4 and 5; an empty list writes nothing.
            for (int i = 0; i < parts.Count; i += FieldsPerLine)
            {
                StringBuilder line = new StringBuilder();
                for (int j = i; j < Math.Min(i + FieldsPerLine, parts.Count); j++)
                {
                    if (line.Length > 0) line.Append(FieldGap);
                    line.Append(parts[j]);
                }
                document.Blocks.Add(new Paragraph(new Run(line.ToString())) { Margin = new Thickness(0, 0, 0, 4) });
            }
        }

        /// <summary>取单据头字段；备注字段在单据头里没有值时改用数据自带的备注。</summary>
        private static PrintField ResolveHeaderField(PrintData data, string key)
        {
            // A header field with a value wins. Otherwise the remark key falls back to the trimmed
            // data.Remark, and any other key returns the field as found, possibly null or empty,
            // which the caller skips.
            PrintField field = FindField(data.Header, key);
            if (field != null && !string.IsNullOrEmpty(field.Value)) return field;
            if (key == "Remark" && !string.IsNullOrWhiteSpace(data.Remark))
                return new PrintField { Key = key, Label = "备注", Value = data.Remark.Trim() };
            return field;
        }

        /// <summary>单据体表格：表头优先取模板设定，否则取 PrintColumnData.Header，列顺序与可见性来自模板；
        /// 模板里没有的列按数据原顺序追加。</summary>
        private static void AppendTable(FlowDocument document, PrintData data, PrintTemplate template)
        {
            // With no columns to show, neither the table nor its total row is written.
            List<PrintColumnSetting> columns = ResolveColumns(data, template);
            if (columns.Count == 0)
                return;
            // Widths come back in millimetres, one per resolved column in the same order, and are
            // converted to dip only when the TableColumns are created.
            double[] widths = ResolveWidths(columns, template);

            Table table = new Table
            {
                CellSpacing = 0,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1)
            };
            foreach (double width in widths)
            {
                table.Columns.Add(new TableColumn { Width = new GridLength(MmToDip(width)) });
            }

            // All rows share one row group, and the header row is simply its first row.
            TableRowGroup rows = new TableRowGroup();
            table.RowGroups.Add(rows);
            TableRow headerRow = new TableRow();
            for (int i = 0; i < columns.Count; i++)
            {
                // Header cells are bold and take the same alignment as their column's data cells.
                headerRow.Cells.Add(CreateCell(HeaderTextOf(columns[i], data), true, AlignmentOf(columns[i])));
            }
            rows.Rows.Add(headerRow);

            // Each row is a key-to-text dictionary. A key missing from a row, or a null value,
            // gives an empty cell, so every row has one cell per resolved column.
            foreach (Dictionary<string, string> row in data.Rows ?? new List<Dictionary<string, string>>())
            {
                TableRow tableRow = new TableRow();
                foreach (PrintColumnSetting column in columns)
                {
                    tableRow.Cells.Add(CreateCell(ValueOf(row, column.Key), false, AlignmentOf(column)));
                }
                rows.Rows.Add(tableRow);
            }

            // A null footer setting counts as showing both the total row and the amount in words.
            PrintFooterSetting footer = template.Footer;
            if (footer == null || footer.ShowTotal)
            {
                bool showWords = footer == null || footer.ShowAmountInWords;
                rows.Rows.Add(CreateTotalRow(columns, data, showWords));
            }

            document.Blocks.Add(table);
        }

        /// <summary>单据尾：经手人 / 实收（付）/ 账户 / 优惠 / 本单应收 / 累计应收 / 签字 / 打印日期合成一段输出，
        /// 其后是自定义文本。数据没带或模板没勾的字段不出。</summary>
        private static void AppendFooter(FlowDocument document, PrintData data, PrintTemplate template)
        {
            // A null footer setting is replaced with a new PrintFooterSetting, so the Show flags
            // take that type's default values here.
            PrintFooterSetting footer = template.Footer ?? new PrintFooterSetting();

            List<string> lines = new List<string>();
            foreach (PrintField field in data.Footer ?? new List<PrintField>())
            {
                if (field == null)
                    continue;
                // Each known key is gated by its own template flag; keys not listed here are kept
                // whenever they have a value.
                if (field.Key == "Handler" && !footer.ShowHandler) continue;
                if (field.Key == "Paid" && !footer.ShowPaid) continue;
                if (field.Key == "Account" && !footer.ShowAccount) continue;
                if (field.Key == "Discount" && !footer.ShowDiscount) continue;
                if (field.Key == "DocReceivable" && !footer.ShowDocumentReceivable) continue;
                if (field.Key == "TotalReceivable" && !footer.ShowTotalReceivable) continue;
                // The signature ignores the field value and prints its label, or a default label,
                // followed by a blank line for handwriting.
                if (field.Key == "Signature")
                {
                    if (footer.ShowSignature)
                        lines.Add((string.IsNullOrEmpty(field.Label) ? "签字" : field.Label) + "：____________");
                    continue;
                }
                // Any other field with an empty value is dropped, whatever its flag.
                if (!string.IsNullOrEmpty(field.Value))
                    lines.Add(string.IsNullOrEmpty(field.Label) ? field.Value : field.Label + "：" + field.Value);
            }

            // The print date comes last, after all data fields, and uses the local clock at render
            // time.
            if (footer.ShowPrintDate)
                lines.Add("打印日期：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));

            // When there are no lines and no custom text, nothing is written, so no empty
            // paragraph adds spacing.
            if (lines.Count == 0 && string.IsNullOrEmpty(footer.CustomText))
                return;

            // All footer items share one paragraph, joined by FieldGap, and wrap as the page width
            // allows.
            if (lines.Count > 0)
                document.Blocks.Add(new Paragraph(new Run(string.Join(FieldGap, lines)))
                {
                    Margin = new Thickness(0, 10, 0, 0)
                });
            if (!string.IsNullOrEmpty(footer.CustomText))
            {
                // Custom text sits 6 dip below the footer line, or 10 dip below the table when it
                // is the only footer block.
                Paragraph custom = new Paragraph
                {
                    Margin = new Thickness(0, lines.Count > 0 ? 6 : 10, 0, 0)
                };
                // 自定义文本按换行拆成多行，行间插入 LineBreak。
                string[] customLines = footer.CustomText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                // CRLF and lone CR are first normalised to LF, so both "a\r\nb" and "a\rb" give
                // two runs separated by one LineBreak; a trailing newline leaves an empty final
                // run.
                for (int i = 0; i < customLines.Length; i++)
                {
                    if (i > 0)
                        custom.Inlines.Add(new LineBreak());
                    custom.Inlines.Add(new Run(customLines[i]));
                }
                document.Blocks.Add(custom);
            }
        }

        #endregion

        #region 列与样式辅助

        /// <summary>模板里可见列 + 数据中存在但模板没列的列，构成实际渲染的列序列。</summary>
        private static List<PrintColumnSetting> ResolveColumns(PrintData data, PrintTemplate template)
        {
            // Template order comes first and keeps only visible columns that the data actually
            // has; data columns the template never named follow in data order.
            List<PrintColumnSetting> result = new List<PrintColumnSetting>();
            HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
            foreach (PrintColumnSetting setting in template.Columns ?? new List<PrintColumnSetting>())
            {
                // The key is recorded before the visibility test, so a hidden template column also
                // keeps its data column out of the second loop.
                if (setting == null || !used.Add(setting.Key) || !setting.Visible)
                    continue;
                if (FindColumn(data.Columns, setting.Key) == null)
                    continue;
                result.Add(setting);
            }
            foreach (PrintColumnData column in data.Columns ?? new List<PrintColumnData>())
            {
                if (column != null && used.Add(column.Key))
                {
                    // Appended columns carry the values the other helpers fall back on: a zero
                    // width becomes 26 mm, an empty header uses the data header, and an empty
                    // alignment centres the cell.
                    result.Add(new PrintColumnSetting
                    {
                        Key = column.Key,
                        Header = string.Empty,
                        Align = string.Empty,
                        Visible = true,
                        Width = 0
                    });
                }
            }
            return result;
        }

        /// <summary>各列纸面毫米：模板设了正值宽度沿用，否则默认 26mm；整体超出可打印宽时按比例压缩，
        /// 压缩后的宽度向下取到 0.1mm。</summary>
        private static double[] ResolveWidths(List<PrintColumnSetting> columns, PrintTemplate template)
        {
            // Example: seven default columns total 182 mm. With 150 mm printable the ratio is
            // about 0.824, so each width becomes 21.43 and is floored to 21.4, and the table takes
            // 149.8 mm.
            double[] widths = new double[columns.Count];
            double total = 0;
            for (int i = 0; i < columns.Count; i++)
            {
                widths[i] = columns[i].Width > 0 ? columns[i].Width : 26;
                total += widths[i];
            }
            // The printable width loses the border allowance and never drops below 10 mm; widths
            // that already fit are left unchanged, even if they leave spare space.
            double printable = Math.Max(10, PrintTemplateService.PrintableWidthMm(template) - TableBorderAllowanceMm);
            if (total > printable && total > 0)
            {
                double ratio = printable / total;
                for (int i = 0; i < widths.Length; i++)
                {
                    widths[i] = Math.Floor(widths[i] * ratio * 10) / 10.0;
                }
            }
            return widths;
        }

        /// <summary>
        /// Header text falls back from the template header to the data column's header, then to the
        /// bare key.
        /// </summary>
        private static string HeaderTextOf(PrintColumnSetting column, PrintData data)
        {
            if (!string.IsNullOrEmpty(column.Header))
                return column.Header;
            PrintColumnData dataColumn = FindColumn(data.Columns, column.Key);
            if (dataColumn != null)
                return dataColumn.Header;
            return column.Key;
        }

        /// <summary>
        /// Only the exact strings Left and Right are recognised; empty, null or any other value
        /// centres the cell.
        /// </summary>
        private static TextAlignment AlignmentOf(PrintColumnSetting column)
        {
            switch (column.Align)
            {
                case "Left":
                    return TextAlignment.Left;
                case "Right":
                    return TextAlignment.Right;
                default:
                    return TextAlignment.Center;
            }
        }

        /// <summary>
        /// Each cell draws only its right and bottom edges, and the table's border supplies the
        /// outer left and top, so neighbouring cells do not double their shared lines. A span below
        /// 1 is clamped to 1.
        /// </summary>
        private static TableCell CreateCell(string text, bool bold, TextAlignment alignment, int columnSpan = 1)
        {
            Paragraph paragraph = new Paragraph(new Run(text ?? string.Empty));
            paragraph.Margin = new Thickness(2, 2, 2, 2);
            paragraph.TextAlignment = alignment;
            return new TableCell(paragraph)
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 0, 1, 1),
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                ColumnSpan = columnSpan < 1 ? 1 : columnSpan
            };
        }

        /// <summary>
        /// With an Amount column, one label cell spans the columns before Quantity, or before
        /// Amount when there is no Quantity column, and each remaining column shows its total.
        /// Without an Amount column, every column shows its own total.
        /// </summary>
        private static TableRow CreateTotalRow(List<PrintColumnSetting> columns, PrintData data, bool showAmountInWords)
        {
            TableRow row = new TableRow();
            int amountIndex = FindColumnIndex(columns, "Amount");
            if (amountIndex >= 0)
            {
                int quantityIndex = FindColumnIndex(columns, "Quantity");
                // Example: the columns No, ProductName, Quantity, Price, Amount give quantityIndex
                // 2 and labelSpan 1. The label cell spans two columns, and total cells follow from
                // Quantity on. When Quantity is column 0, the span is clamped to 0 and the label
                // takes one column.
                int labelSpan = quantityIndex >= 0 ? quantityIndex - 1 : amountIndex - 1;
                if (labelSpan < 0)
                    labelSpan = 0;
                // The discounted total is used for the words; the plain amount is used when the
                // discounted total is missing or empty.
                string amount = ValueOf(data.Totals, "DiscountedAmount");
                if (string.IsNullOrEmpty(amount))
                    amount = ValueOf(data.Totals, "Amount");
                string totalText = "合计";
                double amountValue;
                // Parsing uses the invariant culture, so a value like 270.00 reads the same under
                // any system locale; an unparseable amount leaves the plain 合计 label.
                if (showAmountInWords && double.TryParse(amount, NumberStyles.Float, CultureInfo.InvariantCulture, out amountValue))
                    totalText = "合计（大写）：" + ToChineseAmount(amountValue);
                row.Cells.Add(CreateCell(totalText, true, TextAlignment.Left, labelSpan + 1));
                for (int i = labelSpan + 1; i < columns.Count; i++)
                {
                    row.Cells.Add(CreateCell(ValueOf(data.Totals, columns[i].Key), true, AlignmentOf(columns[i])));
                }
                return row;
            }

            for (int i = 0; i < columns.Count; i++)
            {
                string text = ValueOf(data.Totals, columns[i].Key);
                // Only the first column gets the label, and only when it has no total of its own.
                if (i == 0 && string.IsNullOrEmpty(text))
                    text = "合计";
                row.Cells.Add(CreateCell(text, true, AlignmentOf(columns[i])));
            }
            return row;
        }

        private static int FindColumnIndex(List<PrintColumnSetting> columns, string key)
        {
            // Matching is ordinal and case-sensitive; -1 means the column is absent.
            return columns.FindIndex(item => item != null && string.Equals(item.Key, key, StringComparison.Ordinal));
        }


        /// <summary>把非负金额换算成中文大写金额（如 123.45 -> "壹佰贰拾叁元肆角伍分"）。</summary>
        private static string ToChineseAmount(double value)
        {
            // Negative amounts are treated as zero, which gives 零元整.
            if (value < 0)
                value = 0;
            // The value is rounded to whole fen, with halves away from zero, and then split:
            // 123.45 gives 12345 fen, 123 yuan, 4 jiao and 5 fen.
            long fen = (long)Math.Round(value * 100, MidpointRounding.AwayFromZero);
            long whole = fen / 100;
            int jiao = (int)((fen / 10) % 10);
            int fenRemainder = (int)(fen % 10);

            StringBuilder result = new StringBuilder();
            result.Append(ToChineseInteger(whole)).Append("元");
            // With no jiao and no fen the result ends in 整, as in 壹佰元整 for 100.
            if (jiao == 0 && fenRemainder == 0)
            {
                result.Append("整");
                return result.ToString();
            }
            // When jiao is zero but fen is not, 零 bridges the gap: 10.05 becomes 壹拾元零伍分.
            if (jiao > 0)
                result.Append(ChineseDigits[jiao]).Append("角");
            else if (fenRemainder > 0)
                result.Append("零");
            if (fenRemainder > 0)
                result.Append(ChineseDigits[fenRemainder]).Append("分");
            return result.ToString();
        }

        /// <summary>把非负整数转换成中文。</summary>
        private static string ToChineseInteger(long number)
        {
            // Zero is handled up front because the digit loop would otherwise produce an empty
            // string for it.
            if (number == 0)
                return "零";

            // Each digit's unit is looked up by its position from the right, with 万 at position 4,
            // 亿 at 8 and 万 again at 12; positions beyond the table get no unit.
            string[] units = { "", "拾", "佰", "仟", "万", "拾", "佰", "仟", "亿", "拾", "佰", "仟", "万" };
            string digits = number.ToString(CultureInfo.InvariantCulture);
            StringBuilder result = new StringBuilder();
            int length = digits.Length;
            for (int i = 0; i < length; i++)
            {
                int digit = digits[i] - '0';
                int unitIndex = length - 1 - i;
                // A zero digit writes no digit itself. At a 万 or 亿 position it still writes the
                // unit when the higher digits of that four-digit group are not all zero, so 100000
                // gives 壹拾万. It writes a single 零 only when the next digit is non-zero and the
                // text does not already end in 零, so 1005 gives 壹仟零伍.
                if (digit == 0)
                {
                    int sectionStart = Math.Max(0, i - 3);
                    if ((unitIndex == 4 || unitIndex == 8 || unitIndex == 12) &&
                        digits.Substring(sectionStart, i - sectionStart).Trim('0').Length > 0)
                        result.Append(units[unitIndex]);
                    if (i > 0 && i < length - 1 && digits[i + 1] != '0' && result.Length > 0 &&
                        !result.ToString().EndsWith("零", StringComparison.Ordinal))
                        result.Append("零");
                    continue;
                }
                result.Append(ChineseDigits[digit]);
                if (unitIndex < units.Length)
                    result.Append(units[unitIndex]);
            }
            return result.ToString();
        }
        /// <summary>
        /// The array is indexed by digit value, so ChineseDigits[5] is 伍; both the amount and the
        /// integer conversions use it.
        /// </summary>
        private static readonly string[] ChineseDigits = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };

        #endregion

        #region 通用查找

        /// <summary>
        /// Returns the first field with the key and skips null entries; a null list gives null.
        /// </summary>
        private static PrintField FindField(List<PrintField> list, string key)
        {
            return list == null ? null : list.Find(item => item != null && item.Key == key);
        }

        /// <summary>
        /// The same first-match lookup over data columns, used to check that a template column
        /// exists in the data and to read its header.
        /// </summary>
        private static PrintColumnData FindColumn(List<PrintColumnData> list, string key)
        {
            return list == null ? null : list.Find(item => item != null && item.Key == key);
        }

        /// <summary>
        /// A null row, null key, missing key or null value all read as an empty string, so callers
        /// never receive null.
        /// </summary>
        private static string ValueOf(Dictionary<string, string> row, string key)
        {
            if (row == null || key == null)
                return string.Empty;
            string value;
            return row.TryGetValue(key, out value) ? value ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// A missing field or a null value reads as an empty string.
        /// </summary>
        private static string ValueOf(List<PrintField> list, string key)
        {
            PrintField field = FindField(list, key);
            return field == null ? string.Empty : field.Value ?? string.Empty;
        }

        #endregion
    }
}
