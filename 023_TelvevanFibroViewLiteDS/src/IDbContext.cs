using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;
using System.Data;

namespace Telvevan.FibroViewLite.DS
{
    /// <summary>
    /// Interface d'un contexte de base de données.
    /// </summary>
    public interface IDbContext
    {
        /// <summary>
        /// Each repository is typed on its entity, so a new entity kind needs a new property here
        /// and in every implementation.
        /// </summary>
        IDapperRepository<Worklist> WorklistRepo { get; }
        IDapperRepository<Patient> PatientRepo { get; }
        IDapperRepository<Telvevan.Core.Institution> InstitutionRepo { get; }

        /// <summary>
        /// Définit les bornes d'une transaction.
        /// </summary>
        IDbTransaction BeginTransaction(IsolationLevel? il = null);
    }
}
