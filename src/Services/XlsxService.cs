/*
 * Saves and loads single-sheet .xlsx files through MiniExcel while handling the header row itself.
 * Write turns the headers and each data row into dictionaries keyed by column index ("0", "1",
 * ...) and saves them with MiniExcel's own header output switched off. Read returns every row of
 * the first sheet, header included, as string arrays whose cells are converted by Text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MiniExcelLibs;

namespace AltaVo.Services
{
    /// <summary>
    /// Excel（.xlsx）读写，交给 MiniExcel：第 1 行是表头；数字写成数字、文字写成文字、null 写成空格子。
    /// </summary>
    public static class XlsxService
    {
        /// <summary>写一个工作表；rows 为空时只有表头（即导入模板）。已有同名文件会被覆盖。</summary>
        public static void Write(string path, string sheetName, string[] headers, IEnumerable<object[]> rows)
        {
            // The header row is written as the first data row, so an empty row list still gives it.
            var sheet = new List<Dictionary<string, object>> { ToRow(headers, headers) };
            foreach (object[] row in rows)
            {
                sheet.Add(ToRow(headers, row));
            }
            // printHeader is false because MiniExcel would otherwise print the index keys "0",
            // "1", ... as an extra row above the real headers.
            MiniExcel.SaveAs(path, sheet, printHeader: false, sheetName: sheetName,
                excelType: ExcelType.XLSX, overwriteFile: true);
        }

        /// <summary>读第一个工作表：rows[0] 是表头；每格按所在列放，空格子为 null。读不了时抛异常。</summary>
        public static List<string[]> Read(string path)
        {
            var result = new List<string[]>();
            foreach (IDictionary<string, object> row in MiniExcel.Query(path, useHeaderRow: false,
                excelType: ExcelType.XLSX).Cast<IDictionary<string, object>>())
            {
                result.Add(row.Values.Select(Text).ToArray());
            }
            return result;
        }

        /// <summary>格子的文字：数字按不变区域写（3.5），日期写成 yyyy-MM-dd（有时刻时带 HH:mm:ss），空格子为 null。</summary>
        private static string Text(object value)
        {
            if (value is DateTime date)
            {
                // A value at exactly midnight keeps only the date; any other time of day, such as
                // 14:30, also adds " 14:30:00".
                return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, object> ToRow(string[] headers, object[] values)
        {
            var row = new Dictionary<string, object>();
            for (int i = 0; i < headers.Length; i++)
            {
                // Exactly headers.Length cells are taken: extra values are ignored, and a values
                // array shorter than headers throws IndexOutOfRangeException.
                row[i.ToString(CultureInfo.InvariantCulture)] = values[i];
            }
            return row;
        }
    }
}
