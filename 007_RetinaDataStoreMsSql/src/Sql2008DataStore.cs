/*
 * Represents a SQL Server data store. It builds connection strings either from separate parts or
 * from a name/value parameter collection, and creates the SqlConnection, SqlCommand and
 * SqlDataAdapter objects used against it. It supplies the tokens used to write SQL text: the @
 * parameter prefix, bracket quoting and the dot separator. It reports which data store features
 * are supported. The database name is kept as shared state: it is set from the connection string
 * or whenever a string is built, and Sql2008DataStoreBuilder, returned by GetBuilder, reads it.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Specialized;

namespace Retina.DataStore.MsSql {
    public class Sql2008DataStore : BaseDataStore {
        /// <summary>
        /// Set from the Initial Catalog of the string in the string constructor, and from the
        /// database argument in BuildConnectionString.
        /// </summary>
        internal string DatabaseName;

        public override IEntityPersister GetDefaultPersister() {
            return new Sql2008EntityPersister();
        }

        public Sql2008DataStore(string connectionString)
            : base(connectionString) {
            // SqlConnectionStringBuilder throws on a malformed string, so a bad connection string
            // fails here at construction.
            DatabaseName = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        }

        public Sql2008DataStore(NameValueCollection parameters)
            : base(parameters) {
        }

        public override string DecodeParameters(NameValueCollection parameters) {
            bool integrated = false;

            // Integrated security is used only when the value is "true" in any letter case, so
            // "True" enables it, while "yes" or a missing key falls back to a SQL login.
            if(parameters["Integrated"] != null && parameters["Integrated"].ToLower() == "true") {
                integrated = true;
            }

            // Keys missing from the collection arrive as null, and String.Format writes null as
            // nothing, so the matching key is emitted with no value.
            return BuildConnectionString(parameters["Server"],
                parameters["Database"], parameters["User"], parameters["Password"],
                parameters["Mirror"], integrated, parameters["Extra"]);
        }

        public override IDataStoreBuilder GetBuilder() {
            return new Sql2008DataStoreBuilder(this);
        }

        /// <summary>
        /// Uses integrated security, with no user, password, mirror or extra settings.
        /// </summary>
        public Sql2008DataStore(string server, string database)
            : this(server, database, null, null, null, true, null) {
        }

        /// <summary>
        /// Uses a SQL login, with no mirror or extra settings.
        /// </summary>
        public Sql2008DataStore(string server, string database, string user, string password)
            : this(server, database, user, password, null, false, null) {
        }

        /// <summary>
        /// With no explicit base call, this runs the base type's parameterless constructor and then
        /// stores the built string.
        /// </summary>
        public Sql2008DataStore(string server, string database, string user, string password, string mirror, bool integrated, string extra) {
            ConnectionString = BuildConnectionString(server, database,
                user, password, mirror, integrated, extra);
        }

        private string BuildConnectionString(string server, string database,
            string user, string password, string mirror, bool integrated, string extra) {
            StringBuilder sb = new StringBuilder();

            // Side effect: the builder's create and drop steps read DatabaseName.
            DatabaseName = database;

            if(integrated) {
                // Both forms turn on MultipleActiveResultSets, so several readers can be open on
                // one connection. For example, server "db1" and database "Shop" give "...data
                // source=db1;initial catalog=Shop;MultipleActiveResultSets=true".
                sb.AppendFormat("Integrated Security=SSPI;Persist Security Info=False;data source={0};initial catalog={1};MultipleActiveResultSets=true",
                    server, database);
            } else {
                sb.AppendFormat("data source={0};initial catalog={1};user id={2};password={3};MultipleActiveResultSets=true",
                    server, database, user, password);
            }

            // The Failover Partner key is added only when a mirror server is named.
            if(!string.IsNullOrEmpty(mirror)) {
                sb.AppendFormat(";Failover Partner={0}", mirror);
            }

            if(!string.IsNullOrEmpty(extra)) {
                // Adds the separator only when it is missing: "Connect Timeout=5" becomes
                // ";Connect Timeout=5", while ";Pooling=false" is appended as given.
                if(!extra.StartsWith(";")) {
                    sb.Append(";");
                }

                sb.Append(extra);
            }

            return sb.ToString();
        }

        public override string GetParameterPreffix() {
            return "@";
        }

        public override string GetObjectPreffix() {
            return "[";
        }

        public override string GetObjectSuffix() {
            return "]";
        }

        public override string GetObjectSeparator() {
            return ".";
        }

        public override string GetWilcard(BaseDataType dataType) {
            // Unicode string types get an N-prefixed literal. Every other type, including
            // non-string types, gets the plain '%'.
            if(dataType is StringDataType && ((StringDataType)dataType).IsUnicode) {
                return "N'%'";
            }

            return "'%'";
        }

        public override IDbConnection GetConnection() {
            // Returns a new, unopened connection on each call; the caller opens and disposes it.
            return new SqlConnection(ConnectionString);
        }

        /// <summary>
        /// The stored connection string is parsed and its initial catalog set, whatever key
        /// spelling or letter case the string uses.
        /// </summary>
        public override IDbConnection GetConnection(string database) {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConnectionString);
            // Only the copy is changed; the stored ConnectionString keeps its own catalog.
            builder.InitialCatalog = database;
            return new SqlConnection(builder.ConnectionString);
        }

        public override IDataAdapter GetDataAdapter(IDbCommand selectCommand) {
            // The cast throws if the command is not a SqlCommand, so commands passed in should
            // come from GetCommand.
            return new SqlDataAdapter((SqlCommand)selectCommand);
        }

        public override IDbCommand GetCommand(string commandText) {
            // The command has no connection or transaction yet; the caller attaches them.
            SqlCommand command = new SqlCommand();

            command.CommandText = commandText;
            // The timeout is read from ObjectContext.DefaultCommandTimeout each time a command is
            // created.
            command.CommandTimeout = ObjectContext.DefaultCommandTimeout;

            return command;
        }

        public override ExecutionOrder GetRowGuidExecutionOrder() {
            // Row GUIDs and timestamps are both reported as available after the insert. This
            // matches the newid() default that the builder puts on GUID identity columns.
            return ExecutionOrder.AfterInsert;
        }

        public override ExecutionOrder GetTimeStampExecutionOrder() {
            return ExecutionOrder.AfterInsert;
        }

        public override bool Supports(DataStoreFeature feature) {
            // Every listed feature except NativeGuid returns true; any feature not listed falls
            // through to false.
            switch(feature) {
                case DataStoreFeature.NamedParameters:
                    return true;
                case DataStoreFeature.Identity:
                    return true;
                case DataStoreFeature.NativeDateTime:
                    return true;
                case DataStoreFeature.Boolean:
                    return true;
                case DataStoreFeature.Transactions:
                    return true;
                case DataStoreFeature.PartialResultSet:
                    return true;
                case DataStoreFeature.DataReader:
                    return true;
                case DataStoreFeature.NativeGuid:
                    return false;
                case DataStoreFeature.BatchQueryExecution:
                    return true;
                // Generated keys and timestamps come back in output parameters.
                case DataStoreFeature.OutputParameters:
                    return true;
            }

            return false;
        }
    }
}
