using System;
using System.Reflection;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using System.Data.OleDb;
using System.Data;

namespace Retina.DataStore.Access
{
	/// <summary>Provides access to a Microsoft Access database.</summary>
	/// <exclude/>
	public class AccessDataStore : BaseDataStore 
    {
        /// <summary>
        /// Set by BuildConnectionString. GetConnection(string) uses it to find the data source text
        /// to swap, and the builder uses it to find the file to delete or create.
        /// </summary>
        internal string DatabaseFile;

        /// <summary>Gets the default entity persister for the data store.</summary>
        /// <returns>An instance of an entity persister.</returns>
        public override IEntityPersister GetDefaultPersister()
        {
            return new AccessEntityPersister();
        }
        /// <summary>Initialize an instance of the <see cref="T:Retina.DataStore.Access.AccessDataStore" /> class with the specified connection string.</summary>
        /// <param name="connectionString">The connection string to the Microsoft Access database.</param>
		public AccessDataStore (string connectionString) : base(connectionString)
		{
		}
        /// <summary>Initialize an instance of the <see cref="T:Retina.DataStore.Access.AccessDataStore" /> class with the specified name value collection.</summary>
        /// <param name="parameters">The name value collection containing the configuration parameters to be used to construct a data store instance.</param>
        public AccessDataStore(NameValueCollection parameters)
            : base(parameters)
        {
        }
        /// <summary>Translates the name value collection into a connection string.</summary>
        /// <param name="parameters">The name value collection to be converted into a connection string.</param>
        /// <returns>Returns a connection string that the ADO data provider understands.</returns>
        public override string DecodeParameters(NameValueCollection parameters)
        {
            // Only a case-insensitive "true" turns creation on. A missing key or any other value
            // leaves it off: "True" or "TRUE" creates, but "yes" or "1" does not.
            bool create = false;
            if (parameters["Create"] != null && parameters["Create"].ToLower() == "true")
            {
                create = true;
            }

            // A missing key comes through as null, and AppendFormat writes it into the connection
            // string as empty text.
            return BuildConnectionString(parameters["Database"], parameters["User"], parameters["Password"], create);
        }
		/// <summary>Initialize an instance of the <see cref="T:Retina.DataStore.Access.AccessDataStore" /> class the specified database and credentials.</summary>
        /// <param name="databaseFile">Database file.</param>
        /// <param name="user">Username.</param>
        /// <param name="password">Password.</param>
		public AccessDataStore (string databaseFile, string user, string password) : this(databaseFile, user, password, false)
		{
		}
        /// <summary>Initialize an instance of the <see cref="T:Retina.DataStore.Access.AccessDataStore" /> class the specified database and credentials.</summary>
        /// <param name="databaseFile">Database file.</param>
        /// <param name="user">Username.</param>
        /// <param name="password">Password.</param>
        /// <param name="create">If true, creates a new Mdb if it is missing.</param>
        public AccessDataStore(string databaseFile, string user, string password, bool create)
        {
            // connect
            ConnectionString = BuildConnectionString(databaseFile, user, password, create);

        }
        private string BuildConnectionString(string databaseFile, string user, string password, bool create)
        {
            // This is assigned before anything else, so both constructor paths that build a
            // connection string record the file that GetConnection(string) later replaces.
            DatabaseFile = databaseFile;
            StringBuilder buffy = new StringBuilder();
            // GetConnection(string) searches for this exact lowercase "data source=" spelling, so
            // the two must change together.
            buffy.AppendFormat("Provider=Microsoft.Jet.OLEDB.4.0;data source={0};user id={1};password={2};",
                               databaseFile, user, password);

            // build connection string
            string connectionString = buffy.ToString();

            // check to see of the database file that was specified exists
            if (create && !File.Exists(databaseFile))
            {
                // ADOX is reached late-bound through its COM ProgID. Catalog.Create makes an empty
                // database at the data source named in the connection string. If the ProgID is not
                // registered, the type is null and CreateInstance throws.
                Object objADOX = Activator.CreateInstance(Type.GetTypeFromProgID("ADOX.Catalog"));
                objADOX.GetType().InvokeMember("Create", BindingFlags.InvokeMethod, null, objADOX,
                                               new object[] { connectionString });
            }
            // An existing file is never replaced here; creation happens only when requested and
            // the file is absent.
            return connectionString;
        }

