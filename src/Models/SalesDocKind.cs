/*
 * Declares eight sales document kinds, numbered 0 to 7 by order.
 */
namespace AltaVo.Models
{
    public enum SalesDocKind { Sale, SaleReturn, Purchase, PurchaseReturn, Stocktaking, Transfer, OtherIn, OtherOut }
}
