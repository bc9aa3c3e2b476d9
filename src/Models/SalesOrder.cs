/*
 * Header model for every stock document kind, not only sales. Kind selects the display name, code
 * prefix and stock direction through the static lookups, and Items holds the detail lines. The
 * lookups fall back to the sale values for any kind they do not list. The predicates group related
 * kinds, such as the three kinds that HasNoParty reports as having no counterparty.
 */
using System;
using System.Collections.Generic;

namespace AltaVo.Models
{
    public class SalesOrder
    {
        /// <summary>
        /// Each document type name pairs with a code prefix. Some prefixes begin with others (for
        /// example "XST" starts with "XS"), so a simple starts-with test on a code cannot tell a
        /// sale from a sale return.
        /// </summary>
        public const string SaleDocType = "销售单";
        public const string SaleCodePrefix = "XS";
        public const string SaleReturnDocType = "销售退货单";
        public const string SaleReturnCodePrefix = "XST";
        public const string PurchaseDocType = "进货单";
        public const string PurchaseCodePrefix = "JH";
        public const string PurchaseReturnDocType = "进货退货单";
        public const string PurchaseReturnCodePrefix = "JHT";
        public const string StocktakingDocType = "盘点单";
        public const string StocktakingCodePrefix = "PD";
        public const string TransferDocType = "调拨单";
        public const string TransferCodePrefix = "DB";
        public const string OtherInDocType = "其它入库单";
        public const string OtherInCodePrefix = "QTRK";
        public const string OtherOutDocType = "其它出库单";
        public const string OtherOutCodePrefix = "QTCK";

        public SalesDocKind Kind { get; set; }
        public string DocTypeName => DocTypeOf(Kind);
        public string CodePrefixName => CodePrefixOf(Kind);

        /// <summary>库存加减方向：返回 1 表示库存增加；返回 -1 表示库存减少</summary>
        public static double InventorySignOf(SalesDocKind kind)
        {
            // Sale, purchase return and other-out give -1, meaning stock decreases. Every other
            // kind gives 1, including stocktaking and transfer, and so does any undefined enum
            // value.
            switch (kind)
            {
                case SalesDocKind.Sale:
                case SalesDocKind.PurchaseReturn:
                case SalesDocKind.OtherOut:
                    return -1;
                default:
                    return 1;
            }
        }

        public static string DocTypeOf(SalesDocKind kind)
        {
            // Sale has no case of its own; it comes from the default branch, which also catches
            // any unlisted or undefined Kind. The same layout repeats in CodePrefixOf.
            switch (kind)
            {
                case SalesDocKind.SaleReturn: return SaleReturnDocType;
                case SalesDocKind.Purchase: return PurchaseDocType;
                case SalesDocKind.PurchaseReturn: return PurchaseReturnDocType;
                case SalesDocKind.Stocktaking: return StocktakingDocType;
                case SalesDocKind.Transfer: return TransferDocType;
                case SalesDocKind.OtherIn: return OtherInDocType;
                case SalesDocKind.OtherOut: return OtherOutDocType;
                default: return SaleDocType;
            }
        }

        public static string CodePrefixOf(SalesDocKind kind)
        {
            switch (kind)
            {
                case SalesDocKind.SaleReturn: return SaleReturnCodePrefix;
                case SalesDocKind.Purchase: return PurchaseCodePrefix;
                case SalesDocKind.PurchaseReturn: return PurchaseReturnCodePrefix;
                case SalesDocKind.Stocktaking: return StocktakingCodePrefix;
                case SalesDocKind.Transfer: return TransferCodePrefix;
                case SalesDocKind.OtherIn: return OtherInCodePrefix;
                case SalesDocKind.OtherOut: return OtherOutCodePrefix;
                default: return SaleCodePrefix;
            }
        }

        public static bool IsPurchaseKind(SalesDocKind kind)
            => kind == SalesDocKind.Purchase || kind == SalesDocKind.PurchaseReturn;

        public static bool IsStocktakingKind(SalesDocKind kind) => kind == SalesDocKind.Stocktaking;

        public static bool IsTransferKind(SalesDocKind kind) => kind == SalesDocKind.Transfer;

        /// <summary>
        /// IsOtherKind covers both the inbound and outbound directions.
        /// </summary>
        public static bool IsOtherKind(SalesDocKind kind) => kind == SalesDocKind.OtherIn || kind == SalesDocKind.OtherOut;

        /// <summary>盘点 / 调拨 / 其它出入库 单据无往来单位</summary>
        public static bool HasNoParty(SalesDocKind kind)
            => IsStocktakingKind(kind) || IsTransferKind(kind) || IsOtherKind(kind);

        public long Id { get; set; }
        public string Code { get; set; }
        public string Date { get; set; }
        /// <summary>往来单位：销售/进货单据均可用（视 Kind 而定）</summary>
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        /// <summary>仓库（销售时为出库仓，进货时为入库仓）</summary>
        public long? WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        /// <summary>调拨目标仓（仅调拨）</summary>
        public long? ToWarehouseId { get; set; }
        public string ToWarehouseName { get; set; }
        public string Handler { get; set; }
        public string DeliveryAddress { get; set; }
        public long? AccountId { get; set; }
        public string AccountName { get; set; }
        public double PaidAmount { get; set; }
        public double Discount { get; set; }
        /// <summary>
        /// SettleAmount is recomputed on every read and rounded to 2 decimals. For example,
        /// TotalAmount 100.456 and Discount 10 give 90.456, which becomes 90.46. Discount here is
        /// an amount subtracted, not the per-item rate used on SalesOrderItem.
        /// </summary>
        public double SettleAmount => Math.Round(TotalAmount - Discount, 2);
        /// <summary>
        /// TotalQuantity and TotalAmount are plain settable values; this class does not sum Items
        /// into them.
        /// </summary>
        public double TotalQuantity { get; set; }
        public double TotalAmount { get; set; }
        public string Remark { get; set; }
        public bool IsTotal { get; set; }
        /// <summary>
        /// RowNo is a string here, unlike the int RowNo on SalesOrderItem.
        /// </summary>
        public string RowNo { get; set; }
        public List<SalesOrderItem> Items { get; set; } = new List<SalesOrderItem>();
    }
}
