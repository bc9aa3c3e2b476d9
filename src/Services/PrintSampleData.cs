/*
 * Builds a PrintData filled with fixed example values for one document kind, so that a template
 * can be previewed without a real document. The kind string selects Money or Sales handling,
 * supplies the code prefix and labels, and picks the default template whose header keys and
 * columns shape the sample. Row values come from a per-column table of two samples, and the totals
 * and footer fields are fixed values that agree with those rows.
 */
using System;
using System.Collections.Generic;
using AltaVo.Models;
using AltaVo.Models.Printing;

namespace AltaVo.Services
{
    /// <summary>
    /// 「预览模板」用的通用示例数据：按单据种类（单据头字段 + 列种类）构造，不依赖任何真实单据。
    /// 单据体为两行示例商品，合计 3 / 300.00 / 270.00。仅用于模板设置预览，不参与真实打印。
    /// </summary>
    public static class PrintSampleData
    {
        /// <summary>
        /// Each key holds the values for the two sample rows in order; a column key not listed here
        /// is left out of the row dictionaries and prints as an empty cell.
        /// </summary>
        private static readonly Dictionary<string, string[]> ColumnSamples = new Dictionary<string, string[]>
        {
            { "No", new[] { "1", "2" } },
            { "ProductCode", new[] { "SP0001", "SP0002" } },
            { "ProductName", new[] { "示例商品甲", "示例商品乙" } },
            { "Spec", new[] { "规格A", "规格B" } },
            { "Model", new[] { "M-100", "M-200" } },
            { "Origin", new[] { "国产", "进口" } },
            { "Barcode", new[] { "6900000000001", "6900000000002" } },
            { "UnitName", new[] { "个", "个" } },
            { "Quantity", new[] { "2", "1" } },
            { "Price", new[] { "100.00", "100.00" } },
            { "Amount", new[] { "200.00", "100.00" } },
            { "Discount", new[] { "0.9", "0.9" } },
            { "DiscountedPrice", new[] { "90.00", "90.00" } },
            { "DiscountedAmount", new[] { "180.00", "90.00" } },
            { "BookQuantity", new[] { "10", "5" } },
            { "TakeQuantity", new[] { "8", "6" } },
            { "Difference", new[] { "-2", "+1" } },
            { "AccountCode", new[] { "1001", "1002" } },
            { "AccountName", new[] { "库存现金", "银行存款" } },
            { "ProjectName", new[] { "办公费用", "运输费用" } },
            { "ItemRemark", new[] { "", "" } },
            { "FromAccount", new[] { "库存现金", "银行存款" } },
            { "ToAccount", new[] { "银行存款", "库存现金" } }
        };

        /// <summary>按单据种类构造一份示例打印数据。</summary>
        public static PrintData Create(string docKey)
        {
            // Both prefixes are six characters long, so Substring(6) leaves the kind name:
            // Sales.Purchase gives Purchase. The name must match a MoneyDocKind or SalesDocKind
            // member, because Enum.Parse throws for anything else, including the empty name that a
            // null or short key produces.
            bool isMoney = docKey != null && docKey.StartsWith("Money.", StringComparison.Ordinal);
            bool isPurchase = docKey == "Sales.Purchase" || docKey == "Sales.PurchaseReturn";
            string kindName = docKey != null && docKey.Length > 6
                ? docKey.Substring(6)
                : string.Empty;

            // The renderer reads data.Remark only when the header's remark field has no value of
            // its own.
            PrintData data = new PrintData
            {
                DocKey = docKey,
                Title = PrintTemplateService.DocTypeNameOf(docKey),
                Remark = "本单为示例数据，仅用于预览打印效果。"
            };

            // The code prefix is resolved once here and reused by the DocCode header field.
            string codePrefix = isMoney
                ? MoneyDoc.CodePrefixOf((MoneyDocKind)Enum.Parse(typeof(MoneyDocKind), kindName))
                : SalesOrder.CodePrefixOf((SalesDocKind)Enum.Parse(typeof(SalesDocKind), kindName));

            // 单据头
            foreach (PrintFieldSetting setting in PrintTemplateService.GetDefault(docKey).Header)
            {
                // Only keys that CreateField knows get a field; the others return null and are
                // skipped, so the header follows the default template's key order.
                PrintField field = CreateField(setting.Key, codePrefix, isMoney, isPurchase, kindName);
                if (field != null)
                    data.Header.Add(field);
            }

            // 单据体列头 + 两行示例商品
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string>(),
                new Dictionary<string, string>()
            };
            // The data columns mirror the default template's columns and their standard headers,
            // so a custom template that hides or reorders columns still finds every key in the
            // data.
            foreach (PrintColumnSetting setting in PrintTemplateService.GetDefault(docKey).Columns)
            {
                data.Columns.Add(new PrintColumnData
                {
                    Key = setting.Key,
                    Header = PrintTemplateService.ColumnHeaderOf(setting.Key)
                });
                string[] samples;
                if (ColumnSamples.TryGetValue(setting.Key, out samples))
                {
                    // Both bounds guard the copy, so a sample array shorter than two leaves the
                    // later rows without that key.
                    for (int i = 0; i < rows.Count && i < samples.Length; i++)
                    {
                        rows[i][setting.Key] = samples[i];
                    }
                }
            }
            data.Rows = rows;

