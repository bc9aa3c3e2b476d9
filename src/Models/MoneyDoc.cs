/*
 * Central lookup tables for money documents (receipts, payments, income, expense and transfers)
 * plus the row and document classes, product records and report rows built around them. The static
 * MoneyDoc helpers turn a MoneyDocKind into its stored doc_type text, its code prefix, its field
 * labels and the sections it shows. KindOf maps stored text back to a kind, so it and DocTypeOf
 * must stay in step. MoneyItem raises PropertyChanged only on a real change, while MoneyDocument
 * is a plain holder whose TotalAmount is correct only after SyncTotal has run. ReportRow derives
 * profit, gross rate and paid amount from its stored amounts each time they are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AltaVo.Models
{
    /// <summary>资金单据：收款单 / 付款单 / 收入单 / 支出单 / 转账单 共用的类型名、单据号前缀与字段名（按 Kind / doc_type 区分）。
    /// </summary>
    public static class MoneyDoc
    {
        /// <summary>单据类型（doc_type 字段保存的值）</summary>
        public const string ReceiptDocType = "收款单";
        /// <summary>
        /// KindOf compares against these exact strings, so changing one makes doc_type values
        /// already stored under the old text come back as receipts.
        /// </summary>
        public const string PaymentDocType = "付款单";
        public const string IncomeDocType = "收入单";
        public const string ExpenseDocType = "支出单";
        public const string TransferDocType = "转账单";

        /// <summary>单据号前缀（SK.../FK.../SR.../ZC.../ZZ...）</summary>
        public const string ReceiptCodePrefix = "SK";
        /// <summary>
        /// These two-letter prefixes are returned by CodePrefixOf; each kind has its own, so the
        /// prefix alone tells which kind a code belongs to.
        /// </summary>
        public const string PaymentCodePrefix = "FK";
        public const string IncomeCodePrefix = "SR";
        public const string ExpenseCodePrefix = "ZC";
        public const string TransferCodePrefix = "ZZ";

        /// <summary>单据类型 → doc_type 字段值</summary>
        public static string DocTypeOf(MoneyDocKind kind)
        {
            // Receipt has no case of its own; it and any value not listed fall to the default and
            // get the receipt type text.
            switch (kind)
            {
                case MoneyDocKind.Payment:
                    return PaymentDocType;
                case MoneyDocKind.Income:
                    return IncomeDocType;
                case MoneyDocKind.Expense:
                    return ExpenseDocType;
                case MoneyDocKind.Transfer:
                    return TransferDocType;
                default:
                    return ReceiptDocType;
            }
        }

        /// <summary>单据号的前缀。</summary>
        public static string CodePrefixOf(MoneyDocKind kind)
        {
            // Same shape as DocTypeOf: Receipt and any unlisted value take the default branch, so
            // an unexpected kind gets the receipt prefix rather than an exception.
            switch (kind)
            {
                case MoneyDocKind.Payment:
                    return PaymentCodePrefix;
                case MoneyDocKind.Income:
                    return IncomeCodePrefix;
                case MoneyDocKind.Expense:
                    return ExpenseCodePrefix;
                case MoneyDocKind.Transfer:
                    return TransferCodePrefix;
                default:
                    return ReceiptCodePrefix;
            }
        }

        /// <summary>类型有没有「客户/供应商」：仅收款单、付款单有。</summary>
        public static bool HasParty(MoneyDocKind kind)
        {
            // Same set of kinds as HasDiscount; the two are kept separate so a kind can gain a
            // party without a discount, or the reverse.
            return kind == MoneyDocKind.Receipt || kind == MoneyDocKind.Payment;
        }

        /// <summary>类型有没有「优惠金额」：收/付款单是买卖往来单；收入/支出/转账单都没有优惠</summary>
        public static bool HasDiscount(MoneyDocKind kind)
        {
            return kind == MoneyDocKind.Receipt || kind == MoneyDocKind.Payment;
        }

        /// <summary>类型有没有「转入账户」：只有转账单</summary>
        public static bool HasToAccount(MoneyDocKind kind)
        {
            return kind == MoneyDocKind.Transfer;
        }

        /// <summary>类型有没有「项目/用途」：只有收入单、支出单</summary>
        public static bool HasProject(MoneyDocKind kind)
        {
            return kind == MoneyDocKind.Income || kind == MoneyDocKind.Expense;
        }

        /// <summary>往来单位类型：付款单→供应商，其余→客户</summary>
        public static string PartyUnitType(MoneyDocKind kind)
        {
            // Every kind other than Payment, including Income, Expense and Transfer, answers with
            // the customer unit type.
            return kind == MoneyDocKind.Payment ? "供应商" : "客户";
        }

        /// <summary>客户/供应商 字段的名称（收款单叫「付款单位」/ 付款单叫「收款单位」）</summary>
        public static string PartyFieldName(MoneyDocKind kind)
        {
            // The label names the other side of the money flow: on a payment the party receives
            // the money, so the label says receiving unit; on every other kind it says paying
            // unit.
            return kind == MoneyDocKind.Payment ? "收款单位" : "付款单位";
        }

        /// <summary>账户 字段的名称（付款/支出 叫「付款账户」；转账单叫「转出账户」；其余叫「收款账户」）</summary>
        public static string AccountFieldName(MoneyDocKind kind)
        {
            // Transfer is tested first so it gets the outgoing-account label instead of falling
            // into the receiving-account branch below.
            if (kind == MoneyDocKind.Transfer)
                return "转出账户";
            return kind == MoneyDocKind.Payment || kind == MoneyDocKind.Expense ? "付款账户" : "收款账户";
        }

        /// <summary>金额字段的名称（收/付/收入/支出 叫「实收金额」/「实付金额」；转账单叫「转账金额」）</summary>
        public static string PaidFieldName(MoneyDocKind kind)
        {
            // Transfer again comes first; of the rest, Payment and Expense get the amount-paid
            // label and every other kind gets the amount-received label.
            if (kind == MoneyDocKind.Transfer)
                return "转账金额";
            return kind == MoneyDocKind.Payment || kind == MoneyDocKind.Expense ? "实付金额" : "实收金额";
        }

        /// <summary>doc_type 字段值 → 单据类型；无法识别的按收款单处理</summary>
        public static MoneyDocKind KindOf(string docType)
        {
            // Ordinal, case-sensitive match; null, empty or any unknown text matches nothing and
            // ends at the Receipt fallback.
            if (string.Equals(docType, PaymentDocType, StringComparison.Ordinal))
                return MoneyDocKind.Payment;
            if (string.Equals(docType, IncomeDocType, StringComparison.Ordinal))
                return MoneyDocKind.Income;
            if (string.Equals(docType, ExpenseDocType, StringComparison.Ordinal))
                return MoneyDocKind.Expense;
            if (string.Equals(docType, TransferDocType, StringComparison.Ordinal))
                return MoneyDocKind.Transfer;
            return MoneyDocKind.Receipt;
        }
    }

    /// <summary>资金单据单据体的一行：「账户 + 金额 + 备注」（转账单另有转入账户）。</summary>
    public class MoneyItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the properties below; each setter compares against its field and
        /// raises PropertyChanged only when the stored value changes.
        /// </summary>
        private int _rowNo;
        private string _projectName;
        private long? _accountId;
        private string _accountCode;
        private string _accountName;
        private double _amount;
        private long? _toAccountId;
        private string _toAccountCode;
        private string _toAccountName;
        private string _remark;

        /// <summary>行序号（#）。</summary>
        public int RowNo
        {
            get { return _rowNo; }
            set
            {
                // Returning early on an equal value keeps bound views from re-rendering and avoids
                // change loops between two-way bindings.
                if (_rowNo == value) return;
                _rowNo = value;
                OnPropertyChanged(nameof(RowNo));
            }
        }

        /// <summary>项目/用途</summary>
        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                // Ordinal comparison treats two nulls as equal, but null and an empty string as
                // different, so switching between them still raises the event.
                if (string.Equals(_projectName, value, StringComparison.Ordinal)) return;
                _projectName = value;
                OnPropertyChanged(nameof(ProjectName));
            }
        }

        /// <summary>账户（转账单为转出账户）</summary>
        public long? AccountId
        {
            get { return _accountId; }
            set
            {
                // Lifted nullable equality: null equals null, and null against any number is
                // unequal, so clearing or setting an account always notifies.
                if (_accountId == value) return;
                _accountId = value;
                OnPropertyChanged(nameof(AccountId));
            }
        }

        public string AccountCode
        {
            get { return _accountCode; }
            set
            {
                if (string.Equals(_accountCode, value, StringComparison.Ordinal)) return;
                _accountCode = value;
                OnPropertyChanged(nameof(AccountCode));
            }
        }

        public string AccountName
        {
            get { return _accountName; }
            set
            {
                if (string.Equals(_accountName, value, StringComparison.Ordinal)) return;
                _accountName = value;
                OnPropertyChanged(nameof(AccountName));
            }
        }

        /// <summary>金额</summary>
        public double Amount
        {
            get { return _amount; }
            set
            {
                // Equals is used instead of ==, so setting NaN over a stored NaN counts as no
                // change and raises no event.
                if (_amount.Equals(value)) return;
                _amount = value;
                OnPropertyChanged(nameof(Amount));
            }
        }

        /// <summary>转入账户（仅转账单才有；收/付/收入/支出 保持为空）</summary>
        public long? ToAccountId
        {
            get { return _toAccountId; }
            set
            {
                // Setting a to-account on a non-transfer row is not blocked here; this class does
                // nothing to keep it empty for other kinds.
                if (_toAccountId == value) return;
                _toAccountId = value;
                OnPropertyChanged(nameof(ToAccountId));
            }
        }

        public string ToAccountCode
        {
            get { return _toAccountCode; }
            set
            {
                if (string.Equals(_toAccountCode, value, StringComparison.Ordinal)) return;
                _toAccountCode = value;
                OnPropertyChanged(nameof(ToAccountCode));
            }
        }

        public string ToAccountName
        {
            get { return _toAccountName; }
            set
            {
                if (string.Equals(_toAccountName, value, StringComparison.Ordinal)) return;
                _toAccountName = value;
                OnPropertyChanged(nameof(ToAccountName));
            }
        }

        public string Remark
        {
            get { return _remark; }
            set
            {
                if (string.Equals(_remark, value, StringComparison.Ordinal)) return;
                _remark = value;
                OnPropertyChanged(nameof(Remark));
            }
        }

        /// <summary>
        /// Raised with the property name after the field has been updated, so a handler reading the
        /// property sees the new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            // The delegate is copied to a local first so an unsubscribe on another thread between
            // the null check and the call cannot leave a null to invoke.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>资金单据（含单据体明细）。同一笔可拆到多个账户（如 微信 + 支付宝）。
    /// </summary>
    public class MoneyDocument
    {
        /// <summary>
        /// Plain data holder with no change notification; Items may be null, and derived totals do
        /// not follow edits until SyncTotal is called.
        /// </summary>
        public long Id { get; set; }
        /// <summary>单据类型。看 <see cref="MoneyDocKind"/>。</summary>
        public MoneyDocKind Kind { get; set; }
        /// <summary>单据号</summary>
        public string Code { get; set; }
        /// <summary>单据日期 yyyy-MM-dd</summary>
        public string Date { get; set; }
        /// <summary>单据头往来单位（客户 / 供应商）</summary>
        public long? CustomerId { get; set; }
        /// <summary>
        /// The party id and name are set independently; nothing here keeps them matching each
        /// other.
        /// </summary>
        public string CustomerName { get; set; }
        /// <summary>
        /// Handler is a name string here, not an event handler.
        /// </summary>
        public string Handler { get; set; }
        public string Remark { get; set; }
        /// <summary>优惠金额；没有优惠就是 0。</summary>
        public double Discount { get; set; }
        /// <summary>单据体明细</summary>
        public List<MoneyItem> Items { get; set; }

        /// <summary>合计（由明细合计算出，见 <see cref="SyncTotal"/>）</summary>
        public double TotalAmount { get; set; }

        /// <summary>实收/实付 = <see cref="TotalAmount"/> − <see cref="Discount"/>，保留两位小数。</summary>
        public double PaidAmount { get { return Math.Round(TotalAmount - Discount, 2); } }

        /// <summary>实收/实付金额</summary>
        public double SettleAmount { get { return PaidAmount; } }

        /// <summary>是否为列表中的「合计」行。</summary>
        public bool IsTotal { get; set; }

        /// <summary>列表行号（#）。</summary>
        public string RowNo { get; set; }

        /// <summary>按明细金额重算合计。</summary>
        public void SyncTotal()
        {
            // Sums each item's Amount in list order; with null or empty Items the total is 0.
            double total = 0d;
            if (Items != null)
            {
                // An item whose Amount is NaN makes the whole total NaN.
                foreach (var item in Items) total += item.Amount;
            }
            // Rounding absorbs binary drift: amounts 10.1 and 20.2 add to 30.299999999999997 and
            // store as 30.3. PaidAmount then rounds TotalAmount minus Discount again, e.g. 120.5 −
            // 0.25 = 120.25; Math.Round's default sends midpoints to the even digit.
            TotalAmount = Math.Round(total, 2);
        }
    }

    /// <summary>订单条目。</summary>
    public class OrderEntry
    {
        /// <summary>
        /// Order line record with no logic; Total is set on its own and nothing here computes it
        /// from Quantity and Price.
        /// </summary>
        public long Id { get; set; }
        public string MaterialCode { get; set; }
        public string QuoteCode { get; set; }
        public string MaterialDesc { get; set; }
        public string QuoteStartDate { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double Total { get; set; }
        public string Applicant { get; set; }
        public string Department { get; set; }
        public string Remark { get; set; }
        public string Remark2 { get; set; }
        public string CreatedAt { get; set; }
        public int Index { get; set; }
    }

    /// <summary>产品档案行（Product 实体）。</summary>
    public class Product
    {
        /// <summary>
        /// Plain product record; the three prices are independent doubles with no rule tying them
        /// together.
        /// </summary>
        public long Id { get; set; }
        /// <summary>商品编号</summary>
        public string Code { get; set; }
        /// <summary>商品名称</summary>
        public string Name { get; set; }
        /// <summary>规格</summary>
        public string Spec { get; set; }
        /// <summary>型号</summary>
        public string Model { get; set; }
        /// <summary>原产地</summary>
        public string Origin { get; set; }
        /// <summary>商品条码</summary>
        public string Barcode { get; set; }
        /// <summary>单位</summary>
        public string Unit { get; set; }
        /// <summary>零售价</summary>
        public double PriceRetail { get; set; }
        /// <summary>批发价</summary>
        public double PriceWholesale { get; set; }
        /// <summary>采购价</summary>
        public double PricePurchase { get; set; }
        /// <summary>期初数量（null = 无）</summary>
        public double? OpeningQuantity { get; set; }
        /// <summary>期初数量所在仓库</summary>
        public long? OpeningWarehouseId { get; set; }
        /// <summary>备注</summary>
        public string Remark { get; set; }
        /// <summary>档案列表「选」列的复选框</summary>
        public bool IsSelected { get; set; }
        /// <summary>
        /// Index is a plain settable integer; nothing in this class assigns or checks it.
        /// </summary>
        public int Index { get; set; }
    }

    /// <summary>报表行。</summary>
    public class ReportRow
    {
        /// <summary>
        /// Report line shared by several report kinds, so each report fills only the fields it
        /// needs and leaves the rest at default values.
        /// </summary>
        public string Date { get; set; }
        public string Code { get; set; }
        public string PartyName { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Spec { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public double Price { get; set; }
        /// <summary>
        /// Profit, GrossRate and GrossRateText are computed from this on each read. Example: Amount
        /// 200, CostAmount 150 gives Profit 50, GrossRate 0.25 and text "25.00%". GrossRate divides
        /// by the absolute Amount, so a negative row with Amount −100 and cost −80 gives Profit −20
        /// and rate −0.2; the percentage text follows the current culture's decimal separator.
        /// </summary>
        public double Amount { get; set; }
        /// <summary>销售成本 = Σ（成本价 × 出库数量）；仅销售报表有</summary>
        public double CostAmount { get; set; }
        /// <summary>毛利 = Amount − CostAmount</summary>
        public double Profit { get { return Math.Round(Amount - CostAmount, 2); } }
        /// <summary>毛利率（比例）；金额为 0 → 0</summary>
        public double GrossRate { get { return Amount != 0 ? Profit / Math.Abs(Amount) : 0d; } }
        /// <summary>毛利率展示：金额 0 → "-"；否则 0.00%</summary>
        public string GrossRateText { get { return Amount != 0 ? (GrossRate * 100).ToString("0.00") + "%" : "-"; } }
        /// <summary>类型展示文本</summary>
        public string TypeText { get; set; }
        /// <summary>项目/用途</summary>
        public string ProjectName { get; set; }
        /// <summary>账户名称</summary>
        public string AccountName { get; set; }
        /// <summary>经手人</summary>
        public string Handler { get; set; }
        /// <summary>备注</summary>
        public string Remark { get; set; }
        /// <summary>优惠金额</summary>
        public double Discount { get; set; }
        /// <summary>实收/实付 = Amount − Discount</summary>
        public double PaidAmount { get { return Math.Round(Amount - Discount, 2); } }
        /// <summary>是否为收入方向</summary>
        public bool IsIncome { get; set; }
        /// <summary>期初数量</summary>
        public double BeginQuantity { get; set; }
        /// <summary>入库数量</summary>
        public double InQuantity { get; set; }
        /// <summary>出库数量</summary>
        public double OutQuantity { get; set; }
        /// <summary>期末数量</summary>
        public double EndQuantity { get; set; }
        /// <summary>成本价</summary>
        public double CostPrice { get; set; }
        /// <summary>期末金额</summary>
        public double EndAmount { get; set; }
        /// <summary>仓库名称</summary>
        public string WarehouseName { get; set; }
        /// <summary>
        /// Held as a string, like MoneyDocument.RowNo, so a row can show text in place of a number.
        /// </summary>
        public string RowNo { get; set; }
    }
}
