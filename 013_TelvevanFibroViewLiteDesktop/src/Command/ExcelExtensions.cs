using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;

namespace Telvevan.FibroViewLite.Desktop.Command
{
    public static class ExcelExtensions
    {
        /// <summary>
        /// Reads the first worksheet of an .xlsx file into T, a list of rows (IEnumerable&lt;E&gt;):
        /// one E per non-empty row, each cell written to E's public property of the same name as
        /// its header cell when hasHeader (the template's first row), else to E's properties in
        /// column order. Empty cells leave the property unset.
        /// </summary>
        public static T ReadFromExcel<T>(this string filePath, bool hasHeader)
        {
            var rowType = typeof(T).IsGenericType ? typeof(T).GetGenericArguments()[0] : typeof(T).GetElementType();
            var rows = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(rowType));
            var properties = rowType.GetProperties().Where(p => p.CanWrite).ToArray();

            using (var package = new ExcelPackage(new FileInfo(filePath)))
            {
                var sheet = package.Workbook.Worksheets.FirstOrDefault();
                if (sheet?.Dimension == null)
                    return (T)rows;

                var columns = new Dictionary<int, System.Reflection.PropertyInfo>();
                for (int c = 1; c <= sheet.Dimension.End.Column; c++)
                {
                    var property = hasHeader
                        ? properties.FirstOrDefault(p => string.Equals(p.Name, sheet.Cells[1, c].Text?.Trim(), StringComparison.OrdinalIgnoreCase))
                        : (c <= properties.Length ? properties[c - 1] : null);
                    if (property != null)
                        columns[c] = property;
                }

                for (int r = hasHeader ? 2 : 1; r <= sheet.Dimension.End.Row; r++)
                {
                    if (columns.Keys.All(c => string.IsNullOrWhiteSpace(sheet.Cells[r, c].Text)))
                        continue;

                    var item = Activator.CreateInstance(rowType);
                    foreach (var column in columns)
                    {
                        var text = sheet.Cells[r, column.Key].Text;
                        if (string.IsNullOrWhiteSpace(text))
                            continue;
                        var type = Nullable.GetUnderlyingType(column.Value.PropertyType) ?? column.Value.PropertyType;
                        column.Value.SetValue(item, type == typeof(string) ? text.Trim() : Convert.ChangeType(text.Trim(), type));
                    }
                    rows.Add(item);
                }
            }
            return (T)rows;
        }
    }
}
