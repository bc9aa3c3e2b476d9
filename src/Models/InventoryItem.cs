namespace AltaVo.Models
{
    /// <summary>
    /// One product's stock line; CostPrice is the weighted average cost, Amount is cost × quantity.
    /// </summary>
    public class InventoryItem
    {
        public long ProductId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Spec { get; set; }
        public string Model { get; set; }
        public string Origin { get; set; }
        public string Barcode { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public double CostPrice { get; set; }
        public double Amount { get; set; }
        public string RowNo { get; set; }
    }
}
