namespace AltaVo.Models
{
    /// <summary>
    /// Income or expense item. Type holds 收入 or 支出.
    /// </summary>
    public class IncomeExpenseItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Remark { get; set; }
        public int Index { get; set; }
    }
}
