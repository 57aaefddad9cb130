/*
 * Reads the worksheet at index 1 of an Excel workbook with EPPlus. It either prints every cell to
 * the console, or builds a DataTable that Json.NET serializes and then deserializes into the
 * requested type. ReadFromExcel therefore depends on T matching the JSON shape of a DataTable: an
 * array of objects keyed by column name, with string values.
 */
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using System;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;

namespace Telvevan.Core.Helper
{
    public static class EPPlusExcelHelper
    {
        public static void ReadXLS(string FilePath)
        {
            using (var package = new ExcelPackage(new FileInfo(FilePath)))
            {
                ExcelWorksheet workSheet = package.Workbook.Worksheets[1];

                // The end cell of Dimension bounds both loops, so rows and columns are walked from
                // 1 up to the last used cell.
                var colCount = workSheet.Dimension.End.Column;
                var rowCount = workSheet.Dimension.End.Row;
                for (int row = 1; row <= rowCount; row++)
                {
                    for (int col = 1; col <= colCount; col++)
                    {
                        Console.WriteLine(" Row:" + row + " column:" + col + " Value:" + workSheet.Cells[row, col].Value?.ToString().Trim());//get Column Value of row 
                    }
                }
            }
        }

        public static T ReadFromExcel<T>(string path, bool hasHeader = true)
        {
            using (ExcelPackage package = new ExcelPackage())
            {
                using (var stream = File.OpenRead(path))
                {
                    package.Load(stream);
                }
                if (package.Workbook.Worksheets.Count == 0)
                {
                    throw new InvalidOperationException("The Excel file does not contain any worksheets.");
                }
                var worksheet = package.Workbook.Worksheets[1];
                var tbl = new DataTable();
                for (int firstCol = 1; firstCol <= worksheet.Dimension.End.Column; firstCol++)
                {
                    var firstRowCell = worksheet.Cells[1, firstCol];
                    // With a header row, blank header cells add no column. Without one, columns
                    // are named "Column 1", "Column 2" and so on. Duplicate header texts make
                    // Columns.Add throw.
                    if (hasHeader && string.IsNullOrEmpty(firstRowCell.Text))
                    {
                        continue;
                    }
                    var header = string.Format("Column {0}", firstRowCell.Start.Column);
                    tbl.Columns.Add(hasHeader ? firstRowCell.Text : header);
                }
                var startRow = hasHeader ? 2 : 1;
                for (int rowNum = startRow; rowNum <= worksheet.Dimension.End.Row; rowNum++)
                {
                    var wsRow = worksheet.Cells[rowNum, 1, rowNum, tbl.Columns.Count];
                    DataRow row = tbl.Rows.Add();
                    foreach (var cell in wsRow)
                    {
                        // Cell.Text is the displayed text, so numbers and dates arrive as
                        // formatted strings.
                        row[cell.Start.Column - 1] = cell.Text;
                    }
                }

                // The JSON round trip maps column names onto T's members, for example a List of a
                // class whose properties match the headers.
                return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(tbl));
            }
        }
    }
}
