/*
 * Runs one SQL statement or stored procedure through the DbProviderFactory it is given and returns
 * each result row as a dictionary from column name to value. Each call opens and disposes its own
 * connection and command. If anything fails, the rows are dropped, the message goes into errMsg
 * and to the log, and an empty list is returned. A caller can therefore tell a failure from an
 * empty result only by checking errMsg.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using log4net;

namespace SoldeVex.ERP.Data.Access
{
    /// <summary>
    /// Holds the name and value of one command parameter; a null Value is sent as DBNull.
    /// </summary>
    public class DBParameter
    {
        public DBParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class DbAccess
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private DbProviderFactory factory;
        private string connectionString;

        public DbAccess(DbProviderFactory _factory, string _connectionString)
        {
            factory = _factory;
            connectionString = _connectionString;
        }

        /// <summary>
        /// errMsg is written only when something throws, so a caller that wants to detect failure
        /// must start it empty.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteToDictionary(DBParameter[] inputParameters, ref DBParameter[] outputParameters, bool isStoredProcedure, string sql, ref string errMsg)
        {
            var list = new List<Dictionary<string, object>>();
            try
            {
                using (var connection = factory.CreateConnection())
                using (var command = factory.CreateCommand())
                {
                    connection.ConnectionString = connectionString;
                    command.Connection = connection;
                    command.CommandText = sql;
                    command.CommandType = isStoredProcedure ? CommandType.StoredProcedure : CommandType.Text;

                    // A null inputParameters throws here, inside the try, and is reported like any
                    // other failure.
                    foreach (var inputParameter in inputParameters)
                    {
                        var parameter = factory.CreateParameter();
                        parameter.ParameterName = inputParameter.Name;
                        parameter.Value = inputParameter.Value ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }

                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object>();
                            // Column names are the keys, so when two columns share a name the
                            // later column's value wins.
                            for (var i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.GetValue(i);
                            list.Add(row);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows already read before the failure are thrown away, so a partial result is
                // never returned.
                list.Clear();
                errMsg = ex.Message;
                var s = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException : ex.Message + "\n" + ex.StackTrace;
                Log.Error(s);
            }

            return list;
        }
    }
}
