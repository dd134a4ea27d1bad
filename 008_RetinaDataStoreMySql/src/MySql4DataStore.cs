/*
 * Supplies the MySQL dialect for the data-store layer: connection strings, connections, commands
 * and adapters, identifier and parameter quoting, the features it reports, and LIKE-based
 * comparison SQL. Connection strings come from a full string, a parameter collection or separate
 * parts, and every path records the target database in DatabaseName. The builder and persister
 * this store returns use that field and the quoting helpers to create the database, the tables and
 * the SQL.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;

using Retina;
using MySql.Data.MySqlClient;

namespace Retina.DataStore.MySql
{
	public class MySql4DataStore : BaseDataStore
	{
		public override IEntityPersister GetDefaultPersister()
		{
			return new MySql4EntityPersister();
		}
		public MySql4DataStore(string connectionString) : base(connectionString)
		{
			// The connector's builder reads the database key in any spelling or case it accepts.
			// If no database is named, it yields an empty string.
			DatabaseName = new MySqlConnectionStringBuilder(connectionString).Database;
		}
		/// <summary>
		/// DatabaseName is not set here. DecodeParameters goes through BuildConnectionString, which
		/// sets it.
		/// </summary>
		public MySql4DataStore(NameValueCollection parameters) : base (parameters)
		{
		}

		/// <summary>
		/// A port of -1 means no port entry is written, so the connector's default port is used.
		/// </summary>
		public MySql4DataStore(string server, string database) : this(server, database, String.Empty, String.Empty, -1) {}
		public MySql4DataStore(string server, string database, string userID, string password) : this(server, database, userID, password, -1) {}
		/// <summary>
		/// BuildConnectionString also sets DatabaseName as a side effect.
		/// </summary>
		public MySql4DataStore(string server, string database, string userID, string password, int port)
		{
			ConnectionString = BuildConnectionString(server, database, userID, password, port);
		}

		/// <summary>
		/// Returns a MySql4DataStoreBuilder for creating or dropping tables.
		/// </summary>
		/// <returns>A MySql4DataStoreBuilder.</returns>
		public override IDataStoreBuilder GetBuilder()
		{
			return new MySql4DataStoreBuilder(this);
		}

		/// <summary>
		/// Builds a connection string to this data store based on the name-value pairs in the specified
		/// NameValueCollection.
		/// </summary>
		/// <param name="parameters">Name-value pairs that indicate how to access this datasource via this type of DataStore.</param>
		/// <returns>A connection string with which to access this datasource via this type of DataStore.</returns>
		public override string DecodeParameters(NameValueCollection parameters)
		{
			// A missing Port key falls back to the four-argument overload. A Port value that is
			// not a number makes int.Parse throw a FormatException.
			if (parameters["Port"] == null)
				return BuildConnectionString(parameters["Server"],
				                             parameters["Database"],
				                             parameters["User"],
				                             parameters["Password"]);
			else
				return BuildConnectionString(parameters["Server"],
				                             parameters["Database"],
				                             parameters["User"],
				                             parameters["Password"],
				                             int.Parse(parameters["Port"]));
		}

		/// <summary>
		/// Opens the connection itself, so callers must pass a closed one. The finally block closes
		/// it whether the statement succeeds or fails. Any failure is rethrown as a plain Exception
		/// that carries only the inner message.
		/// </summary>
		protected static void ExecuteDdl(string ddl, IDbConnection connection)
		{
			connection.Open();
			
			try
			{
				MySqlCommand cmd = new MySqlCommand(ddl);
				cmd.Connection = (MySqlConnection) connection;
				cmd.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				throw new Exception(String.Format("DataStore Failed Exception. [{0}]",
				                                  e.Message));
			}
			finally
			{
				connection.Close();
			}
		}
		
		public override string GetParameterPreffix()
		{
			// The MySQL connector takes ? as its named-parameter marker.
			return "?";
		}

		public override string GetObjectPreffix()
		{
			// Backticks quote identifiers in MySQL, so names that are reserved words or contain
			// spaces still parse.
			return "`";
		}

		public override string GetObjectSuffix()
		{
			return "`";
		}

		public override string GetObjectSeparator()
		{
			// Joins a database name to a table name, as in `db`.`table`.
			return ".";
		}

		public override string GetWilcard(BaseDataType dataType)
		{
			// MySQL's LIKE uses % as its multi-character wildcard for every data type, so dataType
			// is not consulted.
			return "%";
		}

		public override IDbConnection GetConnection()
		{
			// Each call returns a new, unopened connection. Opening and disposing it are up to the
			// caller.
			return new MySqlConnection(ConnectionString);
		}

		/// <summary>
		/// The stored connection string is parsed and its database set, whatever key spelling or
		/// letter case the string uses.
		/// </summary>
		public override IDbConnection GetConnection(string database)
		{
			MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(ConnectionString);
			builder.Database = database;
			return new MySqlConnection(builder.ConnectionString);
		}

		public override IDataAdapter GetDataAdapter(IDbCommand selectCommand)
		{
			MySqlDataAdapter adapter = new MySqlDataAdapter();
			// The cast throws InvalidCastException if the command did not come from GetCommand or
			// another MySqlCommand source.
			adapter.SelectCommand = (MySqlCommand)selectCommand;
			return adapter;
		}

		public override IDbCommand GetCommand(string commandText)
		{
			MySqlCommand command = new MySqlCommand();
			command.CommandText = commandText;
			// No connection is attached here. The caller must set one before executing.
			command.CommandTimeout = ObjectContext.DefaultCommandTimeout;
			return command;
		}

		private string BuildConnectionString(string server, string database, string userID, string password)
		{
			return BuildConnectionString(server, database, userID, password, -1);
		}

		private string BuildConnectionString(string server, string database, string userId, string password, int port)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			DatabaseName = database;
			// Example: server "db1", database "shop", user "" and port 3306 give "data
			// source=db1;database=shop;port=3306;".
			builder.AppendFormat("data source={0};database={1};", server, database);
			// User and password are written only when the user id differs from the empty string.
			if (userId != string.Empty)
				builder.AppendFormat("user id={0};password={1};", userId, password);
			if (port > 0)
				builder.AppendFormat("port={0};", port);
			return builder.ToString();
		}

		private static string GetDatabaseName(string connectionString)
		{
			try
			{
				int first = connectionString.IndexOf("database=") + 9;
				return connectionString.Substring(first, connectionString.IndexOf(";", first) - first);
			}
			catch
			{
				return string.Empty;
			}
		}

		private static string GetServer(string connectionString)
		{
			try
			{
				int first = connectionString.IndexOf("data source=") + 12;
				return connectionString.Substring(first, connectionString.IndexOf(";", first) - first);
			}
			catch
			{
				return string.Empty;
			}
		}
		private static string GetUser(string connectionString)
		{
			try
			{
				int first = connectionString.IndexOf("user id=") + 8;
				return connectionString.Substring(first, connectionString.IndexOf(";", first) - first);
			}
			catch
			{
				return string.Empty;
			}
		}

		private static string GetPassword(string connectionString)
		{
			try
			{
				int first = connectionString.IndexOf("password=") + 9;
				return connectionString.Substring(first, connectionString.IndexOf(";", first) - first);
			}
			catch(Exception e)
			{
				Console.WriteLine("GetPassword Exception [{0}]", e.Message);
				return string.Empty;
			}
		}

		public override bool Supports(DataStoreFeature feature)
		{
			// Any feature not listed falls to the default and is reported as unsupported.
			switch (feature)
			{
				case DataStoreFeature.ForeignKeys:
					return true;
				case DataStoreFeature.SearchConditions:
					return false;
				case DataStoreFeature.SharedMemory:
					return false;
				case DataStoreFeature.BulkRowUpdate:
					return false;
				case DataStoreFeature.Triggers:
					return true;
				case DataStoreFeature.Transactions:
					return true;
				case DataStoreFeature.Views:
					return true;
				case DataStoreFeature.StoredProcedures:
					return true;
				// The TIMESTAMP columns GetColumnTypeDdl makes are set by the server on insert and update.
				case DataStoreFeature.AutoUpdateTimeStampColumns:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Only the six LIKE-style operators are handled here. Every other operator goes to the
		/// base class.
		/// </summary>
		public override string GetComparisonSql(string field, string columnName, BaseDataType dataType, object value, CriteriaOperator op, int parameterIndex)
		{
			switch (op)
			{
			case CriteriaOperator.Contains:
				// The value is inlined as a literal rather than bound as a parameter, so it passes
				// through EscapeLiteral first. Example: Contains with a'b gives field LIKE
				// ('%a''b%').
				return field +  " LIKE ('" + GetWilcard(dataType) + EscapeLiteral(value.ToString()) + GetWilcard(dataType) + "')";
				
			case CriteriaOperator.StartsWith:
				return field +  " LIKE ('" + EscapeLiteral(value.ToString()) + GetWilcard(dataType) + "')";
				
			case CriteriaOperator.NotContains:
				return "NOT ("+ field +  " LIKE ('" + GetWilcard(dataType) + EscapeLiteral(value.ToString()) + GetWilcard(dataType) + "'))";

			case CriteriaOperator.EndsWith:
				return field +  " LIKE ('" + GetWilcard(dataType) + EscapeLiteral(value.ToString()) + "')";

			case CriteriaOperator.NotStartsWith:
				return "NOT ("+ field +  " LIKE ('" + EscapeLiteral(value.ToString()) + GetWilcard(dataType) + "'))";

			case CriteriaOperator.NotEndsWith:
				return "NOT ("+ field +  " LIKE ('" + GetWilcard(dataType) + EscapeLiteral(value.ToString()) + "'))";

			default:
				return base.GetComparisonSql(field, columnName, dataType, value, op, parameterIndex);
			}
		}

		/// <summary>
		/// Backslashes are doubled because MySQL string literals treat a backslash as an escape by
		/// default. Quotes are doubled to close no literal early. Example: O'K\ becomes O''K\\.
		/// Null stays null.
		/// </summary>
		internal static string EscapeLiteral(string text)
		{
			if (text == null)
				return null;
			return text.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Set by BuildConnectionString, or read from a connection string given as it is; used by
		/// the builder to create or drop the database.
		/// </summary>
		internal string DatabaseName;

	}
}
