/*
 * Describes an Oracle 9 database to the data-store layer. It turns constructor arguments or a
 * name/value parameter collection into an OracleClient connection string. It also answers the
 * dialect questions that SQL generation asks, such as how parameters and object names are written
 * and which features are supported. BuildConnectionString is where the connection string is
 * assembled, and it also records DataSource and DatabaseName, which Oracle9DataStoreBuilder reads
 * to name the tablespace and qualify tables. Connections, commands and adapters are all
 * OracleClient types, so GetDataAdapter expects an OracleCommand such as the one GetCommand
 * returns.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.OracleClient;

namespace Retina.DataStore.Oracle
{
	/// <summary>
	/// An Oracle9DataStore is a DataStore model which maps to an Oracle 9 database.
	/// </summary>
	public class Oracle9DataStore : BaseDataStore
	{
		/// <summary>
		/// Oracle's string concatenation operator, used to join the '%' wildcard literal to a bound
		/// parameter inside LIKE patterns.
		/// </summary>
		private const string CONCAT = " || ";

		/// <summary>
		/// Set as a side effect of BuildConnectionString; DatabaseName is read by
		/// Oracle9DataStoreBuilder for the tablespace name and for qualifying table names.
		/// </summary>
		internal string DataSource;
		internal string DatabaseName;

		public override IEntityPersister GetDefaultPersister()
		{
			return new Oracle9EntityPersister();
		}

		/// <summary>
		/// Initializes the data store using integrated authentication.
		/// </summary>
		/// <param name="dataSource">The oracle data source to access.</param>
		public Oracle9DataStore(string dataSource)
			: this(dataSource, null, null, null, true)
		{
		}

		/// <summary>
		/// Initializes the data store with authentication options.
		/// </summary>
		/// <param name="dataSource">The oracle data source to access.</param>
		/// <param name="database">The default database to access.</param>
		/// <param name="user">The user to access the database.</param>
		/// <param name="password">The password to access the database.</param>
		public Oracle9DataStore(string dataSource, string database, string user, string password)
			: this(dataSource, database, user, password, false)
		{
		}

		/// <summary>
		/// Initializes the data store with integrated authentication options.
		/// </summary>
		/// <param name="dataSource">The oracle data source to access.</param>
		/// <param name="database">The default database to access.</param>
		/// <param name="integrated">Specifies that Windows NT integrated security is to be used.</param>
		public Oracle9DataStore(string dataSource, string database, string user, string password, bool integrated)
		{
			// With integrated set to true, BuildConnectionString ignores user and password
			// entirely.
			this.ConnectionString = BuildConnectionString(dataSource, database, user, password, integrated);
		}

		public Oracle9DataStore(NameValueCollection parameters)
			: base(parameters)
		{
		}

		/// <summary>
		/// Reads the keys DataSource, Database, User, Password and Integrated; missing keys come
		/// through as null and are formatted into the string as empty text.
		/// </summary>
		public override string DecodeParameters(NameValueCollection parameters)
		{
			bool isIntegrated = false;
			// Only the text "true" in any letter case turns on integrated security; a missing key
			// or any other value selects user and password authentication.
			if (parameters["Integrated"] != null && parameters["Integrated"].ToLower() == "true")
			{
				isIntegrated = true;
			}
			return BuildConnectionString(
				parameters["DataSource"],
				parameters["Database"],
				parameters["User"],
				parameters["Password"],
				isIntegrated);
		}

		/// <summary>
		/// Example: ("orcl", "app", "u", "p", false) gives "Data source=orcl;User
		/// Id=u;Password=p;". The database name goes into DatabaseName but is not written into the
		/// string.
		/// </summary>
		private string BuildConnectionString(string dataSource, string database, string user, string password, bool integrated)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			DataSource = dataSource;
			DatabaseName = database;

			if (integrated)
			{
				// The integrated form carries no user or password and sets Persist Security
				// Info=false.
				sb.AppendFormat("Data source={0};Integrated Security=yes;Persist Security Info=false;",
					dataSource);
			}
			else
			{
				sb.AppendFormat("Data source={0};User Id={1};Password={2};",
					dataSource, user, password);
			}
			return sb.ToString();
		}

		public override IDataStoreBuilder GetBuilder()
		{
			return new Oracle9DataStoreBuilder(this);
		}

		/// <summary>
		/// Oracle binds named parameters with a colon prefix, as in :Name2.
		/// </summary>
		public override string GetParameterPreffix()
		{
			return ":";
		}

		/// <summary>
		/// Object names are wrapped in double quotes, which in Oracle makes them case-sensitive.
		/// </summary>
		public override string GetObjectPreffix()
		{
			return "\"";
		}

		public override string GetObjectSuffix()
		{
			return "\"";
		}

		public override string GetObjectSeparator()
		{
			return ".";
		}

		/// <summary>
		/// The data type is ignored; the result is a quoted SQL literal so that it can be joined
		/// with || in GetComparisonSql.
		/// </summary>
		public override string GetWilcard(BaseDataType dataType)
		{
			return "'%'";
		}

		/// <summary>
		/// Statements are sent without any trailing terminator.
		/// </summary>
		public override string GetQuerySeparator()
		{
			return "";
		}

		public override IDbConnection GetConnection()
		{
			return new OracleConnection(this.ConnectionString);
		}

		public override IDbConnection GetConnection(string database)
		{
			return new OracleConnection(this.ConnectionString.Replace(string.Format("initial catalog={0}", DatabaseName), string.Format("initial catalog={0}", database)));
		}

		public override IDataAdapter GetDataAdapter(IDbCommand selectCommand)
		{
			return new OracleDataAdapter((OracleCommand)selectCommand);
		}

		/// <summary>
		/// Example: index 3 gives ":Parameter3".
		/// </summary>
		public override string GetParameterText(int parameterIndex)
		{
			return this.GetParameterPreffix() + "Parameter" + parameterIndex;
		}

		/// <summary>
		/// The index is appended straight to the name so that one column can be bound more than
		/// once in a statement; ("Name", 2) gives ":Name2".
		/// </summary>
		public override string GetParameterText(string parameterName, int parameterIndex)
		{
			return this.GetParameterPreffix() + parameterName + parameterIndex;
		}

		public override IDbCommand GetCommand(string commandText)
		{
			OracleCommand command = new OracleCommand();
			command.CommandText = commandText;
			// Every command takes its timeout from ObjectContext.DefaultCommandTimeout.
			command.CommandTimeout = ObjectContext.DefaultCommandTimeout;
			return command;
		}

		/// <summary>
		/// Features that are not listed fall to default and report unsupported, the same as those
		/// listed as false.
		/// </summary>
		public override bool Supports(DataStoreFeature feature)
		{
			switch (feature)
			{
				case DataStoreFeature.Paging:
					return true;
				case DataStoreFeature.StoredProcedures:
					return false;
				case DataStoreFeature.Views:
					return false;
				case DataStoreFeature.Schemas:
					return false;
				case DataStoreFeature.Transactions:
					return true;
				case DataStoreFeature.ActiveTransactions:
					return true;
				case DataStoreFeature.Streams:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// The pattern operators build the LIKE pattern inside SQL by concatenating wildcards with
		/// the bound parameter, so the value needs no '%' of its own. Example: Contains on column
		/// Name with index 2 gives field LIKE ('%' || :Name2 || '%'). Every other operator goes to
		/// the base implementation.
		/// </summary>
		public override string GetComparisonSql(string field, string columnName, BaseDataType dataType, object value, CriteriaOperator op, int parameterIndex)
		{
			switch (op)
			{
				case CriteriaOperator.Contains:
					return field + " LIKE (" + this.GetWilcard(dataType) + CONCAT + this.GetParameterText(columnName, parameterIndex) + 
						CONCAT + this.GetWilcard(dataType) + ")";
				case CriteriaOperator.StartsWith:
					return field + " LIKE (" + this.GetParameterText(columnName, parameterIndex) + CONCAT + this.GetWilcard(dataType) + ")";
				case CriteriaOperator.NotStartsWith:
					// The negated forms wrap the whole LIKE test in NOT (...).
					return "NOT (" + field + " LIKE (" + this.GetParameterText(columnName, parameterIndex) + CONCAT + this.GetWilcard(dataType) + "))";
				case CriteriaOperator.EndsWith:
					return field + " LIKE (" + this.GetWilcard(dataType) + CONCAT + 
						this.GetParameterText(columnName, parameterIndex) + ")";
				case CriteriaOperator.NotContains:
					return "NOT (" + field + " LIKE (" + this.GetWilcard(dataType) + CONCAT + 
						this.GetParameterText(columnName, parameterIndex) + CONCAT + this.GetWilcard(dataType) + "))";
				case CriteriaOperator.NotEndsWith:
					return "NOT (" + field + " LIKE (" + this.GetWilcard(dataType) + CONCAT + 
						this.GetParameterText(columnName, parameterIndex) + "))";
				default:
					return base.GetComparisonSql(field, columnName, dataType, value, op, parameterIndex);
			}
		}
	}
}
