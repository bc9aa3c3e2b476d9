namespace AltaVo.Models
{
    /// <summary>
    /// Settlement account. Balance is the stored opening amount; CurrentBalance adds the money movement.
    /// </summary>
    public class Account
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public double Balance { get; set; }
        public double CurrentBalance { get; set; }
        public string Remark { get; set; }
        public int Index { get; set; }
    }
}
