/*
 * Counterparty record for customers and suppliers, distinguished by the Type string that the two
 * constants supply. It also carries contact details, an opening receivable and a current
 * receivable.
 */
namespace AltaVo.Models
{
    public class Unit
    {
        public const string TypeCustomer = "客户";
        public const string TypeSupplier = "供应商";

        public long Id { get; set; }
        /// <summary>往来类型：客户/供应商</summary>
        public string Type { get; set; }
        public string Name { get; set; }
        public string Contact { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Remark { get; set; }
        /// <summary>期初应收</summary>
        public double OpeningReceivable { get; set; }
        public double Receivable { get; set; }
        public int Index { get; set; }
    }
}
