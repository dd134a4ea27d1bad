using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Text;

using Retina.Utility;

namespace Retina.DataStore.MsSql
{
	/// <summary>
	/// SQL Server data store. Names are wrapped in square brackets, parameters take an "@" prefix,
	/// and connections, commands and adapters are SqlClient types.
	/// </summary>
	public class SqlDataStore: BaseDataStore
	{

		public override IEntityPersister GetDefaultPersister()
		{
			return new SqlEntityPersister();
		}

		#region Constructors


		public SqlDataStore(string connectionString) : base(connectionString) { DatabaseName = new SqlConnectionStringBuilder(connectionString).InitialCatalog; }
		public SqlDataStore(NameValueCollection parameters) : base(parameters) {}

		# endregion

		public override string DecodeParameters(System.Collections.Specialized.NameValueCollection parameters)
		{
			bool integrated = false;
			// Integrated security is used only when "Integrated" is present and equals "true" in
			// any letter case. A missing key or any other value gives SQL security with User and
			// Password.
			if( parameters["Integrated"] != null && parameters["Integrated"].ToLower() == "true" )
				integrated = true;

			return BuildConnectionString( parameters["Server"], parameters["Database"], 
					parameters["User"], parameters["Password"], integrated );
		}

		public override IDataStoreBuilder GetBuilder()
		{
			return new SqlDataStoreBuilder(this);
		}

		# region Constructors

		/// <summary>
		/// Construct a SqlServer data store using Integrated Security.
		/// </summary>
		/// <param name="server">SQL Server instance name.</param>
		/// <param name="database">SQL Server database name.</param>
		public SqlDataStore( string server, string database ) : this( server, database, null, null, true ) { }

		/// <summary>
		/// Construct a SqlServer data store using SQL Security
		/// </summary>
		/// <param name="server">SQL Server instance name.</param>
		/// <param name="database">SQL Server database name.</param>
		/// <param name="user">User name to connect with.</param>
		/// <param name="password">User password.</param>
		public SqlDataStore( string server, string database, string user, string password ) : this( server, database, user, password, false ) { }

		/// <summary>
		/// Construct a SqlServer data store using either Integrated Security or SQL Security.
		/// </summary>
		/// <param name="server">SQL Server instance name.</param>
		/// <param name="database">SQL Server database name.</param>
		/// <param name="user">User name to connect with.</param>
		/// <param name="password">User password.</param>
		/// <param name="integrated">Determines whether to use Integrated Security or SQL Security.</param>
		public SqlDataStore( string server, string database, string user, string password, bool integrated )
		{
			// BuildConnectionString also sets DatabaseName, which the builder relies on.
			base.ConnectionString = BuildConnectionString( server, database, user, password, integrated );
		}

		# endregion

		#region Connection string methods.

		/// <summary>
		/// Build the connection string.
		/// </summary>
		/// <param name="server">SQL Server instance name or IP Address.</param>
		/// <param name="database">Database to connect against.</param>
		/// <param name="user">User name.</param>
		/// <param name="password">User password.</param>
		/// <param name="integrated">Determines whether to use Integrated Security or SQL Security.</param>
		/// <returns>The connection string.</returns>
		private string BuildConnectionString( string server, string database, string user, string password, bool integrated )
		{
			StringBuilder sb = new StringBuilder();
			
			// DatabaseName matches the "initial catalog" value written below.
			DatabaseName = database;

			if( integrated )
			{
				// User and password are not written here, so the nulls passed by the two-argument
				// constructor have no effect.
				sb.AppendFormat( @"Integrated Security=SSPI;Persist Security Info=False;data source={0};initial catalog={1}", server, database );
			}
			else
			{
				// Values are inserted as given. For example server "db1", database "Shop", user
				// "app" and password "x" give "data source=db1;initial catalog=Shop;user
				// id=app;password=x;".
				sb.AppendFormat( @"data source={0};initial catalog={1};user id={2};password={3};", server, database, user, password );
			}

			return sb.ToString();
		}

		# endregion

		#region List of various text 

		/// <summary>
		/// Returns the SQL Server parameter prefix.
		/// </summary>
		/// <returns></returns>
		public override string GetParameterPreffix()
		{
			return "@";
		}

		public override string GetObjectPreffix()
		{
			return "[";
		}

		public override string GetObjectSuffix()
		{
			return "]";
		}

		public override string GetObjectSeparator()
		{
			return ".";
		}

