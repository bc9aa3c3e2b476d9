/*
 * Turns the documents in a date range into ReportRow lists, choosing the query by TradeReportKind.
 * Income/expense and receipt reports are built here from money_items and documents, the two stock
 * reports come from StockFlowService, and every other kind falls through to the trade query over
 * document_items. In trade rows, return documents carry negative quantity, amount and cost. Only
 * the profit report asks CostService.Replay for average costs. The queries built here filter on an
 * inclusive from–to range and an optional keyword matched with LIKE.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using AltaVo.Models;

namespace AltaVo.Services
{
    public static class ReportService
    {
        /// <summary>
        /// These are compared with documents.type by SQL equality and by an ordinal string
        /// comparison, so the stored text must match exactly.
        /// </summary>
        public const string PurchaseDocType = "进货单";
        public const string PurchaseReturnDocType = "进货退货单";
        public const string SaleDocType = "销售单";
        public const string SaleReturnDocType = "销售退货单";
        /// <summary>区间查询（按日期范围），可带关键字筛选；交易类报表中进货单/销售单为正数，进货退货单/销售退货单为负数。</summary>
        public static List<ReportRow> Query(TradeReportKind kind, string from, string to, string keyword)
        {
            if (kind == TradeReportKind.IncomeExpense)
                return QueryIncomeExpense(from, to, keyword);

            if (kind == TradeReportKind.Receipt)
                return QueryReceipt(from, to, keyword);

            if (kind == TradeReportKind.StockSummary)
                return StockFlowService.QuerySummary(from, to, keyword);

            if (kind == TradeReportKind.StockDetail)
                return StockFlowService.QueryDetail(from, to, keyword);

            // Only Purchase selects purchase documents. Sale, Profit and any other remaining kind
            // read sale and sale-return documents, so the profit report is built from sales.
            bool purchase = kind == TradeReportKind.Purchase;
            string docType = kind == TradeReportKind.Purchase ? PurchaseDocType : SaleDocType;
            string returnDocType = purchase ? PurchaseReturnDocType : SaleReturnDocType;

            bool profit = kind == TradeReportKind.Profit;
            var list = new List<ReportRow>();

            // The replay runs once per Profit query, before the item query. Its ItemAverage map is
            // then looked up per document item id.
            var snapshot = profit ? CostService.Replay() : null;

            // The LEFT JOINs keep items whose product or party row is missing, and IFNULL turns
            // those columns into empty text or 0. A null discount reads as 1, which leaves the
            // amount unchanged. Dates and the from/to bounds are compared as text, with both
            // bounds inclusive.
            string sql = "SELECT d.date, d.code, d.type, IFNULL(u.name,''), " +
                         "IFNULL(p.code,''), IFNULL(p.name,''), IFNULL(p.spec,''), IFNULL(p.unit,''), " +
                         "IFNULL(i.quantity,0), IFNULL(i.price,0), IFNULL(i.amount,0), " +
                         "IFNULL(p.price_purchase,0), IFNULL(i.id,0), IFNULL(i.discount,1) " +
                         "FROM document_items i " +
                         "JOIN documents d ON d.id = i.document_id " +
                         "LEFT JOIN products p ON p.id = i.product_id " +
                         "LEFT JOIN units u ON u.id = d.party_id " +
                         "WHERE d.type IN (@typeA, @typeB) AND d.date >= @from AND d.date <= @to";
            bool hasKw = !string.IsNullOrWhiteSpace(keyword);
            if (hasKw)
                sql += " AND (d.code LIKE @k OR u.name LIKE @k OR p.name LIKE @k OR p.code LIKE @k)";
            sql += " ORDER BY d.date, d.id, i.id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@typeA", docType);
                cmd.Parameters.AddWithValue("@typeB", returnDocType);
                cmd.Parameters.AddWithValue("@from", from ?? "");
                cmd.Parameters.AddWithValue("@to", to ?? "");
                // The trimmed keyword is wrapped in %, so any % or _ inside it also acts as a
                // wildcard.
                if (hasKw) cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // 进货退货 / 销售退货 → 负数；进货 / 销售 → 正数
                        bool isReturn = string.Equals(Read(reader, 2), returnDocType, System.StringComparison.Ordinal);
                        // The sign applies to quantity, amount and cost, but Price is reported
                        // unsigned.
                        double sign = isReturn ? -1d : 1d;
                        double quantity = ReadDouble(reader, 8);
                        double rowAmount = ReadDouble(reader, 10);
                        double discount = ReadDouble(reader, 13);
                        // A discount of 0 or below is treated as 1, the same as a null one. For
                        // example, an amount of 200 with a discount of 0.9 on a return gives 200 ×
                        // 0.9 × -1 = -180.
                        if (discount <= 0) discount = 1d;

                        // 行成本金额：优先用快照平均成本；退货同样负数
                        // 只在利润报表时计算，其余报表 CostAmount 为 0
                        double cost = 0d;
                        if (profit)
                        {
                            // The item id is read as a double, which is 0 when the item id is
                            // null, and truncated to long to key snapshot.ItemAverage.
                            long itemId = (long)ReadDouble(reader, 12);
                            double avg;
                            // Falls back to the product's stored purchase price when there is no
                            // snapshot entry or the average is not positive. If the product row is
                            // missing as well, that price is 0 and so is the cost.
                            if (snapshot == null || !snapshot.ItemAverage.TryGetValue(itemId, out avg) || avg <= 0)
                                avg = ReadDouble(reader, 11); // 回退：商品建档采购价
                            // An average of 8 with a quantity of 5 on a sale return gives -40.
                            // Cost ignores the discount, while the reported amount applies it.
                            cost = sign * avg * quantity;
                        }
                        double reportedAmount = sign * rowAmount * discount;

                        list.Add(new ReportRow
                        {
                            Date = Read(reader, 0),
                            Code = Read(reader, 1),
                            PartyName = Read(reader, 3),
                            ProductCode = Read(reader, 4),
                            ProductName = Read(reader, 5),
                            Spec = Read(reader, 6),
                            Unit = Read(reader, 7),
                            Quantity = System.Math.Round(sign * quantity, 3),
                            Price = ReadDouble(reader, 9),
                            Amount = System.Math.Round(reportedAmount, 2),
                            CostAmount = profit ? System.Math.Round(cost, 2) : 0d
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Produces one row per money item of income and expense documents. Amount is kept as
        /// stored with no sign; IsIncome and TypeText carry the direction instead.
        /// </summary>
        private static List<ReportRow> QueryIncomeExpense(string from, string to, string keyword)
        {
            var list = new List<ReportRow>();
            string sql = "SELECT d.date, d.code, d.type, IFNULL(i.project_name,''), IFNULL(a.name,''), " +
                         "IFNULL(i.amount,0), IFNULL(d.handler,''), IFNULL(i.remark,'') " +
                         "FROM money_items i JOIN documents d ON d.id = i.document_id " +
                         "LEFT JOIN accounts a ON a.id = i.account_id " +
                         "WHERE d.type IN (@income, @expense) AND d.date >= @from AND d.date <= @to";
            bool hasKw = !string.IsNullOrWhiteSpace(keyword);
            if (hasKw)
                sql += " AND (d.code LIKE @k OR i.project_name LIKE @k OR a.name LIKE @k OR i.remark LIKE @k OR d.handler LIKE @k)";
            sql += " ORDER BY d.date, d.id, i.id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@income", "收入单");
                cmd.Parameters.AddWithValue("@expense", "支出单");
                cmd.Parameters.AddWithValue("@from", from ?? "");
                cmd.Parameters.AddWithValue("@to", to ?? "");
                if (hasKw) cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Any type that is not exactly the income type is labelled as expense. The
                        // query returns only these two types.
                        bool isIncome = string.Equals(Read(reader, 2), "收入单", System.StringComparison.Ordinal);
                        list.Add(new ReportRow
                        {
                            Date = Read(reader, 0),
                            Code = Read(reader, 1),
                            TypeText = isIncome ? "收入" : "支出",
                            IsIncome = isIncome,
                            ProjectName = Read(reader, 3),
                            AccountName = Read(reader, 4),
                            Amount = ReadDouble(reader, 5),
                            Handler = Read(reader, 6),
                            Remark = Read(reader, 7)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Produces one row per receipt document rather than per item. Amount is the document's
        /// total_amount, and a null discount becomes 0 here rather than 1 as in the trade query.
        /// AccountName lists the account names of all the document's money items joined by "、", or
        /// is empty when the document has none.
        /// </summary>
        private static List<ReportRow> QueryReceipt(string from, string to, string keyword)
        {
            var list = new List<ReportRow>();
            string sql = "SELECT d.date, d.code, IFNULL(u.name,''), IFNULL(d.total_amount,0), " +
                         "IFNULL(d.discount,0), IFNULL(d.handler,''), IFNULL(d.remark,''), " +
                         "IFNULL((SELECT group_concat(IFNULL(a.name,''), '、') " +
                         "FROM money_items i LEFT JOIN accounts a ON a.id = i.account_id " +
                         "WHERE i.document_id = d.id), '') " +
                         "FROM documents d LEFT JOIN units u ON u.id = d.party_id " +
                         "WHERE d.type = @type AND d.date >= @from AND d.date <= @to";
            bool hasKw = !string.IsNullOrWhiteSpace(keyword);
            if (hasKw)
                sql += " AND (d.code LIKE @k OR u.name LIKE @k OR d.remark LIKE @k OR d.handler LIKE @k)";
            sql += " ORDER BY d.date, d.id";

            using (var conn = DatabaseService.CreateConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@type", "收款单");
                cmd.Parameters.AddWithValue("@from", from ?? "");
                cmd.Parameters.AddWithValue("@to", to ?? "");
                if (hasKw) cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new ReportRow
                        {
                            Date = Read(reader, 0),
                            Code = Read(reader, 1),
                            PartyName = Read(reader, 2),
                            TypeText = "收款",
                            IsIncome = true,
                            Amount = ReadDouble(reader, 3),
                            Discount = ReadDouble(reader, 4),
                            Handler = Read(reader, 5),
                            Remark = Read(reader, 6),
                            AccountName = Read(reader, 7)
                        });
                    }
                }
            }
            return list;
        }
        private static string Read(SQLiteDataReader reader, int index)
        {
            // Returns an empty string for NULL, so report rows never carry null text, unlike
            // ProductService.ReadString.
            return reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
        }

        private static double ReadDouble(SQLiteDataReader reader, int index)
        {
            // Returns 0 for NULL.
            return reader.IsDBNull(index) ? 0 : reader.GetDouble(index);
        }
    }
}
