namespace Retina.DataStore.MsSql
{
    using System;
    using System.Text;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlServerCe;
    using System.Collections.Specialized;
    /// <summary>
    /// This class provides an implementation of an IDataStore backed by a Compact Sql Server database.
    /// </summary>
    /// <remarks>
    /// 	<para><b>Nullable Types</b> This datastore supports nullable types as defined in the CLS by Generics.
    /// Please note that support for Nullable types are only available for Microsoft SQL Server.</para>
    /// </remarks>
	public class CompactSqlDataStore : BaseDataStore
    {
        /// <summary>
        /// BuildConnectionString assigns this from the database argument. GetConnection(string)
        /// looks for it in the exact Data Source='...' form, and the builder's file checks pass it
        /// to File.Exists.
        /// </summary>
        internal string DatabaseFileName;

        /// <summary>
        /// Built from the finished connection string. The builder calls CreateDatabase on it, so
        /// the file gets the LCID and Encrypt/Password settings in force when the engine was made.
        /// </summary>
        internal SqlCeEngine SqlCompactEngine;


        /// <summary>
        /// Returns an instance of CompactSqlEntityPersister. This is used when no persister is explicitly specified.
        /// </summary>
        public override IEntityPersister GetDefaultPersister()
        {
            return new CompactSqlEntityPersister();
        }
        #region Constructors

        /// <summary>
        /// Constructor that takes a complete database connection string.
        /// </summary>
        public CompactSqlDataStore(string connectionString) : base(connectionString)
        {
            // The base constructor must have set ConnectionString before the engine is built from
            // it.
            this.SqlCompactEngine = new SqlCeEngine(this.ConnectionString);
        }
        /// <summary>
        /// This constructor takes a name/value pair collection of connection string values.
        /// The valid parameters follow:
        /// 	<para><b>Database</b>The name of the database to use. (Required)</para>
        /// 	<para><b>LCID</b> Locale Identifier Type is the LCID used to store and compare data. Defaults to 1033. (Optional)</para>
        /// 	<para><b>Password</b> The password required to access the SQL CE Database. (Optional)</para>
        /// </summary>
        /// <param name="parameters">A NameValueCollection that contains the name value pairs to connect to a database.</param>
        public CompactSqlDataStore(NameValueCollection parameters) : base(parameters)
        {
            this.SqlCompactEngine = new SqlCeEngine(this.ConnectionString);;
        }

        /// <summary>
        /// This function takes a NameValueCollection and returns the connection string portion from it. 
        /// </summary>
        public override string DecodeParameters(NameValueCollection parameters) 
        {
            return BuildConnectionString(parameters["Database"],
                parameters["LCID"],
                parameters["Password"]);
        }

        /// <summary>
        /// This function returns a builder object that can be used to build indexes, databases and tables.
        /// </summary>
        public override IDataStoreBuilder GetBuilder()
        {
            return new CompactSqlDataStoreBuilder(this);
        }
        /// <summary>
        /// Constructor that takes the parameters necessary to build a connection string. Other constructors are 
        /// available that do not require all or any of these parameters.
        /// </summary>
        /// <param name="database">The Compact Sql Server database to use. (Required)</param>
        /// <param name="lcid">Locale Identifier Type is the LCID to be used to store, compare and move string data. (Required)</param>
        public CompactSqlDataStore(string database, string lcid)
            : this(database, lcid, null)
        { }
        /// <summary>
        /// Constructor that takes all the parameters necessary to build a connection string. 
        /// </summary>
        /// <param name="database">The database to use. (Required)</param>
        /// <param name="lcid">Locale Identifier Type is the LCID to be used to store, compare and move string data. (Required)</param>
        /// <param name="password">The password required to access the SQL CE database.  This password is 
        /// only used to connect to the database specified in the database parameter.</param>
        public CompactSqlDataStore(string database, string lcid, string password)
        {
            // ConnectionString has to be assigned before the engine below reads it.
            this.ConnectionString = BuildConnectionString(database, lcid, password);
            this.SqlCompactEngine = new SqlCeEngine(this.ConnectionString);
        }
        
        #endregion

        #region Private helper methods

        /// <summary>
        /// This method builds a proprietary connection string to the Compact Sql Server database. 
        /// It takes the required parameters and utilizes other available default values for parameters 
        /// that are not required by the other constructors.
        /// 
        /// <para>The connection string that is built follows:</para>
        /// <para><b>"Data Source='{database}';LCID={lcid};Encrypt={encrypted};Password={Password};"</b></para>
        /// </summary>
        /// <param name="database">The the database to use. (Required)</param>
        /// <param name="lcid">Locale Identifier Type is the LCID to be used to store, compare and move string data.  (Required)</param>
        /// <param name="password">The password required to access the SQL CE database.  This password is 
        /// only used to connect to the database specified in the database parameter.</param>
        private string BuildConnectionString(string database, string lcid, string password)
        {
            StringBuilder connString = new StringBuilder();
            string passwordRequired = "FALSE";

            // Recording the raw name here lets GetConnection(string) and the builder's file checks
            // find the same database.
            DatabaseFileName = database;
            // A null or empty LCID falls back to 1033.
            if (string.IsNullOrEmpty(lcid))
            {
                lcid = "1033";
            }
            // A null or empty password gives Encrypt=FALSE and an empty Password entry. Any other
            // password gives Encrypt=TRUE. Example: ("data.sdf", null, "pw") gives "Data
            // Source='data.sdf';LCID=1033;Encrypt=TRUE;Password=pw;".
            if (string.IsNullOrEmpty(password))
            {
                password = string.Empty;
            }
            else
            {
                passwordRequired = "TRUE";
            }

            // Values are inserted as given. The single quotes around Data Source must stay in step
            // with the search pattern in GetConnection(string).
            connString.AppendFormat("Data Source='{0}';LCID={1};Encrypt={2};Password={3};",
                database, lcid, passwordRequired, password);
            return connString.ToString();
        }

