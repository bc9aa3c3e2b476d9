/*
 * Declares five money document kinds, numbered 0 to 4 by order.
 */
namespace AltaVo.Models
{
    public enum MoneyDocKind { Receipt, Payment, Income, Expense, Transfer }
}
