/*
 * Warehouse record holding a name, location, remark and an integer Index.
 */
namespace AltaVo.Models
{
    public class Warehouse
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string Remark { get; set; }
        public int Index { get; set; }
    }
}
