/*
 * Keeps several named print styles per document kind in the key-value settings store, under
 * "PrintTemplate.{docKey}.{style}", with the current choice under
 * "PrintTemplateSelected.{docKey}". GetDefault builds a template from per-docKey tables of header
 * keys, column keys, hidden keys and widths. Load merges a saved template onto that default, so
 * keys added to the tables later still appear, and applies layout upgrades. Save normalizes the
 * template in place, writes it, and also makes it the selected style; RenameStyle,
 * ImportStyleFile, ResetToDefault and EnsureBuiltinStyles all go through Save and so change the
 * selection as well. A single unnamed legacy entry "PrintTemplate.{docKey}" is read as "基本样式"
 * until a save under that name removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AltaVo.Helpers;
using AltaVo.Models.Printing;

namespace AltaVo.Services
{
    /// <summary>
    /// 打印样式。
    ///
    /// 样式保存在 SystemSettings 键值表里，不新建数据表。键名 PrintTemplate.{单据}.{样式名}，
    /// 正文是 JSON 序列化的 PrintTemplate。
    ///
    /// 一种单据可以保存多个打印样式——销售单想"带条码"和"不带条码"各留一份，
    /// 不是覆盖，是并列。没选样式就用"基本样式"。
    /// </summary>
    public static class PrintTemplateService
    {
        /// <summary>单据键前缀。</summary>
        private const string KeyPrefix = "PrintTemplate.";

        /// <summary>当前选中样式的设置键。</summary>
        private const string SelectedStylePrefix = "PrintTemplateSelected.";

        /// <summary>默认打印样式的样式名（没有选择的单据用它）。</summary>
        public const string DefaultStyleName = "基本样式";

        /// <summary>设置弹窗里下拉的占位说明，不当作真正的尺寸。</summary>
        public const string CustomPaperSize = "自定义";

        /// <summary>内置销售单样式迁移标记。</summary>
        private const string BuiltinSeededKey = "PrintTemplateBuiltin.Sales.Sale.2";

        /// <summary>样式文件的格式标识（导入时防止读成别的东西）。</summary>
        public const string StyleFileFormat = "AltaVo.PrintTemplate";


        /// <summary>
        /// 单据编号（Sales.Sale 这种）对应的中文单据名。
        /// </summary>
        /// <remarks>
        /// 按单据种类的枚举取 DocTypeOf()，反查不到就退回英文名本身（总比空着强）。
        /// </remarks>
        public static string DocTypeNameOf(string docKey)
        {
            // Both known prefixes, "Sales" and "Money", are five letters, so index 5 must be the
            // dot. A length of at least 7 leaves at least one character for the kind; "Sales."
            // alone returns an empty string.
            if (string.IsNullOrEmpty(docKey) || docKey.Length < 7 || docKey[5] != '.')
            {
                return string.Empty;
            }
            // The part after the dot, e.g. "Receipt" from "Money.Receipt", is parsed against the
            // matching enum below.
            string kind = docKey.Substring(6);
            try
            {
                // Enum.Parse throws on a name that is not in the enum, and the empty catch sends
                // that case to the plain kind string at the end.
                if (docKey.StartsWith("Sales.", StringComparison.Ordinal))
                {
                    return Models.SalesOrder.DocTypeOf(
                        (Models.SalesDocKind)Enum.Parse(typeof(Models.SalesDocKind), kind));
                }
                if (docKey.StartsWith("Money.", StringComparison.Ordinal))
                {
                    return Models.MoneyDoc.DocTypeOf(
                        (Models.MoneyDocKind)Enum.Parse(typeof(Models.MoneyDocKind), kind));
                }
            }
            catch (Exception)
            {
            }
            // Also reached for a key whose five-letter prefix is neither Sales nor Money, e.g.
            // "Other.X" gives "X" without any parsing.
            return kind;
        }

        /// <summary>列键的中文名（设置弹窗表格、预览表头都用它）。</summary>
        public static string ColumnHeaderOf(string key)
        {
            string value;
            // A null key is looked up as an empty string and, with no match, also comes back as an
            // empty string.
            return ColumnHeaders.TryGetValue(key ?? string.Empty, out value) ? value : (key ?? string.Empty);
        }

        /// <summary>
        /// 把纸张预设名转成实打尺寸。不认识的名字返回 false ——
        /// "自定义"也走这条（以用户录入的宽高为准，那边的 Paper.Width/Height 本来就是实打数）。
        /// </summary>
        public static bool TryGetPresetSize(string size, out double width, out double height)
        {
            double[] pair;
            // The lookup is ordinal and exact, so "a4" or " A4" counts as unknown, and so does
            // "自定义".
            if (!string.IsNullOrEmpty(size) && PaperPresets.TryGetValue(size, out pair))
            {
                width = pair[0];
                height = pair[1];
                return true;
            }
            // Even when it returns false, the out values are A4 portrait, so callers always get
            // usable numbers.
            width = 210d;
            height = 297d;
            return false;
        }

        /// <summary>
        /// 纸张基础尺寸（不含横向翻转）。预设名优先查表；"自定义"或兜底用模板里保存的 Width/Height。
        /// </summary>
        public static void PaperBaseSizeMm(PrintTemplate template, out double width, out double height)
        {
            if (template == null)
            {
                width = 210d;
                height = 297d;
                return;
            }
            // A preset name takes priority over the Width/Height stored in the template, which
            // matter only for a custom or unknown size.
            if (TryGetPresetSize(template.Paper.Size, out width, out height))
            {
                return;
            }
            // Zero or negative stored sides fall back to A4, e.g. a custom paper saved with Width
            // 0 and Height 100 gives 210 × 100.
            width = template.Paper.Width > 0 ? template.Paper.Width : 210d;
            height = template.Paper.Height > 0 ? template.Paper.Height : 297d;
        }

        /// <summary>打印纸有效宽度（横向时跟着翻转）。</summary>
        public static double PaperWidthMm(PrintTemplate template)
        {
            double width, height;
            PaperBaseSizeMm(template, out width, out height);
            // Landscape swaps the sides: "A4二等分" (210 × 148.5) printed landscape has an effective
            // width of 148.5 and height of 210.
            if (template == null || !template.Paper.Landscape) return width;
            return height;
        }

        /// <summary>打印纸有效高度（横向时跟着翻转）。</summary>
        public static double PaperHeightMm(PrintTemplate template)
        {
            double width, height;
            PaperBaseSizeMm(template, out width, out height);
            if (template == null || !template.Paper.Landscape) return height;
            return width;
        }

        /// <summary>
        /// Width left for content after the left and right margins, e.g. A4 portrait with 5 mm on
        /// each side gives 200; a null template gives 180.
        /// </summary>
        public static double PrintableWidthMm(PrintTemplate template)
        {
            if (template == null) return 180d;
            // The 10 mm floor keeps the result positive. Normalize allows sides as narrow as 30 mm
            // and margins up to 60 mm, so 30 − 60 − 60 would otherwise go negative.
            return Math.Max(10d, PaperWidthMm(template) - template.Paper.MarginLeft - template.Paper.MarginRight);
        }

        /// <summary>
        /// Used by Normalize to decide whether a saved paper size name may be kept.
        /// </summary>
        private static bool IsPresetSize(string size)
        {
            return !string.IsNullOrEmpty(size) && PaperPresets.ContainsKey(size);
        }

        /// <summary>默认样式。</summary>
        public static PrintTemplate GetDefault(string docKey)
        {
            // Each call builds a new object, so Load and the reset paths can change the result
            // without touching shared state.
            PrintTemplate template = new PrintTemplate { DocKey = docKey };
            // New templates start on the half-A4 preset, not full A4.
            template.Paper.Size = "A4二等分";

            // ShowPaid is off only for sales, purchases and their returns; every other document
            // kind shows it by default.
            template.Footer = new PrintFooterSetting
            {
                ShowTotal = true,
                ShowAmountInWords = true,
                // 经手人默认不上打印。
                ShowHandler = false,
                ShowPaid = !IsTradePair(docKey),
                ShowAccount = true,
                ShowSignature = true,
                ShowPrintDate = false,
                CustomText = string.Empty
            };

            // Header fields and columns are always added in the order given by
            // HeaderKeysOf/ColumnKeysOf; the hidden lists only decide Visible.
            HashSet<string> hiddenHeader = new HashSet<string>(HiddenHeaderKeysOf(docKey),
                StringComparer.Ordinal);

            foreach (string key in HeaderKeysOf(docKey))
            {
                // The default label comes from FieldLabels; a key missing there gets an empty
                // display name.
                template.Header.Add(new PrintFieldSetting
                {
                    Key = key,
                    DisplayName = FieldLabels.ContainsKey(key) ? FieldLabels[key] : string.Empty,
                    Visible = !hiddenHeader.Contains(key)
                });
            }

            HashSet<string> hiddenColumn = new HashSet<string>(HiddenColumnKeysOf(docKey),
                StringComparer.Ordinal);

            foreach (string key in ColumnKeysOf(docKey))
            {
                // Column captions are left empty here. Width comes from ColumnWidths, or 30 mm for
                // a key that table does not list.
                template.Columns.Add(new PrintColumnSetting
                {
                    Key = key,
                    Header = string.Empty,
                    Width = ColumnWidths.ContainsKey(key) ? ColumnWidths[key] : 30d,
                    Align = string.Empty,
                    Visible = !hiddenColumn.Contains(key)
                });
            }

            return template;
        }

        /// <summary>销售 / 采购及其退货共用模板规则。</summary>
        private static bool IsTradePair(string docKey)
        {
            // Exact ordinal matches only; the other "Sales." kinds, such as Transfer or
            // Stocktaking, are not part of this group.
            return docKey == "Sales.Sale" || docKey == "Sales.SaleReturn"
                || docKey == "Sales.Purchase" || docKey == "Sales.PurchaseReturn";
        }

        /// <summary>单据常用表头字段顺序。</summary>
        private static string[] HeaderKeysOf(string docKey)
        {
            // Specific keys are tested before the generic "Sales." prefix, so moving the prefix
            // test up would give Transfer and the trade kinds the generic order.
            if (docKey == "Sales.Transfer")
            {
                return new string[] { "DocCode", "DocDate", "Handler", "Warehouse", "ToWarehouse", "Remark" };
            }
            if (docKey == "Sales.Stocktaking" ||
                docKey == "Sales.OtherIn" || docKey == "Sales.OtherOut")
            {
                return new string[] { "DocCode", "DocDate", "Handler", "Warehouse", "Remark" };
            }
            if (docKey == "Sales.Sale" || docKey == "Sales.SaleReturn")
            {
                return new string[] { "Party", "Handler", "DocDate", "DocCode", "DeliveryAddress", "Phone", "Warehouse", "Remark" };
            }
            if (docKey == "Sales.Purchase" || docKey == "Sales.PurchaseReturn")
            {
                return new string[] { "Party", "Handler", "DocDate", "DocCode", "Warehouse", "Remark" };
            }
            // From here on docKey must not be null, because StartsWith is called on it.
            if (docKey.StartsWith("Sales.", StringComparison.Ordinal))
            {
                return new string[] { "DocCode", "DocDate", "Party", "Handler", "Warehouse", "Remark" };
            }
            if (docKey == "Money.Receipt" || docKey == "Money.Payment")
            {
                return new string[] { "DocCode", "DocDate", "Party", "Handler", "Remark" };
            }
            // Money.Income, Money.Expense, Money.Transfer and any unknown key end up here, with no
            // Party field.
            return new string[] { "DocCode", "DocDate", "Handler", "Remark" };
        }

        /// <summary>销售 / 采购及其退货默认隐藏的表头字段。</summary>
        private static string[] HiddenHeaderKeysOf(string docKey)
        {
            // Only sales, purchases and their returns hide fields by default; everything else
            // shows every header key.
            if (IsTradePair(docKey))
            {
                // 送货地址 / 电话 / 仓库：有值的单据再打印。
                return new string[] { "DeliveryAddress", "Phone", "Warehouse" };
            }
            return new string[0];
        }

        private static string[] HiddenColumnKeysOf(string docKey)
        {
            // The product code column is hidden for every document kind. Kinds without that column
            // are unaffected, because GetDefault only checks keys it actually adds.
            List<string> hidden = new List<string> { "ProductCode" };
            if (IsTradePair(docKey))
            {
                // 型号 / 产地 / 条形码 / 折扣 / 折后价 / 折后金额：有值的单据再打印。
                hidden.AddRange(new string[]
                {
                    "Model", "Origin", "Barcode", "Discount",
                    "DiscountedPrice", "DiscountedAmount"
                });
            }
            return hidden.ToArray();
        }

        /// <summary>
        /// 单据明细默认打印列。
        /// 销售 / 采购及退货共用一套列。
        /// </summary>
        private static string[] ColumnKeysOf(string docKey)
        {
            // Stocktaking and Transfer have to be matched before the generic "Sales." branch,
            // which would give them price and amount columns.
            if (docKey == "Sales.Stocktaking")
            {
                return new string[] { "No", "ProductCode", "ProductName", "Spec", "Model", "Origin", "Barcode", "UnitName", "BookQuantity", "TakeQuantity", "Difference", "ItemRemark" };
            }
            if (docKey == "Sales.Transfer")
            {
                return new string[] { "No", "ProductCode", "ProductName", "Spec", "Model", "Origin", "Barcode", "UnitName", "Quantity", "ItemRemark" };
            }
            if (docKey == "Sales.Sale" || docKey == "Sales.SaleReturn" ||
                docKey == "Sales.Purchase" || docKey == "Sales.PurchaseReturn")
            {
                return new string[] { "No", "ProductCode", "ProductName", "Spec", "Model", "Origin", "Barcode", "UnitName", "Quantity", "Price", "Amount", "Discount", "DiscountedPrice", "DiscountedAmount", "ItemRemark" };
            }
            // Sales.OtherIn and Sales.OtherOut, and any other "Sales." key, fall into this priced
            // list.
            if (docKey.StartsWith("Sales.", StringComparison.Ordinal))
            {
                return new string[] { "No", "ProductCode", "ProductName", "Spec", "Model", "Origin", "Barcode", "UnitName", "Quantity", "Price", "Amount", "ItemRemark" };
            }
            if (docKey == "Money.Income" || docKey == "Money.Expense")
            {
                return new string[] { "No", "ProjectName", "AccountCode", "AccountName", "Amount", "ItemRemark" };
            }
            if (docKey == "Money.Transfer")
            {
                return new string[] { "No", "FromAccount", "ToAccount", "Amount", "ItemRemark" };
            }
            // Money.Receipt, Money.Payment and unknown keys get the plain account list.
            return new string[] { "No", "AccountCode", "AccountName", "Amount", "ItemRemark" };
        }

        /// <summary>样式的设置键。</summary>
        private static string StyleKeyOf(string docKey, string styleName)
        {
            // For example ("Sales.Sale", "带条形码") gives "PrintTemplate.Sales.Sale.带条形码".
            return KeyPrefix + docKey + "." + styleName;
        }

        /// <summary>
        /// 旧版设置键（没有样式名的那版，只一份）。
        /// 老用户升级上来，他之前保存的那份模板不能就这么丢了。
        /// </summary>
        private static string LegacyKeyOf(string docKey)
        {
            // This is the same string as the style prefix without the trailing dot, so listing by
            // prefix never returns it, and GetStyleNames has to check it separately.
            return KeyPrefix + docKey;
        }

        /// <summary>
        /// 样式名不能包含"="和换行——SettingsService 用"键=值"一行一条存的，
        /// 名字里出现这两样就会把值切错位置。这里就是来收这个口的。
        /// </summary>
        public static string NormalizeStyleName(string styleName)
        {
            // SafeText removes CR/LF and trims, then "=" is removed, e.g. " A=B\r\n" becomes "AB".
            string name = SafeText(styleName).Replace("=", string.Empty);
            // An empty or blank name, including null, becomes "基本样式", so every style operation
            // treats it as the default style.
            return name.Length == 0 ? DefaultStyleName : name;
        }

        /// <summary>这个单据保存过的样式名（含"基本样式"）。</summary>
        public static List<string> GetStyleNames(string docKey)
        {
            List<string> names = new List<string>();
            // The trailing dot keeps kinds that share a leading part separate: keys for
            // "Sales.SaleReturn" do not start with "PrintTemplate.Sales.Sale.".
            string prefix = KeyPrefix + docKey + ".";
            foreach (string key in SettingsService.KeysWithPrefix(prefix))
            {
                // The name is everything after the prefix, so a style name that itself contains
                // dots comes back whole.
                string name = key.Substring(prefix.Length);
                if (name.Length > 0 && !names.Contains(name))
                {
                    names.Add(name);
                }
            }
            // 升级前的旧版模板：没有任何样式名，照样要能当成"基本样式"用
            if (!string.IsNullOrEmpty(SettingsService.Get(LegacyKeyOf(docKey), string.Empty))
                && !names.Contains(DefaultStyleName))
            {
                // Here the default name is only stored under the legacy key, which the prefix
                // listing cannot see.
                names.Insert(0, DefaultStyleName);
            }
            // Every document type lists "基本样式", saved or not, because Load builds it from the
            // defaults.
            if (!names.Contains(DefaultStyleName))
            {
                // After this block names[0] is always "基本样式", and GetSelectedStyle relies on that.
                names.Insert(0, DefaultStyleName);
            }
            else if (names.Contains(DefaultStyleName) && names[0] != DefaultStyleName)
            {
                // 基本样式固定排第一
                names.Remove(DefaultStyleName);
                // For example, stored names ["带条码", "基本样式"] come back as ["基本样式", "带条码"].
                names.Insert(0, DefaultStyleName);
            }
            return names;
        }

        /// <summary>这个单据有没有这个名字的样式。</summary>
        public static bool StyleExists(string docKey, string styleName)
        {
            // The name is normalized first, so a null or blank name counts as the default.
            string name = NormalizeStyleName(styleName);
            if (string.Equals(name, DefaultStyleName, StringComparison.Ordinal))
            {
                // The default style counts as existing even when it was never saved, since Load
                // can always build it.
                return true;
            }
            // The legacy unnamed key is not checked here; for non-default names only the named key
            // counts.
            return SettingsService.KeysWithPrefix(KeyPrefix + docKey + ".").Contains(StyleKeyOf(docKey, name));
        }

        /// <summary>
        /// 把内置销售单模板存进样式表（只跑一次，同一主库只种一次）。
        /// </summary>
        public static void EnsureBuiltinStyles()
        {
            // The flag makes this a one-time step. If a run stops before the flag is written, the
            // next call seeds again and overwrites the three styles.
            if (SettingsService.GetBool(BuiltinSeededKey, false))
            {
                return;
            }
            // 记下当前选中的，进来种完把它拨回去 —— 别让"改了默认值"变成
            // "悄悄把用户当前选中的样式给换了"
            string selected = SettingsService.Get(SelectedStylePrefix + "Sales.Sale", string.Empty);
            // Only Sales.Sale gets built-in styles, one per entry in BuiltinStyles.
            foreach (KeyValuePair<string, string[]> style in BuiltinStyles)
            {
                // Each style starts from a fresh default, so a column switched on for one style
                // does not carry over into the next.
                PrintTemplate template = GetDefault("Sales.Sale");
                template.StyleName = style.Key;
                HashSet<string> showing = new HashSet<string>(style.Value, StringComparer.Ordinal);
                // Columns are only switched on here, never off. All three listed keys are hidden
                // in the Sales.Sale default, so each style differs from "基本样式" by exactly that
                // column.
                foreach (PrintColumnSetting column in template.Columns)
                {
                    if (showing.Contains(column.Key))
                    {
                        column.Visible = true;
                    }
                }
                // Save replaces any existing style with the same name and makes it the selected
                // style. That is why the earlier selection is written back after the loop.
                Save(template);
            }
            // When nothing was selected before, an empty value is written back. GetSelectedStyle
            // then falls back to the first name, which is always "基本样式".
            SettingsService.Set(SelectedStylePrefix + "Sales.Sale", selected ?? string.Empty);
            // The flag is written only after all styles and the selection have been saved.
            SettingsService.SetBool(BuiltinSeededKey, true);
        }

        /// <summary>
        /// 这张单据现在选中的样式名。没选过、或者选的那个已经被删了，就用排第一的样式。
        /// </summary>
        public static string GetSelectedStyle(string docKey)
        {
            // GetStyleNames always puts "基本样式" first, so names[0] exists even for a document kind
            // with nothing saved.
            List<string> names = GetStyleNames(docKey);
            string selected = SettingsService.Get(SelectedStylePrefix + docKey, string.Empty);
            // A stored name that no longer matches a listed style, for example one that was
            // deleted, quietly resolves to the first name.
            return !string.IsNullOrEmpty(selected) && names.Contains(selected) ? selected : names[0];
        }

        /// <summary>记住这张单据现在用的哪个样式，下次进来直接选上。</summary>
        public static void SetSelectedStyle(string docKey, string styleName)
        {
            // The name is normalized, so an empty name is stored as "基本样式"; this lets DeleteStyle
            // compare the stored value with a normalized name.
            SettingsService.Set(SelectedStylePrefix + docKey, NormalizeStyleName(styleName));
        }

        /// <summary>
        /// 删一个样式。"基本样式"删不掉，等价于恢复默认。
        /// 删的是它时，选中项会落回"基本样式"（GetSelectedStyle 自己兜这一条）。
        /// </summary>
        public static void DeleteStyle(string docKey, string styleName)
        {
            // Normalizing first means a blank name is treated as the default and is reset, not
            // removed.
            string name = NormalizeStyleName(styleName);
            if (string.Equals(name, DefaultStyleName, StringComparison.Ordinal))
            {
                // Resetting goes through Save, so the default style also becomes the selected one.
                ResetToDefault(docKey, name);
                return;
            }
            SettingsService.Remove(StyleKeyOf(docKey, name));
            // The selection is cleared only if it pointed at the deleted style; an empty value
            // makes GetSelectedStyle fall back to "基本样式".
            if (string.Equals(SettingsService.Get(SelectedStylePrefix + docKey, string.Empty), name, StringComparison.Ordinal))
            {
                SettingsService.Set(SelectedStylePrefix + docKey, string.Empty);
            }
        }

        /// <summary>
        /// 改名：把样式存到新名字下，再删掉旧名字。
        /// </summary>
        public static void RenameStyle(string docKey, string oldName, string newName)
        {
            // Both names are normalized first, so "A=" and "A" count as the same name and nothing
            // happens.
            string oldStyle = NormalizeStyleName(oldName);
            string newStyle = NormalizeStyleName(newName);
            // Any existing style already called newName is overwritten by the Save below, without
            // a check.
            if (string.Equals(oldStyle, newStyle, StringComparison.Ordinal))
            {
                return;
            }
            // Loading must come before the removal below. Loading the default name also picks up
            // the legacy entry, so a legacy template can be renamed.
            PrintTemplate template = Load(docKey, oldStyle);
            template.StyleName = newStyle;
            Save(template); // 写到新名字底下、顺便把选中记到新名字上
            // The old key is removed only after the new one is written, so a failure in between
            // leaves a copy under the old name, not no copy at all.
            SettingsService.Remove(StyleKeyOf(docKey, oldStyle));
            if (string.Equals(oldStyle, DefaultStyleName, StringComparison.Ordinal))
            {
                // 升级前的旧版模板改了名 ——旧键得一起挪走，不然下次又"复原"出来一份
                SettingsService.Remove(LegacyKeyOf(docKey));
            }
        }

        /// <summary>读模板，没存过就给默认样式。</summary>
        public static PrintTemplate Load(string docKey)
        {
            // Uses the selected style, which is always an existing name or "基本样式".
            return Load(docKey, GetSelectedStyle(docKey));
        }

        /// <summary>
        /// Reads one named style and fills in what is missing from GetDefault, so the caller always
        /// gets a complete template even if nothing was saved.
        /// </summary>
        public static PrintTemplate Load(string docKey, string styleName)
        {
            string name = NormalizeStyleName(styleName);
            // The default is built before reading, because it is both the return value on a miss
            // and the reference for merging.
            PrintTemplate fallback = GetDefault(docKey);
            string json = SettingsService.Get(StyleKeyOf(docKey, name), string.Empty);
            // The legacy unnamed entry is used only for the default style name, and only when no
            // named entry exists.
            if (string.IsNullOrEmpty(json) && string.Equals(name, DefaultStyleName, StringComparison.Ordinal))
            {
                // 升级前就存下的那份旧版模板（单据一份，没名字）算"基本样式"复用
                json = SettingsService.Get(LegacyKeyOf(docKey), string.Empty);
            }
            PrintTemplate saved = TemplateSerializer.FromJson<PrintTemplate>(json);
            // When nothing usable was read, the fresh default is returned under the requested
            // name, so a never-saved style name still loads.
            if (saved == null)
            {
                fallback.StyleName = name;
                return fallback;
            }

            // 以缺失项补齐
            PrintTemplate merged = new PrintTemplate
            {
                DocKey = docKey,
                StyleName = name,
                Title = saved.Title,
                FontSize = saved.FontSize > 0 ? saved.FontSize : fallback.FontSize,
                TitleFontSize = saved.TitleFontSize > 0 ? saved.TitleFontSize : fallback.TitleFontSize,
                ShowCompany = saved.ShowCompany,
                Footer = saved.Footer ?? fallback.Footer,
                Paper = saved.Paper ?? fallback.Paper
            };
            // Header and columns are merged against the current default lists, so keys no longer
            // in the defaults are dropped and newly added keys appear.
            merged.Header = MergeFields(saved.Header, fallback.Header);
            // This takes the raw saved header as well as the merged one, because whether to
            // reorder depends on what was actually saved.
            merged.Header = UpgradeSaleHeaderOrder(docKey, saved.Header, merged.Header);
            // Title, ShowCompany, Footer and Paper are taken from the saved copy as they stand;
            // only Footer and Paper fall back to the default when null, and only as whole objects.
            merged.Columns = MergeColumns(saved.Columns, fallback.Columns);
            // This runs on every load, so the margin rewrite applies to saved templates whether or
            // not they are saved again.
            UpgradeLegacyPaperMargins(merged.Paper);
            return merged;
        }

        /// <summary>
        /// 上下 15mm、左右 5mm 是旧版默认边距；遇到就把上下改成各 5mm。
        /// </summary>
        private static void UpgradeLegacyPaperMargins(PrintPaperSetting paper)
        {
            if (paper == null)
            {
                return;
            }
            // All four margins must match within 0.001 mm. Any other combination, such as
            // 15/15/10/10, is left alone.
            if (Math.Abs(paper.MarginTop - 15d) < 0.001
                && Math.Abs(paper.MarginBottom - 15d) < 0.001
                && Math.Abs(paper.MarginLeft - 5d) < 0.001
                && Math.Abs(paper.MarginRight - 5d) < 0.001)
            {
                // Only top and bottom change, e.g. 15/15/5/5 becomes 5/5/5/5; left and right stay
                // at 5.
                paper.MarginTop = 5d;
                paper.MarginBottom = 5d;
            }
        }

        /// <summary>
        /// 销售/退货的表头按新的默认顺序重排；已保存过送货地址的用户不动。
        /// </summary>
        private static List<PrintFieldSetting> UpgradeSaleHeaderOrder(
            string docKey,
            List<PrintFieldSetting> saved,
            List<PrintFieldSetting> merged)
        {
            // Only sales and sales returns are reordered; purchases keep their merged order.
            if (docKey != "Sales.Sale" && docKey != "Sales.SaleReturn")
            {
                return merged;
            }
            // A saved header that already lists DeliveryAddress was written with the current key
            // set, so the user's own order is kept. A null saved header counts as not having it.
            if (ContainsKey(saved, "DeliveryAddress"))
            {
                return merged;
            }
            // Because MergeFields keeps only default keys and appends any missing ones, the pool
            // holds every key in HeaderKeysOf.
            Dictionary<string, PrintFieldSetting> pool =
                new Dictionary<string, PrintFieldSetting>(StringComparer.Ordinal);
            foreach (PrintFieldSetting item in merged)
            {
                pool[item.Key] = item;
            }
            List<PrintFieldSetting> ordered = new List<PrintFieldSetting>();
            // For example, a saved header [DocCode, DocDate, Party, Handler, Warehouse, Remark]
            // becomes [Party, Handler, DocDate, DocCode, DeliveryAddress, Phone, Warehouse,
            // Remark].
            foreach (string key in HeaderKeysOf(docKey))
            {
                PrintFieldSetting item;
                if (pool.TryGetValue(key, out item))
                {
                    // Warehouse is forced hidden even if the saved template showed it.
                    // DeliveryAddress and Phone come from the defaults, where they are already
                    // hidden.
                    if (string.Equals(key, "Warehouse", StringComparison.Ordinal))
                    {
                        // 仓库默认不打印
                        item.Visible = false;
                    }
                    ordered.Add(item);
                }
            }
            // Keys in the pool but not in HeaderKeysOf would be dropped here; with the current
            // tables there are none.
            return ordered;
        }

        /// <summary>
        /// 以保存顺序为主；默认列表后来增加的新项追加在后面。
        /// </summary>
        private static List<PrintFieldSetting> MergeFields(List<PrintFieldSetting> saved, List<PrintFieldSetting> fallback)
        {
            // The result has no null entries and no duplicate keys.
            List<PrintFieldSetting> result = new List<PrintFieldSetting>();
            HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);
            if (saved != null)
            {
                foreach (PrintFieldSetting item in saved)
                {
                    // A saved entry is skipped if it is null, has a key no longer in the defaults,
                    // or repeats a key already taken; the first occurrence wins.
                    if (item == null || !ContainsKey(fallback, item.Key) || !added.Add(item.Key))
                    {
                        continue;
                    }
                    result.Add(new PrintFieldSetting
                    {
                        Key = item.Key,
                        DisplayName = item.DisplayName ?? string.Empty,
                        Visible = item.Visible
                    });
                }
            }
            // Default keys the saved list lacks are appended at the end, in default order, keeping
            // their default visibility.
            foreach (PrintFieldSetting item in fallback)
            {
                if (added.Add(item.Key))
                {
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Like MergeFields, except that a new default column is inserted next to its neighbour
        /// from the default order, not appended at the end.
        /// </summary>
        private static List<PrintColumnSetting> MergeColumns(List<PrintColumnSetting> saved, List<PrintColumnSetting> fallback)
        {
            List<PrintColumnSetting> result = new List<PrintColumnSetting>();
            HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);
            if (saved != null)
            {
                foreach (PrintColumnSetting item in saved)
                {
                    // The same skip rules as MergeFields: null entries, keys not in the defaults,
                    // and repeated keys are dropped.
                    if (item == null || !ContainsKey(fallback, item.Key) || !added.Add(item.Key))
                    {
                        continue;
                    }
                    result.Add(new PrintColumnSetting
                    {
                        Key = item.Key,
                        Header = item.Header ?? string.Empty,
                        Width = item.Width > 0 ? item.Width : WidthOf(fallback, item.Key),
                        Align = item.Align ?? string.Empty,
                        Visible = item.Visible
                    });
                }
            }
            // For each default column still missing, the code walks backwards through the default
            // order to find the nearest earlier column already in the result.
            for (int i = 0; i < fallback.Count; i++)
            {
                PrintColumnSetting item = fallback[i];
                if (added.Contains(item.Key))
                {
                    continue;
                }
                // For example, with saved [No, ProductName, Quantity], a missing Spec (after
                // ProductName in the defaults) is placed right after ProductName.
                int position = -1;
                for (int previous = i - 1; previous >= 0; previous--)
                {
                    int anchorIndex = result.FindIndex(delegate (PrintColumnSetting x) { return x.Key == fallback[previous].Key; });
                    if (anchorIndex >= 0)
                    {
                        position = anchorIndex + 1;
                        break;
                    }
                }
                // If no earlier default column is present, for example when No itself is missing,
                // the column goes to the front.
                result.Insert(position < 0 ? 0 : position, item);
                added.Add(item.Key);
            }
            return result;
        }

        /// <summary>
        /// Tolerates a null list and null entries; the comparison is ordinal.
        /// </summary>
        private static bool ContainsKey(List<PrintFieldSetting> list, string key)
        {
            return list != null && list.Exists(delegate (PrintFieldSetting item) { return item != null && item.Key == key; });
        }

        private static bool ContainsKey(List<PrintColumnSetting> list, string key)
        {
            return list != null && list.Exists(delegate (PrintColumnSetting item) { return item != null && item.Key == key; });
        }

        /// <summary>
        /// A key that is not found, or has a non-positive width, gives 30 mm, the same fallback
        /// GetDefault uses.
        /// </summary>
        private static double WidthOf(List<PrintColumnSetting> list, string key)
        {
            PrintColumnSetting match = list.Find(delegate (PrintColumnSetting entry) { return entry.Key == key; });
            return match != null && match.Width > 0 ? match.Width : 30d;
        }

        /// <summary>保存模板（清理非法字符）。</summary>
        public static void Save(PrintTemplate template)
        {
            // A template without DocKey is ignored entirely: nothing is written and the selection
            // is not changed.
            if (template == null || string.IsNullOrEmpty(template.DocKey))
            {
                return;
            }
            // Normalize changes the caller's object in place, so after Save the caller sees the
            // cleaned title, widths, paper and margins.
            Normalize(template);
            string style = NormalizeStyleName(template.StyleName);
            template.StyleName = style;
            // The stored key always uses the normalized name, and the template's StyleName is
            // updated to match.
            SettingsService.Set(StyleKeyOf(template.DocKey, style), TemplateSerializer.ToJson(template));
            if (string.Equals(style, DefaultStyleName, StringComparison.Ordinal))
            {
                // 这份模板已经收进"基本样式"名下了，老的无名键就别再留着（留着它，
                // GetStyleNames 就会当场再冒出一个"基本样式"来，而且还读不到上面这份 ——
                // 双份对不上）
                SettingsService.Remove(LegacyKeyOf(docKey: template.DocKey));
            }
            // 保存的同时把这个样式设成当前选中的（设置弹窗里刚改完的那份就是要用的那一份）
            SetSelectedStyle(template.DocKey, style);
        }

        /// <summary>恢复默认样式。styleName 传 null 或"基本样式"恢复的就是默认基本样式。</summary>
        public static void ResetToDefault(string docKey, string styleName)
        {
            // A null or empty docKey does nothing.
            if (string.IsNullOrEmpty(docKey))
            {
                return;
            }
            // The named style's content is replaced by the defaults but keeps its name, and
            // through Save it becomes the selected style.
            PrintTemplate template = GetDefault(docKey);
            template.StyleName = NormalizeStyleName(styleName);
            Save(template);
        }

        /// <summary>导出样式文件（这张单据的全部样式）。</summary>
        public static void ExportStyleFile(string docKey, string filePath)
        {
            // DocTypeNameOf is only stored in the file; ReadStyleFile does not look at it.
            PrintTemplatePackage package = new PrintTemplatePackage
            {
                Format = StyleFileFormat,
                Version = 1,
                DocKey = docKey,
                DocTypeName = DocTypeNameOf(docKey),
                ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Templates = new List<PrintTemplate>()
            };
            // Every listed style is exported through Load, so "基本样式" is included as a merged
            // default even if it was never saved.
            foreach (string name in GetStyleNames(docKey))
            {
                package.Templates.Add(Load(docKey, name));
            }
            // Written as UTF-8 without a byte order mark; exceptions from the file write are not
            // caught here.
            File.WriteAllText(filePath, TemplateSerializer.ToJson(package), new UTF8Encoding(false));
        }

        /// <summary>读一个样式文件；不是合法的样式文件就返回 null。</summary>
        public static PrintTemplatePackage ReadStyleFile(string filePath, out string error)
        {
            // On success the error text is empty.
            error = string.Empty;
            string json;
            try
            {
                // Only the read itself is guarded. The parse below is expected to report bad
                // content by returning null.
                json = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                error = "读取样式文件失败：" + ex.Message;
                return null;
            }
            PrintTemplatePackage package = TemplateSerializer.FromJson<PrintTemplatePackage>(json);
            // An empty template list is rejected before the format check.
            if (package == null || package.Templates == null || package.Templates.Count == 0)
            {
                error = "文件内容不是有效的打印样式。";
                return null;
            }
            // The format marker must match exactly, ordinal; Version is not checked.
            if (!string.Equals(package.Format, StyleFileFormat, StringComparison.Ordinal))
            {
                error = "这不是本软件的打印样式文件。";
                return null;
            }
            // The document kind must be one of DocKeys; a null DocKey also fails this check.
            if (Array.IndexOf(DocKeys, package.DocKey) < 0)
            {
                error = "样式文件里的单据类型无法识别，可能是更高版本导出的。";
                return null;
            }
            return package;
        }

        /// <summary>
        /// 导入里和本机已有的样式打架（同名）的有几个。
        /// </summary>
        public static int CountConflicts(PrintTemplatePackage package)
        {
            // A null package or template list counts as no conflicts.
            if (package == null || package.Templates == null)
            {
                return 0;
            }
            int conflicts = 0;
            foreach (PrintTemplate template in package.Templates)
            {
                // Because StyleExists always reports the default style as existing, an imported
                // "基本样式" or blank name is always counted as a conflict.
                if (template != null && StyleExists(package.DocKey, template.StyleName))
                {
                    conflicts++;
                }
            }
            return conflicts;
        }

        /// <summary>
        /// 导入。overwrite = true 同名的覆盖；
        /// 否则同名的改成"X（导入）"避开。返回导入后的样式名清单。
        /// </summary>
        public static List<string> ImportStyleFile(PrintTemplatePackage package, bool overwrite)
        {
            List<string> imported = new List<string>();
            // DocKeys is checked again here, but the format marker is not, so a package built in
            // memory only needs a known DocKey.
            if (package == null || package.Templates == null || Array.IndexOf(DocKeys, package.DocKey) < 0)
            {
                return imported;
            }
            foreach (PrintTemplate template in package.Templates)
            {
                if (template == null) continue;
                // Names are normalized before the conflict check, so a blank name is imported as
                // "基本样式".
                string styleName = NormalizeStyleName(template.StyleName);
                // Conflicts are checked one template at a time against styles saved so far, so two
                // templates with the same name in one package get distinct names when not
                // overwriting. With overwrite, the later one wins.
                if (!overwrite && StyleExists(package.DocKey, styleName))
                {
                    styleName = UniqueStyleName(package.DocKey, styleName);
                }
                // The package's document kind replaces each template's own DocKey, so a template
                // cannot be saved under a different document kind.
                template.DocKey = package.DocKey;
                template.StyleName = styleName;
                // Each Save also selects the style, so after import the last imported template is
                // the selected one.
                Save(template);
                imported.Add(styleName);
            }
            return imported;
        }

        /// <summary>
        /// For example, if "带折扣" and "带折扣（导入）" both exist, the result is "带折扣（导入2）"; the numbering
        /// starts at 2.
        /// </summary>
        private static string UniqueStyleName(string docKey, string baseName)
        {
            string candidate = baseName + "（导入）";
            int n = 2;
            while (StyleExists(docKey, candidate))
            {
                candidate = baseName + "（导入" + n + "）";
                n++;
            }
            return candidate;
        }

        /// <summary>去掉回车换行。</summary>
        public static string SafeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // Removes CR and LF anywhere, then trims, e.g. " a\r\nb " becomes "ab".
            return text.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
        }

        /// <summary>
        /// Keeps line breaks but turns CRLF and lone CR into LF, then trims outer whitespace. Only
        /// the footer's custom text uses it.
        /// </summary>
        public static string SafeMultilineText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        /// <summary>
        /// Fixes up a template in place just before it is written, so every stored template has
        /// positive font sizes, a known paper size, and paper sides and margins in range.
        /// </summary>
        private static void Normalize(PrintTemplate template)
        {
            template.Title = SafeText(template.Title);
            // Zero or negative sizes get 12 and 20; Load's merge, by contrast, fills them from the
            // default template.
            if (template.FontSize <= 0) template.FontSize = 12d;
            if (template.TitleFontSize <= 0) template.TitleFontSize = 20d;
            foreach (PrintFieldSetting field in template.Header ?? new List<PrintFieldSetting>())
            {
                if (field != null) field.DisplayName = SafeText(field.DisplayName);
            }
            foreach (PrintColumnSetting column in template.Columns ?? new List<PrintColumnSetting>())
            {
                if (column == null) continue;
                column.Header = SafeText(column.Header);
                if (column.Width <= 0)
                {
                    column.Width = ColumnWidths.ContainsKey(column.Key) ? ColumnWidths[column.Key] : 30d;
                }
                // Any alignment other than exactly "Left", "Center" or "Right" (case-sensitive) is
                // cleared to empty.
                if (column.Align != "Left" && column.Align != "Center" && column.Align != "Right") column.Align = string.Empty;
            }
            if (template.Footer == null) template.Footer = new PrintFooterSetting();
            template.Footer.CustomText = SafeMultilineText(template.Footer.CustomText);
            if (template.Paper == null) template.Paper = new PrintPaperSetting();
            PrintPaperSetting paper = template.Paper;
            // A size that is neither a preset nor "自定义" is reset to "A4"; a custom size keeps its
            // own width and height.
            if (!IsPresetSize(paper.Size) && !string.Equals(paper.Size, CustomPaperSize, StringComparison.Ordinal))
            {
                paper.Size = "A4";
            }
            // 纸张宽高和边距限定在合理范围内；0 当"没填"给默认值（和上面字号的处理一个口径）。
            paper.Width = ClampPaperSide(paper.Width, 210d);
            // Width and height are clamped even for preset papers, where PaperBaseSizeMm ignores
            // them.
            paper.Height = ClampPaperSide(paper.Height, 297d);
            // Unlike paper sides, a zero margin is valid and stays zero.
            paper.MarginTop = ClampMargin(paper.MarginTop);
            paper.MarginBottom = ClampMargin(paper.MarginBottom);
            paper.MarginLeft = ClampMargin(paper.MarginLeft);
            paper.MarginRight = ClampMargin(paper.MarginRight);
        }

        /// <summary>自定义纸张边长（宽/高）限定 30–2000 mm；0/NaN 取兜底值。</summary>
        private static double ClampPaperSide(double value, double fallback)
        {
            // Zero, negative, NaN or infinite values count as not filled in and take the fallback,
            // e.g. Width 0 becomes 210.
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return fallback;
            }
            // For example 25 becomes 30 and 2500 becomes 2000; values in range are rounded to one
            // decimal, so 100.26 becomes 100.3.
            if (value < 30d) return 30d;
            if (value > 2000d) return 2000d;
            return Math.Round(value, 1);
        }

        /// <summary>安全边距限定 0–60 mm。</summary>
        private static double ClampMargin(double value)
        {
            // For example −3 becomes 0, 75 becomes 60, and 4.26 is rounded to 4.3.
            if (value < 0) return 0d;
            if (value > 60d) return 60d;
            return Math.Round(value, 1);
        }

        /// <summary>
        /// The document kinds accepted by ReadStyleFile and ImportStyleFile; a package for any
        /// other kind is rejected.
        /// </summary>
        public static readonly string[] DocKeys = new string[]
        {
            "Sales.Sale", "Sales.SaleReturn", "Sales.Purchase", "Sales.PurchaseReturn",
            "Sales.Stocktaking", "Sales.Transfer", "Sales.OtherIn", "Sales.OtherOut",
            "Money.Receipt", "Money.Payment", "Money.Income", "Money.Expense", "Money.Transfer"
        };

        /// <summary>列键的显示名（设置弹窗表格、预览表头）。</summary>
        private static readonly Dictionary<string, string> ColumnHeaders =
            new Dictionary<string, string>
            {
                { "No", "序号" }, { "ProductCode", "商品编号" }, { "ProductName", "商品名称" },
                { "Spec", "规格" }, { "Model", "型号" }, { "Origin", "产地" }, { "Barcode", "条形码" }, { "UnitName", "单位" }, { "Quantity", "数量" },
                { "Price", "单价" }, { "Discount", "折扣" }, { "DiscountedPrice", "折后单价" },
                { "Amount", "金额" }, { "DiscountedAmount", "折后金额" },
                { "BookQuantity", "库存数量" }, { "TakeQuantity", "盘点数量" },
                { "Difference", "盈亏" }, { "AccountCode", "账户编号" },
                { "AccountName", "账户名称" }, { "ProjectName", "项目名称" },
                { "ItemRemark", "备注" }, { "FromAccount", "转出账户" },
                { "ToAccount", "转入账户" }
            };

        /// <summary>列默认宽度（mm）。</summary>
        private static readonly Dictionary<string, double> ColumnWidths =
            new Dictionary<string, double>
            {
                { "No", 12d }, { "ProductCode", 26d }, { "ProductName", 52d }, { "Spec", 22d }, { "Model", 22d }, { "Origin", 18d },
                { "Barcode", 28d }, { "UnitName", 16d }, { "Quantity", 18d },
                { "Price", 20d }, { "Discount", 16d }, { "DiscountedPrice", 20d },
                { "Amount", 24d }, { "DiscountedAmount", 24d },
                { "BookQuantity", 20d }, { "TakeQuantity", 20d }, { "Difference", 20d },
                { "AccountCode", 26d }, { "AccountName", 40d },
                { "ProjectName", 36d }, { "ItemRemark", 40d },
                { "FromAccount", 34d }, { "ToAccount", 34d }
            };

        /// <summary>表头字段默认标题。</summary>
        private static readonly Dictionary<string, string> FieldLabels =
            new Dictionary<string, string>
            {
                { "DocCode", "单据编号" }, { "DocDate", "单据日期" }, { "Party", "" },
                { "Handler", "经手人" }, { "DeliveryAddress", "送货地址" },
                { "Phone", "电话" }, { "Warehouse", "" }, { "ToWarehouse", "调入仓库" },
                { "Remark", "单据备注" }
            };
        /// <summary>纸张预设尺寸（mm，宽 × 高）。</summary>
        private static readonly Dictionary<string, double[]> PaperPresets =
            new Dictionary<string, double[]>(StringComparer.Ordinal)
            {
                { "A4", new double[] { 210d, 297d } },
                { "A4二等分", new double[] { 210d, 148.5d } },
                { "A4三等分", new double[] { 210d, 99d } },
                { "A5", new double[] { 148d, 210d } }
            };

        /// <summary>内置打印样式（销售单）：名字 → 这份样式里开着的列键。</summary>
        private static readonly Dictionary<string, string[]> BuiltinStyles =
            new Dictionary<string, string[]>
            {
                { "带商品编码", new string[] { "ProductCode" } },
                { "带条形码", new string[] { "Barcode" } },
                { "带折扣", new string[] { "DiscountedAmount" } }
            };
    }
}
