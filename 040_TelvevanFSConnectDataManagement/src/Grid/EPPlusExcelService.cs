/*
 * Loads Excel worksheets with EPPlus and turns them into DataTables or lists of dynamic objects.
 * ReadExcelToDataTableAsync reads every column and names columns from the header row.
 * ReadExcelByFieldsAsync reads only the columns named by a list of ChildItem.
 * ReadExcelToDynamicListAsync calls the first of these and turns each row into an ExpandoObject.
 * Each public read opens the file inside a using block on a Task.Run worker, so the package is
 * disposed before the task completes. GetWorksheet picks the sheet the same way for every path.
 * Every cell comes back as its trimmed display text, or DBNull when blank.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.FSConnect.DataManagement.Grid.Data;
using Telvevan.FSConnect.DataManagement.Interfaces;
using OfficeOpenXml;

namespace Telvevan.FSConnect.DataManagement.Grid
{
	public class EPPlusExcelService : IEPPlusExcelService
	{
		
		public EPPlusExcelService(string connectionString = null)
		{
			
		}

		/// <summary>
		/// 读取Excel文件到DataTable
		/// </summary>
		public async Task<DataTable> ReadExcelToDataTableAsync(string filePath, string sheetName = null, bool hasHeader = true, int skipRows = 0)
		{
			// Task.Run moves the blocking file and EPPlus work off the caller's thread. Exceptions
			// thrown inside, such as FileNotFoundException, surface when the task is awaited.
			return await Task.Run(() =>
			{
				if (!File.Exists(filePath))
					throw new FileNotFoundException($"Excel文件不存在: {filePath}");

				using (var package = new ExcelPackage(new FileInfo(filePath)))
				{
					var worksheet = GetWorksheet(package, sheetName);
					return ConvertWorksheetToDataTable(worksheet, hasHeader, skipRows);
				}
			});
		}
		/// <summary>
		/// A null or empty name selects the first sheet; First throws if the workbook has no
		/// sheets. Any other name is looked up by name first. Only if that fails is a numeric
		/// string used as a position checked against 0..Count-1, so "2" means the sheet named "2"
		/// whenever such a sheet exists.
		/// </summary>
		private ExcelWorksheet GetWorksheet(ExcelPackage package, string sheetName)
		{
			if (string.IsNullOrEmpty(sheetName))
				return package.Workbook.Worksheets.First();

			var worksheet = package.Workbook.Worksheets[sheetName];
			if (worksheet == null)
			{
				// 尝试按索引查找
				if (int.TryParse(sheetName, out int index) && index >= 0 && index < package.Workbook.Worksheets.Count)
				{
					worksheet = package.Workbook.Worksheets[index];
				}

				if (worksheet == null)
					throw new System.ArgumentException($"找不到工作表: {sheetName}");
			}

			return worksheet;
		}
		/// <summary>
		/// A sheet with no Dimension yields a table with no columns and no rows. Reading starts
		/// after the header and any skipped rows: with a header and skipRows 3, the first data row
		/// is sheet row 5.
		/// </summary>
		private DataTable ConvertWorksheetToDataTable(ExcelWorksheet worksheet, bool hasHeader, int skipRows)
		{
			var dataTable = new DataTable();

			// 获取工作表的维度
			var dimension = worksheet.Dimension;
			if (dimension == null)
				return dataTable;

			int startRow = hasHeader ? 2 : 1;
			startRow += skipRows;

			int totalRows = dimension.End.Row;
			int totalCols = dimension.End.Column;

			// 创建列
			if (hasHeader)
			{
				for (int col = 1; col <= totalCols; col++)
				{
					// A blank header falls back to "Column{col}". Repeated headers are renamed by
					// GetUniqueColumnName, so two "Name" headers become "Name" and "Name_1".
					var cellValue = worksheet.Cells[1, col].Text?.Trim();
					if (string.IsNullOrEmpty(cellValue))
						cellValue = $"Column{col}";

					var columnName = GetUniqueColumnName(dataTable, cellValue);
					dataTable.Columns.Add(columnName, typeof(object));
				}
			}
			else
			{
				for (int col = 1; col <= totalCols; col++)
				{
					dataTable.Columns.Add($"Column{col}", typeof(object));
				}
			}

			// 填充数据
			for (int row = startRow; row <= totalRows; row++)
			{
				var dataRow = dataTable.NewRow();
				// A row is kept only if at least one cell has text. Fully blank rows are dropped,
				// so table row positions need not match sheet row numbers.
				bool hasAnyData = false;

				for (int col = 1; col <= totalCols; col++)
				{
					var cell = worksheet.Cells[row, col];
					var value = GetCellValue(cell);

					if (value != null && value != System.DBNull.Value)
					{
						hasAnyData = true;
					}

					// Sheet columns start at 1 and DataRow indexes at 0, hence col - 1.
					dataRow[col - 1] = value ?? System.DBNull.Value;
				}

				// 只添加有数据的行
				if (hasAnyData)
				{
					dataTable.Rows.Add(dataRow);
				}
			}

			return dataTable;
		}

		/// <summary>
		/// Uses the formatted Text rather than the raw Value, so numbers and dates arrive as the
		/// strings shown in Excel. Blank or whitespace-only text and any exception both give
		/// DBNull.
		/// </summary>
		private object GetCellValue(ExcelRange cell)
		{
			try
			{
				var text = cell.Text?.Trim();
				if (string.IsNullOrEmpty(text))
					return System.DBNull.Value;
        
				return text;
			}
			catch
			{
				return System.DBNull.Value;
			}
		}
		
		
		
		/// <summary>
		/// 按指定字段读取Excel
		/// </summary>
		public async Task<DataTable> ReadExcelByFieldsAsync(string filePath, List<ChildItem> fields, string sheetName = null)
		{
			return await Task.Run(() =>
			{
				if (!File.Exists(filePath))
					throw new FileNotFoundException($"Excel文件不存在: {filePath}");

				using (var package = new ExcelPackage(new FileInfo(filePath)))
				{
					var worksheet = GetWorksheet(package, sheetName);

					// 创建包含指定字段的DataTable
					return ExtractFieldsFromWorksheet(worksheet, fields);
				}
			});
		}
		
		/// <summary>
		/// 从工作表提取指定字段数据
		/// </summary>
		private DataTable ExtractFieldsFromWorksheet(ExcelWorksheet worksheet, List<ChildItem> fields)
		{
			// Builds one column per field, in the order of the list, so dataRow[i] always belongs
			// to fields[i]. Row 1 is always skipped as a header. Unlike the full-sheet read, blank
			// rows are kept.
			var dataTable = new DataTable();

			// 添加列定义
			foreach (var field in fields)
			{
				var columnName = string.IsNullOrEmpty(field.FieldName) ?
					$"Field{field.Id}" : field.FieldName;

				var dataType = GetColumnType(field.Type.ToString());
				dataTable.Columns.Add(columnName, dataType);
			}

			// 获取数据范围
			ExcelAddressBase dimension = worksheet.Dimension;
			if (dimension == null)
				return dataTable;

			int totalRows = dimension.End.Row;

			// 从第2行开始读取数据（假设第1行是标题行）
			for (int row = 2; row <= totalRows; row++)
			{
				var dataRow = dataTable.NewRow();

				for (int i = 0; i < fields.Count; i++)
				{
					var field = fields[i];

					// 将列名转换为列索引
					int columnIndex = GetColumnIndex(field.Column);

					// A column reference that cannot be resolved, or that lies beyond the sheet's
					// last used column, leaves that field DBNull in every row.
					if (columnIndex > 0&& columnIndex<= dimension.End.Column)
					{
						var cell = worksheet.Cells[row,columnIndex];
						var value = GetCellValueForField(cell, field.Type.ToString());
						dataRow[i] =  value ?? System.DBNull.Value;
					}
					else
					{
						dataRow[i] = System.DBNull.Value;
					}
				}

				dataTable.Rows.Add(dataRow);
			}

			return dataTable;
		}

		/// <summary>
		/// 将列名转换为列索引
		/// </summary>
		private int GetColumnIndex(string columnReference)
		{
			// Letters are read as base 26 with A = 1: "C" gives 3, and "AB" gives 1*26 + 2 = 28. A
			// numeric string is taken as the index itself, so "5" gives 5. Anything else gives -1.
			if (string.IsNullOrEmpty(columnReference))
				return -1;

			// 如果传入的是字母列名（如 "B", "C"）
			if (char.IsLetter(columnReference[0]))
			{
				columnReference = columnReference.ToUpper();
				int result = 0;
				foreach (char c in columnReference)
				{
					result = result * 26 + (c - 'A' + 1);
				}

				return result;
			}
			// 如果传入的是数字列名
			else if (int.TryParse(columnReference, out int index))
			{
				return index;
			}

			return -1;
		}

		/// <summary>
		/// 根据字段类型获取列类型
		/// </summary>
		private System.Type GetColumnType(string fieldType)
		{
			// Every field column is created as string whatever fieldType holds, so numeric or date
			// fields still hold text.
			return typeof(string);
		}

		/// <summary>
		/// 根据字段类型获取单元格值
		/// </summary>
		private object GetCellValueForField(ExcelRange cell, string fieldType)
		{
			try
			{
				// A cell whose raw Value is null gives DBNull before its Text is read. Otherwise
				// the rule matches GetCellValue: trimmed text, with DBNull for blank text or any
				// exception.
				if (cell.Value == null)
					return System.DBNull.Value;

				var textValue = cell.Text?.Trim();

				if (string.IsNullOrEmpty(textValue))
					return System.DBNull.Value;
				return textValue;
			}
			catch
			{
				return System.DBNull.Value;
			}
		}

		/// <summary>
		/// 读取Excel到动态对象列表
		/// </summary>
		public async Task<List<dynamic>> ReadExcelToDynamicListAsync(string filePath, string sheetName = null)
		{
			var dataTable = await ReadExcelToDataTableAsync(filePath, sheetName);
			return ConvertDataTableToDynamicList(dataTable);
		}
		/// <summary>
		/// Copies each row into an ExpandoObject keyed by column name. DBNull values are copied
		/// unchanged, not turned into null.
		/// </summary>
		private List<dynamic> ConvertDataTableToDynamicList(DataTable dataTable)
		{
			var list = new List<dynamic>();

			foreach (DataRow row in dataTable.Rows)
			{
				var expando = new ExpandoObject() as IDictionary<string, object>;

				for (int i = 0; i < dataTable.Columns.Count; i++)
				{
					var columnName = dataTable.Columns[i].ColumnName;
					expando[columnName] = row[i];
				}

				list.Add(expando);
			}

			return list;
		}
		/// <summary>
		/// Tries suffixes 1, 2, … until a name is free: if "Name" and "Name_1" already exist, the
		/// result is "Name_2".
		/// </summary>
		private string GetUniqueColumnName(DataTable dataTable, string baseName)
		{
			if (!dataTable.Columns.Contains(baseName))
				return baseName;

			int suffix = 1;
			string newName;
			do
			{
				newName = $"{baseName}_{suffix}";
				suffix++;
			} while (dataTable.Columns.Contains(newName));

			return newName;
		}
	}

	public class ImportResult
	{
		public bool Success { get; set; }
		public string TableName { get; set; }
		public int InsertedRows { get; set; }
		public string Message { get; set; }
		public Exception Error { get; set; }
	}
}