		/// <summary>
		/// Unicode string types get an N-prefixed wildcard literal; every other type gets a plain
		/// '%'.
		/// </summary>
		public override string GetWilcard( BaseDataType dataType )
		{
			if( dataType is StringDataType && ((StringDataType)dataType).IsUnicode )
				return "N'%'";
			else
				return "'%'";
		}

		#endregion

		#region Get SqlServer specific connections

		public override IDbConnection GetConnection()
		{
			return new SqlConnection( base.ConnectionString );
		}

		public override IDbConnection GetConnection(string database)
		{
			// Switches catalog by parsing the stored connection string and setting its initial
			// catalog, whatever key spelling or letter case the string uses.
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder( base.ConnectionString );
			builder.InitialCatalog = database;
			return new SqlConnection( builder.ConnectionString );
		}

		public override IDataAdapter GetDataAdapter( IDbCommand selectCommand )
		{
			// The command must be a SqlCommand; any other IDbCommand throws InvalidCastException.
			return new SqlDataAdapter( (SqlCommand) selectCommand );
		}

		public override IDbCommand GetCommand( string commandText )
		{
			SqlCommand command = new SqlCommand();
			
			command.CommandText = commandText;
			// Every command starts with the framework-wide default timeout; callers that need
			// longer change CommandTimeout afterwards.
			command.CommandTimeout = ObjectContext.DefaultCommandTimeout;

			return command;
		}

		# endregion

		/// <summary>
		/// Abstract method the concrete DataStore should implement to indicate which DataStore features it supports
		/// </summary>
		/// <param name="feature">A DataStore feature</param>
		/// <returns>True if the feature is supported, false otherwise.</returns>
		public override bool Supports( DataStoreFeature feature )
		{
			switch( feature )
			{
				case DataStoreFeature.Query:
					return true;
				case DataStoreFeature.BatchQueryExecution:
					return true;
				// Generated keys and timestamps come back in output parameters, and timestamp
				// columns are rowversions that the server updates itself.
				case DataStoreFeature.OutputParameters:
					return true;
				case DataStoreFeature.AutoUpdateTimeStampColumns:
					return true;
				case DataStoreFeature.SingleResultQuery:
					return true;
				case DataStoreFeature.Paging:
					return true;
				case DataStoreFeature.LazyLoad:
					return true;
				case DataStoreFeature.CursorQuery:
					return true;
				case DataStoreFeature.ConstraintTransactions:
					return true;
				case DataStoreFeature.ManualTransactions:
					return true;
				// Any feature not listed is reported as unsupported.
				default:
					return false;
			}
		}

		/// <summary>
		/// Maps a data type to a column type by its base type name, giving nullable and plain
		/// variants the same type. Unknown names throw.
		/// </summary>
		private string GetColumnTypeDdl( BaseDataType storageType )
		{
			switch( storageType.BaseType.Name )
			{
				case "Boolean":
				case "NullableBoolean":
					return "bit";
		
				case "Int16":
				case "NullableInt16":
					return "smallint";

				// UInt16 reaches 65535, which needs an int column.
				case "UInt16":
				case "Int32":
				case "NullableInt32":
					return "int";

				// UInt32 reaches 4294967295, which needs a bigint column.
				case "UInt32":
				case "Int64":
				case "NullableInt64":
					return "bigint";

				// numeric(20) holds every UInt64 value, since 18446744073709551615 has 20 digits.
				case "UInt64":
					return "numeric(20)";

				case "Double":
				case "NullableDouble":
				case "Single":
				case "NullableSingle":
					return "float";

				case "String":
				case "NullableString":
					if( storageType is StringDataType && ((StringDataType)storageType).IsLongText )
						if( storageType is StringDataType && ((StringDataType)storageType).IsUnicode )
							return "ntext";
						else
							return "text";
										
					if( storageType is StringDataType && ((StringDataType)storageType).IsUnicode )
						return "nvarchar";
					else
						return "varchar";
				
				case "Guid":
					return "uniqueidentifier";
				
				case "DateTime":
				case "NullableDateTime":
					return "datetime";

				case "TimeSpan":
					return "bigint";

				case "Byte":
				case "NullableByte":
					return "tinyint";

				case "Char":
					return "char";

				case "Decimal":
				case "NullableDecimal":
					return "money";

				case "Byte[]":
					return "image";

				case "Timestamp":
					return "timestamp";

				default:
					throw new Exception( "Could not map " + storageType + " to a SQL type" );
			}
		}

		internal string DatabaseName;
	}
}