        /// <summary>Gets an instance of <see cref="T:Retina.DataStore.Access.AccessDataStoreBuilder" /> for the datastore.</summary>
        public override IDataStoreBuilder GetBuilder()
		{
            return new AccessDataStoreBuilder(this);
		}
        /// <summary>Gets the parameter prefix used by the ADO library.</summary>
        /// <returns>The preffix.</returns>
        public override string GetParameterPreffix()
		{
            // Parameter names get "@", and identifiers are wrapped in brackets and joined with
            // ".", e.g. [Orders].[Id].
            return "@";
		}
		/// <summary>Gets the object preffix for SQL queries.</summary>
        /// <returns>The preffix.</returns>
        public override string GetObjectPreffix()
		{
			return "[";
		}
		/// <summary>Gets the object suffix for SQL queries.</summary>
        /// <returns>The suffix.</returns>
        public override string GetObjectSuffix()
		{
			return "]";
		}
		/// <summary>Gets the object separator for SQL queries.</summary>
        /// <returns>The separator.</returns>
        public override string GetObjectSeparator()
		{
			return ".";
		}
        /// <summary>Gets the wilcard for the specified data type.</summary>
        /// <param name="dataType">The data type.</param>
        /// <returns>The wilcard.</returns>
        public override string GetWilcard(BaseDataType dataType)
		{
			// The wildcard comes back already quoted, and it is the same for every data type.
			return "'%'";
		}
		/// <summary>Returns an ADO connection object.</summary>
		/// <returns>An ADO connection object.</returns>
		public override IDbConnection GetConnection ()
		{
			return new OleDbConnection(ConnectionString);
		}
        /// <summary>Gets the ADO connection for the specified database.</summary>
        /// <remarks>Note: in the case of Access, the string specified is the complete path and database name.</remarks>
        /// <param name="database">Database to make the connection to.</param>
        /// <returns>The ADO connection to the database. The connection is CLOSED.</returns>
        public override IDbConnection GetConnection(string database)
        {
            // Only the data source part is swapped; provider and credentials stay. If the search
            // text is not found, Replace returns the string unchanged and the connection still
            // points at the original file.
            if (DatabaseFile == null)
            {
                // Built from a raw connection string: set the data source key directly.
                OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder(ConnectionString);
                builder.DataSource = database;
                return new OleDbConnection(builder.ConnectionString);
            }
            return new OleDbConnection(ConnectionString.Replace(string.Format("data source={0}", DatabaseFile), string.Format("data source={0}", database)));
        }
        /// <summary>Returns an ADO data adapter for the specified select ADO command object.</summary>
        /// <param name="selectCommand">An instance of a class that implements IDbCommand.</param>
        /// <returns>An ADO data adapter object.</returns>
        public override IDataAdapter GetDataAdapter(IDbCommand selectCommand)
		{
			// The cast needs an OleDbCommand, as GetCommand builds. Any other IDbCommand throws
			// InvalidCastException.
			return new OleDbDataAdapter((OleDbCommand) selectCommand);
		}
		/// <summary>Returns an ADO command object for the specified query string.</summary>
		/// <param name="commandText">SQL string to create the command for.</param>
		/// <returns>An ADO command object.</returns>
		public override IDbCommand GetCommand (string commandText)
		{
            OleDbCommand result = new OleDbCommand();
            result.CommandText = commandText;
            // Every command gets the framework-wide default timeout.
            result.CommandTimeout = ObjectContext.DefaultCommandTimeout; 
            return result;
		}
		
        /// <summary>Determines whether the specified feature is supported by this data store.</summary>
        /// <param name="feature">A member of the <see cref="T:Retina.DataStoreFeature" /> enumeration.</param>
        /// <returns>true if the feature is suppported, otherwise false.</returns>
        public override bool Supports(DataStoreFeature feature)
        {
            // Features not listed here, including new enum members, fall to the default and report
            // false.
            switch (feature)
            {
                case DataStoreFeature.InferredPkSearchExpression:
                    return true;
                case DataStoreFeature.InFunction:
                    return false;
                case DataStoreFeature.StoredProcedures:
                    return false;
                case DataStoreFeature.SelectForUpdate:
                    return false;
                case DataStoreFeature.PagedSearch:
                    return true;
                case DataStoreFeature.FillFactor:
                    return false;
                default:
                    return false;
            }
        }
	}
}
