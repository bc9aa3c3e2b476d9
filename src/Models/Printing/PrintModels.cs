/*
 * Data shapes that hold the filled-in content of one printout. Header and totals are label/value
 * pairs, columns are keys with headings, and each detail row is a string dictionary.
 */
using System.Collections.Generic;

namespace AltaVo.Models.Printing
{
    public class PrintField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
    }

    public class PrintColumnData
    {
        public string Key { get; set; }
        public string Header { get; set; }
    }

    public class PrintData
    {
        public string DocKey { get; set; }
        public string Title { get; set; }
        public string Remark { get; set; }
        public List<PrintField> Header { get; set; } = new List<PrintField>();
        public List<PrintColumnData> Columns { get; set; } = new List<PrintColumnData>();
        /// <summary>
        /// Each row is a string-to-string dictionary, so every cell value is already text when it
        /// reaches printing.
        /// </summary>
        public List<Dictionary<string, string>> Rows { get; set; } = new List<Dictionary<string, string>>();
        public List<PrintField> Totals { get; set; } = new List<PrintField>();
        public List<PrintField> Footer { get; set; } = new List<PrintField>();
    }
}
