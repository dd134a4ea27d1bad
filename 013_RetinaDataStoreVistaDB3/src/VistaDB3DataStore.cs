using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Globalization;
using VistaDB.Provider;

namespace Retina.DataStore.VistaDB3
{
	/// <summary>
	/// This DataStore is used to access data in a VistaDB3 database.
	/// </summary>
	public class VistaDB3DataStore : BaseDataStore
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="VistaDB3DataStore"/> class.
		/// </summary>
		public VistaDB3DataStore()
		{
		}

		/// <summary>
		/// Initializes a new instance from configuration parameters ("database" and "Password").
		/// </summary>
		/// <param name="parameters">The parameters.</param>
		public VistaDB3DataStore(NameValueCollection parameters)
			: base(parameters)
		{
		}
		#endregion

		#region Create Methods
		/// <summary>
		/// Gets the builder.
		/// </summary>
		/// <returns></returns>
		public override IDataStoreBuilder GetBuilder()
		{
			return new VistaDB3DataStoreBuilder(this);
		}
		#endregion

		#region Get Methods
		/// <summary>
		/// Gets the default persister.
		/// </summary>
		/// <returns></returns>
		public override IEntityPersister GetDefaultPersister()
		{
			return new VistaDB3EntityPersister();
		}

		/// <summary>
		/// Decodes the parameters. This method
		/// is used to convert a parameter namevaluepair
		/// collection into a recognizable database connection
		/// string.
		/// </summary>
		/// <param name="parameters">The parameters</param>
		/// <returns>The connection</returns>
		public override string DecodeParameters(NameValueCollection parameters)
		{
			// Only the "database" and "Password" entries are read, and key lookup in a
			// NameValueCollection ignores case. A missing "database" entry gives null, which
			// formats as an empty Data Source.
			return BuildConnectionString(parameters["database"], parameters["Password"]);
		}

		#region GetParameterPreffix
		/// <summary>
		/// Gets the parameter preffix.
		/// </summary>
		/// <returns></returns>
		public override string GetParameterPreffix()
		{
			return "@";
		}
		#endregion

		#region GetObjectPreffix
		/// <summary>
		/// Gets the object preffix.
		/// </summary>
		/// <returns></returns>
		public override string GetObjectPreffix()
		{
			return "[";
		}
		#endregion

		#region GetObjectSuffix
		/// <summary>
		/// Gets the object suffix.
		/// </summary>
		/// <returns></returns>
		public override string GetObjectSuffix()
		{
			return "]";
		}
		#endregion

		#region GetObjectSeparator
		/// <summary>
		/// Gets the object separator.
		/// </summary>
		/// <returns></returns>
		public override string GetObjectSeparator()
		{
			return ".";
		}
		#endregion

		/// <summary>
		/// Gets the wilcard.
		/// </summary>
		/// <param name="dataType">Type of the data.</param>
		/// <returns></returns>
		public override string GetWilcard(BaseDataType dataType)
		{
			// The same quoted '%' wildcard is returned for every data type.
			return "'%'";
		}
		#endregion

		#region Supports

		/// <summary>
		/// Supportses the specified feature.
		/// </summary>
		/// <param name="feature">The feature.</param>
		/// <returns></returns>
		public override bool Supports(DataStoreFeature feature)
		{
			switch (feature)
			{
				case DataStoreFeature.Paging:
					return true;
				case DataStoreFeature.Storage:
					return true;
				case DataStoreFeature.IdentityColumns:
					return true;
				case DataStoreFeature.IdentityValues:
					return true;
				// This is the only listed feature reported as false.
				case DataStoreFeature.GuidPrimaryKeys:
					return false;
				case DataStoreFeature.ForeignKeys:
					return true;
				case DataStoreFeature.DatabaseConstraints:
					return true;
				case DataStoreFeature.SpatialData:
					return true;
				// Timestamp columns are row versions that the database updates itself.
				case DataStoreFeature.AutoUpdateTimeStampColumns:
					return true;
			}

			// Features not listed above are reported as unsupported.
			return false;
		}
		#endregion

		#region Create methods

		/// <summary>
		/// Gets the connection.
		/// </summary>
		/// <returns></returns>
		public override IDbConnection GetConnection()
		{
			// Each call returns a new, unopened connection built from the current connection
			// string.
			return new VistaDBConnection(ConnectionString);
		}

		/// <summary>
		/// Gets a connection to another database file.
		/// </summary>
		/// <param name="database">The database file; none for a connection that only creates databases.</param>
		/// <returns></returns>
		public override IDbConnection GetConnection(string database)
		{
			return new VistaDBConnection(BuildConnectionString(database, null));
		}

		/// <summary>
		/// Gets the data adapter.
		/// </summary>
		/// <param name="selectCommand">The select command.</param>
		/// <returns></returns>
		public override IDataAdapter GetDataAdapter(IDbCommand selectCommand)
		{
			// The command must be a VistaDBCommand; any other IDbCommand makes this cast throw
			// InvalidCastException.
			return new VistaDBDataAdapter((VistaDBCommand)selectCommand);
		}

		/// <summary>
		/// Gets the command.
		/// </summary>
		/// <param name="commandText">The command text.</param>
		/// <returns></returns>
		public override IDbCommand GetCommand(string commandText)
		{
			VistaDBCommand command = new VistaDBCommand();
			command.CommandText = commandText;
			// Every command gets the shared default timeout from the context, and callers may
			// override it afterwards.
			command.CommandTimeout = ObjectContext.DefaultCommandTimeout;

			return command;
		}

		#endregion

		#region Helper methods

		/// <summary>
		/// Builds the connection string.
		/// </summary>
		/// <param name="DataSource">The data source.</param>
		/// <param name="OpenMode">The open mode.</param>
		/// <returns></returns>
		static private string BuildConnectionString(string DataSource, string OpenMode)
		{
			StringBuilder sb = new StringBuilder();
			// The data source is wrapped in single quotes. Invariant culture keeps the string the
			// same on every machine locale.
			sb.Append(string.Format(CultureInfo.InvariantCulture, "Data Source='{0}';", DataSource));
			// The Open Mode part is added only when a value was given, so a null or empty value
			// leaves just the Data Source part.
			if (!string.IsNullOrEmpty(OpenMode))
				sb.Append(string.Format(CultureInfo.InvariantCulture, "Open Mode='{0}'", OpenMode));

			return sb.ToString();
		}

		#endregion
	}
}
