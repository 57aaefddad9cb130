/*
 * Merges two Excel workbooks by stacking their rows into one new workbook. MergeExcelFilesAsync
 * checks both paths and picks an output path, reads each file's "Sheet1" into a DataTable with row
 * 1 as the column names, appends the second table's rows under the first table's columns by
 * matching names, and writes the result as a new single-sheet workbook. Every cell value travels
 * as a display-text string. Reading and writing run inside Task.Run, so the blocking EPPlus work
 * happens off the calling thread.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OfficeOpenXml;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    public class ExcelMerger
    {
        /// <summary>
        /// 合并两个Excel文档
        /// </summary>
        /// <param name="filePath1">第一个Excel文件路径（基础文档）</param>
        /// <param name="filePath2">第二个Excel文件路径（要合并的文档）</param>
        /// <param name="outputFilePath">输出文件路径（可选，默认在第一个文件同目录）</param>
        /// <returns>合并后的文件路径</returns>
        public static async Task<string> MergeExcelFilesAsync(string filePath1, string filePath2, string outputFilePath = null)
        {
            // 检查文件是否存在
            if (!File.Exists(filePath1))
                throw new FileNotFoundException($"第一个文件不存在", filePath1);
            // Both files are checked before anything is read or written, so a missing second file
            // fails without producing output.
            if (!File.Exists(filePath2))
                throw new FileNotFoundException($"第二个文件不存在", filePath2);

            // 设置默认输出文件路径
            if (string.IsNullOrEmpty(outputFilePath))
            {
                // The default output sits next to the first file. Its name is the first file's
                // base name, a fixed tag and a yyyyMMddHHmmss timestamp, and it always ends in
                // .xlsx whatever the input extension is.
                string directory = Path.GetDirectoryName(filePath1);
                string fileName = $"{Path.GetFileNameWithoutExtension(filePath1)}_合并_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
                outputFilePath = Path.Combine(directory, fileName);
            }
                

            // 读取两个Excel文件数据
            DataTable dataTable1 = await ReadExcelToDataTableAsync(filePath1);
                // The two files are read one after the other, not in parallel.
                DataTable dataTable2 = await ReadExcelToDataTableAsync(filePath2);

                // 合并数据表
                DataTable mergedTable = MergeDataTables(dataTable1, dataTable2);

                // 创建输出Excel文件
                await WriteDataTableToExcelAsync(mergedTable, outputFilePath);

                // Returns the path actually written: the caller's path, or the generated one.
                return outputFilePath;
        
        }

        /// <summary>
        /// 读取Excel文件到DataTable
        /// </summary>
        private static async Task<DataTable> ReadExcelToDataTableAsync(string filePath)
        {
                return await Task.Run(() =>
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    ExcelPackage package = new ExcelPackage(fileInfo);
                    // Only the worksheet named "Sheet1" is read, and any other sheets are ignored.
                    ExcelWorksheet worksheet = package.Workbook.Worksheets["Sheet1"];

                    DataTable dataTable = new DataTable();

                    // 空工作表返回空表
                    if (worksheet.Dimension == null)
                        return dataTable;

                    // 获取列标题
                    int colCount = worksheet.Dimension.Columns;
                    // Headers come from row 1. A blank header cell gets a generated name built
                    // from its 1-based column number. Two identical header texts make Columns.Add
                    // throw, because DataTable column names must be unique.
                    for (int col = 1; col <= colCount; col++)
                    {
                        string columnName = worksheet.Cells[1, col].Text;
                        if (string.IsNullOrEmpty(columnName))
                            columnName = $"列{col}";
                        dataTable.Columns.Add(columnName);
                    }

                    // 读取数据行（从第2行开始）
                    int rowCount = worksheet.Dimension.Rows;
                    // Data starts at row 2. Each cell is stored as its formatted Text, so numbers
                    // and dates arrive as the strings Excel displays.
                    for (int row = 2; row <= rowCount; row++)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        for (int col = 1; col <= colCount; col++)
                        {
                            // col - 1 maps Excel's 1-based column to the DataRow's 0-based index.
                            dataRow[col - 1] = worksheet.Cells[row, col].Text;
                        }
                        dataTable.Rows.Add(dataRow);
                    }

                    return dataTable;
                });
            
        }

        /// <summary>
        /// 合并两个DataTable（支持纵向合并，sheet2 数据紧接 sheet1 末尾）
        /// </summary>
        private static DataTable MergeDataTables(DataTable table1, DataTable table2)
        {
            // 如果 table1 为空（没有列），返回 table2
            if (table1.Rows.Count == 0 && table1.Columns.Count == 0)
                return table2;

            // 确定合并的列
            DataTable mergedTable = table1.Clone();

            // 添加table1的数据
            foreach (DataRow row in table1.Rows)
            {
                // When table1 has no columns, table2 was already returned unchanged. Otherwise
                // mergedTable is a schema-only clone of table1, so the output keeps exactly
                // table1's columns, and ImportRow copies table1's values into it.
                mergedTable.ImportRow(row);
            }

            // 添加table2的数据（列名相同则对应填充）
            foreach (DataRow row in table2.Rows)
            {
                DataRow newRow = mergedTable.NewRow();
                foreach (DataColumn col in mergedTable.Columns)
                {
                    // Matching is by column name. For example, if table1 has A,B and table2 has
                    // B,C, each appended row gets B from table2, A stays empty and C is dropped.
                    if (table2.Columns.Contains(col.ColumnName))
                    {
                        newRow[col.ColumnName] = row[col.ColumnName];
                    }
                }
                // table2's rows go after all of table1's rows, keeping their original order.
                mergedTable.Rows.Add(newRow);
            }

            return mergedTable;
        }

        /// <summary>
        /// 将DataTable写入Excel文件
        /// </summary>
        private static async Task WriteDataTableToExcelAsync(DataTable dataTable, string filePath)
        {
            await Task.Run(() =>
            {
                // The workbook is built in memory with one fixed-name sheet and is only written to
                // disk by SaveAs at the end.
                ExcelPackage package = new ExcelPackage();
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("合并数据");

                // 写入列标题
                for (int col = 0; col < dataTable.Columns.Count; col++)
                {
                    // Headers go in row 1, with column index + 1 converting to Excel's 1-based
                    // columns.
                    worksheet.Cells[1, col + 1].Value = dataTable.Columns[col].ColumnName;
                }

                // 写入数据行
                for (int row = 0; row < dataTable.Rows.Count; row++)
                {
                    for (int col = 0; col < dataTable.Columns.Count; col++)
                    {
                        // Row index + 2 skips the header row. A missing value is DBNull, whose
                        // ToString gives an empty string, so unmatched columns appear as empty
                        // cells.
                        worksheet.Cells[row + 2, col + 1].Value = dataTable.Rows[row][col]?.ToString();
                    }
                }

                // 自动调整列宽
                worksheet.Cells[1, 1, dataTable.Rows.Count + 1, dataTable.Columns.Count].AutoFitColumns();

                // 保存文件
                package.SaveAs(new FileInfo(filePath));
            });
        }
    }
}