            // 合计行
            data.Totals.Add(new PrintField { Key = "Quantity", Value = "3" });
            // These totals match the sample rows: quantity 2 + 1 = 3, amount 200 + 100 = 300 and
            // discounted 180 + 90 = 270; the renderer spells 270.00 in words when it is enabled
            // and an Amount column is shown.
            data.Totals.Add(new PrintField { Key = "Amount", Value = "300.00" });
            data.Totals.Add(new PrintField { Key = "DiscountedAmount", Value = "270.00" });

            // 单据尾：按种类给一组可用于预览的尾部字段
            if (isMoney)
            {
                // Money kinds get a discount line only when the kind supports one, and a paid line
                // labelled for that kind.
                MoneyDocKind moneyKind = (MoneyDocKind)Enum.Parse(typeof(MoneyDocKind), kindName);
                if (MoneyDoc.HasDiscount(moneyKind))
                    data.Footer.Add(new PrintField { Key = "Discount", Label = "优惠金额", Value = "0.00" });
                data.Footer.Add(new PrintField { Key = "Paid", Label = MoneyDoc.PaidFieldName(moneyKind), Value = "300.00" });
            }
            else if (docKey == "Sales.Sale" || docKey == "Sales.SaleReturn" || isPurchase)
            {
                // Sale and purchase kinds, including returns, get every footer key the renderer
                // filters by flag, with payable wording for purchases and receivable wording for
                // sales.
                data.Footer.Add(new PrintField { Key = "Paid", Label = isPurchase ? "付款金额" : "收款金额", Value = "300.00" });
                data.Footer.Add(new PrintField { Key = "Account", Label = isPurchase ? "付款账户" : "收款账户", Value = "库存现金" });
                data.Footer.Add(new PrintField { Key = "Discount", Label = "优惠金额", Value = "30.00" });
                data.Footer.Add(new PrintField { Key = "DocReceivable",
                    Label = isPurchase ? "本单应付" : "本单应收", Value = "0.00" });
                data.Footer.Add(new PrintField { Key = "TotalReceivable",
                    Label = isPurchase ? "累计应付" : "累计应收", Value = "0.00" });
                // The signature carries no value; the renderer prints its label followed by a
                // blank line.
                data.Footer.Add(new PrintField { Key = "Signature",
                    Label = isPurchase ? "供应商签字" : "客户签字", Value = string.Empty });
            }
            // Every kind, including those matched by neither branch, ends with a handler line.
            data.Footer.Add(new PrintField { Key = "Handler", Label = "经手人", Value = "张三" });

            return data;
        }

        /// <summary>基础单据头字段的示例值；按单据种类取合理的标签和占位值。</summary>
        private static PrintField CreateField(string key, string codePrefix, bool isMoney, bool isPurchase, string kindName)
        {
            // Unknown keys return null so the caller can skip them.
            switch (key)
            {
                case "DocCode":
                    // The code is the kind's prefix, today's date and a fixed sequence number, so
                    // it changes from day to day but not within a day.
                    return new PrintField { Key = key, Label = "单据编号", Value = codePrefix + DateTime.Now.ToString("yyyyMMdd") + "001" };
                case "DocDate":
                    return new PrintField { Key = key, Label = "单据日期", Value = DateTime.Now.ToString("yyyy-MM-dd") };
                case "Party":
                    // Money kinds take the party label from their money kind; sales kinds label
                    // the party as supplier for purchases and as buyer otherwise.
                    return new PrintField
                    {
                        Key = key,
                        Label = isMoney
                            ? MoneyDoc.PartyFieldName((MoneyDocKind)Enum.Parse(typeof(MoneyDocKind), kindName))
                            : (isPurchase ? "供货单位" : "购买单位"),
                        Value = "示例往来单位"
                    };
                case "Handler":
                    return new PrintField { Key = key, Label = "经手人", Value = "张三" };
                case "DeliveryAddress":
                    return new PrintField { Key = key, Label = "送货地址", Value = "示例市示例区示例路 1 号" };
                case "Phone":
                    return new PrintField { Key = key, Label = "电话", Value = "13800000000" };
                case "Warehouse":
                    return new PrintField { Key = key, Label = WarehouseLabel(kindName), Value = "主仓库" };
                case "ToWarehouse":
                    return new PrintField { Key = key, Label = "调入仓库", Value = "分仓库" };
                case "Remark":
                    return new PrintField { Key = key, Label = "备注", Value = "本单为示例数据，仅用于预览打印效果。" };
                default:
                    return null;
            }
        }

        /// <summary>单据的仓库字段标签（调拨单的调出仓库在此给出，调入仓库单独一个字段）。</summary>
        private static string WarehouseLabel(string kindName)
        {
            // Any kind not listed here falls back to the shipping-warehouse label.
            switch (kindName)
            {
                case "Stocktaking":
                    return "盘点仓库";
                case "Transfer":
                    return "调出仓库";
                case "OtherIn":
                    return "入库仓库";
                case "OtherOut":
                    return "出库仓库";
                case "Purchase":
                case "PurchaseReturn":
                    return "收货仓库";
                default:
                    return "发货仓库";
            }
        }
    }
}
