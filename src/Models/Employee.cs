namespace AltaVo.Models
{
    /// <summary>
    /// Staff member, picked as the handler of a document.
    /// </summary>
    public class Employee
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public string Phone { get; set; }
        public string Remark { get; set; }
        public int Index { get; set; }
    }
}
