/*
 * Declares seven trade report kinds, numbered 0 to 6 by order.
 */
namespace AltaVo.Models
{
    public enum TradeReportKind { Purchase, Sale, Profit, IncomeExpense, Receipt, StockSummary, StockDetail }
}
