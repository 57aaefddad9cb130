using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;

namespace Telvevan.FSConnect.DataManagement.Contoller
{
    public interface IDataManagementDBContext
    {

        IDapperRepository<DataManagementview> DataMagementInfoRepo { get; }

    }
}
