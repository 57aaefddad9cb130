/*
 * Gives callers a Dapper repository over DataManagementview records for data access.
 */
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;

namespace Telvevan.FSConnect.DataManagement.Controller
{
    public interface IDataManagementDBContext
    {

        IDapperRepository<DataManagementview> DataMagementInfoRepo { get; }

    }
}
