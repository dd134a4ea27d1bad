using System;
using System.Collections.Specialized;
using System.Data.Hsql;
using System.Data;
using System.Text;
using Retina;

namespace Retina.DataStore.SharpHsql {
	/// <summary>
	/// DataStore for SharpHsql/2.0 beta databases.
	/// </summary>
	public class SharpHsqlDataStore : BaseDataStore {

		/// <summary>
		/// Returns the default entity persister for this DataStore.
		/// </summary>
		/// <returns></returns>
		public override IEntityPersister GetDefaultPersister() {
			return new SharpHsqlEntityPersister();
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="connectionString">The connection string to be used.</param>
		public SharpHsqlDataStore(string connectionString) : base(connectionString) {}

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="parameters">Initialisation parameters.</param>
		public SharpHsqlDataStore(NameValueCollection parameters) : base(parameters) {}

		/// <summary>
		/// Decodes the parameters for this data store type, and returns the connection string.
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		public override string DecodeParameters(NameValueCollection parameters) {

			// A key missing from the collection reads as null, which AppendFormat writes as empty
			// text, so a missing Password yields "password=;".
			return BuildConnectionString(parameters["Database"], parameters["User"], parameters["Password"]);
		}
		
		/// <summary>
		/// Returns the DataStore Builder for this DataStore.
		/// </summary>
		/// <returns></returns>
		public override IDataStoreBuilder GetBuilder() {
			return new SharpHsqlDataStoreBuilder(this);
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="database">The database to create/use.</param>
		/// <param name="user">The user name.</param>
		/// <param name="password">The user password.</param>
		public SharpHsqlDataStore(string database, string user, string password) {
			ConnectionString = BuildConnectionString(database, user, password);
		}

		/// <summary>
		/// Builds the connection string.
		/// </summary>
		/// <param name="database"></param>
		/// <param name="user"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		private string BuildConnectionString(string database, string user, string password) {

			StringBuilder sb = new StringBuilder();
			// The builder derives the database file names from DatabaseFile by adding extensions,
			// so this assignment has to stay inside BuildConnectionString.
			DatabaseFile = database;
			// Values are inserted unquoted, e.g. database "shop", user "sa", password "pw" gives
			// "initial catalog=shop;user id=sa;password=pw;", so none of them may contain a
			// semicolon.
			sb.AppendFormat("initial catalog={0};user id={1};password={2};", database, user, password);
			return sb.ToString();
		}

		internal string DatabaseFile;

		/// <summary>
		/// Returns the parameter preffix used in parameterised queries.
		/// </summary>
		/// <returns></returns>
		public override string GetParameterPreffix() {
			return "@";
		}
		
		/// <summary>
		/// Returns the preffix used to encapsulate object names.
		/// </summary>
		/// <returns></returns>
		public override string GetObjectPreffix() {
			// Names are wrapped in double quotes on both sides, so a table Orders is written as
			// "Orders".
			return "\"";
		}

		/// <summary>
		/// Returns the suffix used to encapsulate object names.
		/// </summary>
		/// <returns></returns>
		public override string GetObjectSuffix() {
			return "\"";
		}
		
		/// <summary>
		/// Returns the separator used to qualify object names.
		/// </summary>
		/// <returns></returns>
		public override string GetObjectSeparator() {
			return ".";
		}
		
		/// <summary>
		/// Returns the wildcard character for specific data types.
		/// </summary>
		/// <returns></returns>
		public override string GetWilcard(BaseDataType dataType) {
			// Every data type gets the same "%" wildcard, and the dataType argument is ignored.
			return "%";
		}
		
		/// <summary>
		/// Returns a connection to the DataStore.
		/// </summary>
		/// <returns></returns>
		public override IDbConnection GetConnection() {
			return new SharpHsqlConnection(ConnectionString);
		}

		/// <summary>
		/// Returns a connection to a DataStore database.
		/// </summary>
		/// <param name="database">The database to connect to.</param>
		/// <returns></returns>
		public override IDbConnection GetConnection(string database) {
			return null;
		}
		
		/// <summary>
		/// Returns a data adapter suitable for this datastore.
		/// </summary>
		/// <returns></returns>
		public override IDataAdapter GetDataAdapter(IDbCommand selectCommand) {
			return new SharpHsqlDataAdapter((SharpHsqlCommand) selectCommand);
		}

		/// <summary>
		/// Returns a command suitable for this datastore.
		/// </summary>
		/// <returns></returns>
		public override IDbCommand GetCommand(string commandText) {
			return new SharpHsqlCommand(commandText);
		}

		/// <summary>
		/// Returns true if the feature is supported by this DataStore.
		/// </summary>
		/// <param name="feature"></param>
		/// <returns></returns>
		public override bool Supports(DataStoreFeature feature) {
			// Any feature not listed here, including members added to the enum later, reports as
			// unsupported.
			switch(feature) {
				case DataStoreFeature.SchemaCreation:
					return true;
				case DataStoreFeature.SchemaDeletion:
					return false;
				case DataStoreFeature.IdentityKeys:
					return true;
				case DataStoreFeature.RowGuidKeys:
					return true;
				case DataStoreFeature.KeyPaging:
					return true;
				case DataStoreFeature.OutputParameters:
					return true;
				// The persister appends SET @p = IDENTITY() and the timestamp SELECT to the INSERT.
				case DataStoreFeature.BatchQueryExecution:
					return true;
				case DataStoreFeature.SchemaGeneration:
					return true;
				default:
					return false;
			}
		}
		/// <summary>
		/// Returns the appropriate comparison SQL for the necessary DataStore.
		/// </summary>
		/// <returns></returns>
		public override string GetComparisonSql(string field, string columnName, BaseDataType dataType, object value, CriteriaOperator op, int parameterIndex) {

			switch(op) {
				case CriteriaOperator.Contains:
					// These operators build a literal instead of a parameter, so parameterIndex is
					// unused for them. A value O'Brien gives field LIKE ('%O''Brien%').
					return field + " LIKE ('" + GetWilcard(dataType) + EscapeLiteral(value) + GetWilcard(dataType) + "')";
				case CriteriaOperator.StartsWith:
					return field + " LIKE ('" + EscapeLiteral(value) + GetWilcard(dataType) + "')";
				case CriteriaOperator.NotContains:
					// The parentheses make NOT apply to the whole LIKE expression.
					return "NOT (" + field + " LIKE ('" + GetWilcard(dataType) + EscapeLiteral(value) + GetWilcard(dataType) + "'))";
				case CriteriaOperator.NotStartsWith:
					return "NOT (" + field + " LIKE ('" + EscapeLiteral(value) + GetWilcard(dataType) + "'))";
				case CriteriaOperator.EndsWith:
					return field + " LIKE ('" + GetWilcard(dataType) + EscapeLiteral(value) + "')";
				case CriteriaOperator.NotEndsWith:
					return "NOT (" + field + " LIKE ('" + GetWilcard(dataType) + EscapeLiteral(value) + "'))";
				default:
					return base.GetComparisonSql(field, columnName, dataType, value, op, parameterIndex);
			}
		}

		/// <summary>
		/// Escapes a value for use inside a quoted SQL literal.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static string EscapeLiteral(object value) {
			// Only single quotes are doubled, so a % or _ inside the value still acts as a
			// wildcard. A null value becomes an empty string.
			return Convert.ToString(value).Replace("'", "''");
		}
	}
}