        #endregion

        #region Abstract method overrides


        /// <summary>
        /// Generic method to return the character, or character combination
        /// that denotes a parameter identifier
        /// <para><b>SqlServer: "@", Oracle: ":", OleDb: "?"</b> </para>
        /// </summary>
        public override string GetParameterPreffix()
        {
            return "@";
        }

        /// <summary>
        /// Generic method to return the character, or character combination
        /// that denote the beginning of a database object name or column name.
        /// <para><b>SqlServer: "[", Oracle: "\"", OleDb: "[" </b> </para>
        /// </summary>
        public override string GetObjectPreffix() 
        {
            return "[";
        }

        /// <summary>
        /// Generic method to return the character, or character combination
        /// that denotes the end of a databaser object name or column name.
        /// <para><b>SqlServer: "]", Oracle: "\"", OleDb: "]" </b></para>
        /// </summary>
        public override string GetObjectSuffix() 
        {
            return "]";
        }

        /// <summary>
        /// Generic method to return the character, or character combination
        /// that denotes the separator of a fully qualified object name.
        /// <para><b>SqlServer: ".", Oracle: ".", OleDb: "." </b> </para>
        /// </summary>
        public override string GetObjectSeparator() 
        {
            return ".";
        }

        /// <summary>
        /// For a given datatype, returns a generic character, or character combination
        /// that denotes a wild card.
        /// </summary>
        public override string GetWilcard(BaseDataType dataType)
        {
            // Unicode string types get an N prefix, which makes the wildcard literal an nvarchar.
            if ((dataType is StringDataType)
                && ((StringDataType)dataType).IsUnicode) {
                return "N'%'";
            }
            return "'%'";
        }

        /// <summary>
        /// Generic method to return a new database connection for the database store.
        /// </summary>
        public override IDbConnection GetConnection()
        {
            return new SqlCeConnection(this.ConnectionString);
        }

        /// <summary>
        /// Generic method to return a new database connection for the database store to a specified database.
        /// </summary>
        /// <param name="database">The database you wish to connect to on the server.</param>
        public override IDbConnection GetConnection(string database)
        {
            // Only the Data Source segment is swapped, so LCID, Encrypt and Password carry over.
            // If the stored name is not found in that exact form, Replace changes nothing and the
            // connection still points at the original file.
            // A store made from a complete connection string has no stored name, so its Data
            // Source is set through a connection string builder instead.
            if (this.DatabaseFileName == null)
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = this.ConnectionString;
                builder["Data Source"] = database;
                return new SqlCeConnection(builder.ConnectionString);
            }
            return new SqlCeConnection(this.ConnectionString.Replace(
                String.Format("Data Source='{0}'", this.DatabaseFileName), 
                String.Format("Data Source='{0}'", database)));
        }

        /// <summary>
        /// Generic method to return a new data adapter for use with fetching
        /// a specified command against the database store.
        /// </summary>
        /// <param name="selectCommand">An IDbCommand containing a select SQL statement.</param>
        public override IDataAdapter GetDataAdapter(IDbCommand selectCommand)
        {
            // The command must be a SqlCeCommand, such as one from GetCommand. Any other
            // IDbCommand fails the cast with InvalidCastException.
            return new SqlCeDataAdapter((SqlCeCommand)selectCommand);
        }


        /// <summary>
        /// This method returns an instance of a command configured to use Microsoft SQL Server Compact
        /// </summary>
        public override IDbCommand GetCommand(string commandText)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = commandText;
            // A timeout of 0 means no time limit is applied to the command.
            command.CommandTimeout = 0;
            return command;
        }
        /// <summary>
        /// Checks to see if the current schema supports a specified feature.
        /// </summary>
        /// <param name="feature">The feature to check for support.</param>
        public override bool Supports(DataStoreFeature feature)
        {
            // Upsert and Insert report true while Update and Delete report false. Features not
            // listed fall to false.
            switch (feature)
            {
                case DataStoreFeature.Upsert:
                    return true;
                case DataStoreFeature.Insert:
                    return true;
                case DataStoreFeature.Update:
                    return false;
                case DataStoreFeature.Delete:
                    return false;
                case DataStoreFeature.Load:
                    return true;
                case DataStoreFeature.Fetch:
                    return true;
                case DataStoreFeature.Computed:
                    return false;
                case DataStoreFeature.Paging:
                    return true;
                // Timestamp columns are rowversions that CE updates itself.
                case DataStoreFeature.AutoUpdateTimeStampColumns:
                    return true;
                default:
                    return false;
            }
        }
        #endregion
	}
}
