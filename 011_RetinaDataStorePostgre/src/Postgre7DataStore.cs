using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using Npgsql;

namespace Retina.DataStore.Postgre
{
    /// <summary>
    /// DataStore implementation for Postgre 7.x Database
    /// </summary>
    public class Postgre7DataStore : BaseDataStore
    {
        /// <summary>
        /// SQL string concatenation operator, used to wrap the LIKE wildcards around the parameter
        /// inside the statement.
        /// </summary>
        private const String CONCAT = " || ";

        /// <summary>
        /// Set by BuildConnectionString, or read from a connection string given as it is. The
        /// builder uses it to create, drop and check for the database.
        /// </summary>
        internal String DatabaseName;

        /// <summary>
        /// Get Default IEntityStorage associated with this dataStore.
        /// </summary>
        /// <returns>Default IEntityStorage</returns>
        public override IEntityPersister GetDefaultPersister()
        {
            return new Postgre7EntityPersister();
        }

        /// <summary>
        /// Constructor - Postgre7DataStore
        /// </summary>
        /// <param name="connectionString">connectionstring for the Database</param>
        public Postgre7DataStore(String connectionString)
            : base(connectionString)
        {
            DatabaseName = new NpgsqlConnectionStringBuilder(connectionString).Database;
        }

        /// <summary>
        /// Constructor - Postgre7DataStore
        /// </summary>
        /// <param name="parameters">connection NameValueCollection</param>
        public Postgre7DataStore(NameValueCollection parameters)
            : base(parameters)
        {
        }

        public override string DecodeParameters(NameValueCollection parameters)
        {
            // A missing "Port" entry becomes -1. A non-numeric value makes Int32.Parse throw
            // FormatException.
            if (parameters["Port"] == null)
                return BuildConnectionString(parameters["Server"], parameters["Database"], parameters["User"], parameters["Password"], -1);
            else
                return BuildConnectionString(parameters["Server"], parameters["Database"], parameters["User"], parameters["Password"], Int32.Parse(parameters["Port"]));
        }


        /// <summary>
        /// Constructor - Postgre7DataStore
        /// </summary>
        /// <param name="server">DataBase Server Name/IP address</param>
        /// <param name="database">DataBase Name on Server</param>
        /// <param name="user">DataBase User Name for above username</param>
        /// <param name="password">DataBase Password for the user name above</param>
        /// <param name="port">DataBase Access Port to DataBase. -1 to specify default port</param>
        public Postgre7DataStore(String server, String database, String user, String password, Int32 port)
        {
            ConnectionString = BuildConnectionString(server, database, user, password, port);
        }

        private String BuildConnectionString(String server, String database, String user, String password, Int32 port)
        {
            // Side effect: records the name that GetConnection(String) later swaps out.
            DatabaseName = database;
            StringBuilder sb = new StringBuilder();
            // Values are inserted as they are, with no escaping, so none may contain ';'. A port
            // of -1 is PostgreSQL's default, 5432.
            sb.AppendFormat(
                "Server={0};Database={1};User ID={2};Password={3};Port={4};Encoding=UTF8;",
                server,
                database,
                user,
                password,
                port == -1 ? 5432 : port);
            return sb.ToString();
        }

        /// <summary>
        /// Get Builder for Building this DataStore.
        /// </summary>
        /// <returns>DataStore Builder</returns>
        public override IDataStoreBuilder GetBuilder()
        {
            return new Postgre7DataStoreBuilder(this);
        }

        public override String GetParameterPreffix()
        {
            return ":";
        }

        public override String GetObjectPreffix()
        {
            // Identifiers are quoted with double quotes, so PostgreSQL keeps their case.
            return "\"";
        }

        public override String GetObjectSuffix()
        {
            return "\"";
        }

        public override String GetObjectSeparator()
        {
            return ".";
        }

        public override String GetWilcard(BaseDataType dataType)
        {
            // A quoted SQL literal, so it can be concatenated directly with the parameter. It is
            // the same for every data type.
            return "'%'";
        }

        public override IDbConnection GetConnection()
        {
            return new NpgsqlConnection(ConnectionString);
        }

        public override IDbConnection GetConnection(String database)
        {
            // The stored connection string is parsed and its database set, whatever key spelling
            // or letter case the string uses.
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(ConnectionString);
            builder.Database = database;
            return new NpgsqlConnection(builder.ConnectionString);
        }

        public override IDataAdapter GetDataAdapter(IDbCommand selectCommand)
        {
            return new NpgsqlDataAdapter((NpgsqlCommand)selectCommand);
        }

        public override IDbCommand GetCommand(String commandText)
        {
            NpgsqlCommand command = new NpgsqlCommand();
            command.CommandText = commandText;
            command.CommandTimeout = ObjectContext.DefaultCommandTimeout;
            return command;
        }

        public override Boolean Supports(DataStoreFeature feature)
        {
            switch (feature)
            {
                case DataStoreFeature.RowGuid: return true;
                case DataStoreFeature.Identity: return true;
                case DataStoreFeature.Timestamp: return true;
                // Reported as unsupported; paging SQL is added by
                // Postgre7EntityPersister.PrepareCommandForPaging.
                case DataStoreFeature.ServerPaging: return false;
                case DataStoreFeature.BatchQueryExecution: return true;
                case DataStoreFeature.StoreTimestamp: return true;
                case DataStoreFeature.StoredProcedures: return true;
                default: return false;
            }
        }

        public override string GetComparisonSql(String field, String columnName, BaseDataType dataType, Object value, CriteriaOperator op, Int32 parameterIndex)
        {
            // For the pattern operators the wildcards are joined to the parameter inside SQL with
            // PostgreSQL's || , so the bound value needs no '%' of its own. Contains gives: field
            // LIKE ('%' || <param> || '%'). Every other operator falls through to the base.
            switch (op)
            {
                case CriteriaOperator.Contains:
                    return field + " LIKE (" + GetWilcard(dataType) + CONCAT + GetParameterText(columnName, parameterIndex) + CONCAT + GetWilcard(dataType) + ")";
                case CriteriaOperator.StartsWith:
                    return field + " LIKE (" + GetParameterText(columnName, parameterIndex) + CONCAT + GetWilcard(dataType) + ")";
                case CriteriaOperator.NotContains:
                    return "NOT (" + field + " LIKE (" + GetWilcard(dataType) + CONCAT + GetParameterText(columnName, parameterIndex) + CONCAT + GetWilcard(dataType) + "))";
                case CriteriaOperator.NotStartsWith:
                    return "NOT (" + field + " LIKE (" + GetParameterText(columnName, parameterIndex) + CONCAT + GetWilcard(dataType) + ")" + ")";
                case CriteriaOperator.EndsWith:
                    return field + " LIKE (" + GetWilcard(dataType) + CONCAT + GetParameterText(columnName, parameterIndex) + ")";
                case CriteriaOperator.NotEndsWith:
                    return "NOT (" + field + " LIKE (" + GetWilcard(dataType) + CONCAT + GetParameterText(columnName, parameterIndex) + "))";
            }
            return base.GetComparisonSql(field, columnName, dataType, value, op, parameterIndex);
        }
    }
}
