// Stand-in for SQL Server, which can't be had here: a DbProviderFactory that hands connections,
// commands and parameters on to MariaDB through MySqlConnector. A command sends T-SQL's
// "EXEC name args" as "CALL name(args)" and all other SQL as it is.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Stubs
{
    /// <summary>
    /// Only connection, command and parameter are overridden, so CreateDataAdapter and the other
    /// factory methods give null, unlike SqlClientFactory.
    /// </summary>
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection() => new MySqlConnection();
        public override DbCommand CreateCommand() => new SqlServerStandInCommand();
        public override DbParameter CreateParameter() => new MySqlParameter();
    }

    public sealed class SqlServerStandInCommand : DbCommand
    {
        private static readonly Regex Exec = new Regex(@"^\s*EXEC(?:UTE)?\s+([\w.]+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly MySqlCommand command = new MySqlCommand();

        public override string CommandText
        {
            get => command.CommandText;
            set
            {
                var match = Exec.Match(value ?? string.Empty);
                command.CommandText = match.Success ? "CALL " + match.Groups[1].Value + "(" + match.Groups[2].Value + ")" : value;
            }
        }

        public override int CommandTimeout { get => command.CommandTimeout; set => command.CommandTimeout = value; }
        public override CommandType CommandType { get => command.CommandType; set => command.CommandType = value; }
        public override bool DesignTimeVisible { get => command.DesignTimeVisible; set => command.DesignTimeVisible = value; }
        public override UpdateRowSource UpdatedRowSource { get => command.UpdatedRowSource; set => command.UpdatedRowSource = value; }
        protected override DbConnection DbConnection { get => command.Connection; set => command.Connection = (MySqlConnection)value; }
        protected override DbParameterCollection DbParameterCollection => command.Parameters;
        protected override DbTransaction DbTransaction { get => command.Transaction; set => command.Transaction = (MySqlTransaction)value; }

        public override void Cancel() => command.Cancel();
        public override int ExecuteNonQuery() => command.ExecuteNonQuery();
        public override object ExecuteScalar() => command.ExecuteScalar();
        public override void Prepare() => command.Prepare();
        protected override DbParameter CreateDbParameter() => command.CreateParameter();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => command.ExecuteReader(behavior);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                command.Dispose();
            base.Dispose(disposing);
        }
    }
}
