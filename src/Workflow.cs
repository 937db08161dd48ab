/*
 * Reads the Name and Value settings stored for one company and module in the AppConfiguration
 * table, through DbAccess.
 */
using System.Collections.Generic;
using System.Linq;
using SoldeVex.ERP.Data.Access;
using SoldeVex.ERP.Data.Contract.Core.Workflow;

namespace SoldeVex.Core.AppConfiguration
{
    public class Workflow
    {
        private DbAccess dbaccess;

        public Workflow(DbAccess _dbaccess)
        {
            dbaccess = _dbaccess;
        }

        public List<DbConfiguration> LoadDbConfiguration(string companyId, string module)
        {
            var sql = "SELECT Name, Value FROM AppConfiguration WHERE CompanyId = @companyId AND Module = @module";

            DBParameter[] inputParameters = new DBParameter[] { new DBParameter("@companyId", companyId), new DBParameter("@module", module) };
            DBParameter[] outputParameters = new DBParameter[] { };
            var errMsg = string.Empty;
            var listdict = dbaccess.ExecuteToDictionary(inputParameters, ref outputParameters, false, sql, ref errMsg);

            // A failed query comes back from ExecuteToDictionary as an empty list, and errMsg is
            // not checked, so a failed read looks the same here as a company with no settings. The
            // as string cast turns a SQL NULL (DBNull) into null instead of throwing.
            return listdict
                   .Select(a => new DbConfiguration { name = a["Name"] as string, value = a["Value"] as string })
                   .ToList();
        }
    }
}
