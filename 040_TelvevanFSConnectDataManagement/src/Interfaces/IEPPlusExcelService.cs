/*
 * Declares asynchronous Excel readers that return a whole-sheet DataTable, a DataTable limited to
 * the given fields, or a list of dynamic rows.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Telvevan.FSConnect.DataManagement.Grid.Data;

namespace Telvevan.FSConnect.DataManagement.Interfaces
{
    public interface IEPPlusExcelService
    {
        /// <summary>
        /// The caller chooses whether a header row is used and how many leading rows are skipped.
        /// </summary>
        Task<DataTable> ReadExcelToDataTableAsync(string filePath, string sheetName = null, bool hasHeader = true,
            int skipRows = 0);
        Task<DataTable> ReadExcelByFieldsAsync(string filePath, List<ChildItem> fields,
            string sheetName = null);
        Task<List<dynamic>> ReadExcelToDynamicListAsync(string filePath, string sheetName = null);
    }
}
