// Stand-in for Microsoft's SQL Server Compact client (System.Data.SqlServerCe), which no registry
// here serves: the members Retina's SQL Server CE provider (004) calls, over a SQLite file (see
// stubs/Sqlite), with CE's T-SQL rewritten where SQLite lacks it.

using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Retina.Stubs.Sqlite;

namespace System.Data.SqlServerCe
{
	/// <summary>
	/// Makes a database file.
	/// </summary>
	public sealed class SqlCeEngine
	{
		private readonly string _connectionString;

		public SqlCeEngine(string connectionString)
		{
			_connectionString = connectionString;
		}

		public void CreateDatabase()
		{
			SqlCeConnection connection = new SqlCeConnection(_connectionString);
			if (File.Exists(connection.DataSource))
			{
				throw new IOException("The database file already exists: " + connection.DataSource);
			}
			connection.Open();
			connection.Close();
		}
	}

	public sealed class SqlCeConnection : StandInConnection
	{
		/// <summary>
		/// CE's T-SQL: primary keys added by ALTER TABLE, the INFORMATION_SCHEMA table list, @@DBTS.
		/// </summary>
		private static readonly SqlDialect CompactSql = new SqlDialect(SqlDialect.TransactSql,
			@"ALTER TABLE (\S+) ADD\s+CONSTRAINT (\S+) PRIMARY KEY\s*\(([^)]*)\)", "CREATE UNIQUE INDEX $2 ON $1 ($3)",
			@"Information_Schema\.Tables\.Table_Name", "name",
			@"from Information_Schema\.Tables", "from sqlite_master",
			@"@@DBTS", "DBTS()");

		public SqlCeConnection(string connectionString)
			: base(connectionString, Regex.Match(connectionString, @"Data Source\s*=\s*'?([^';]*)", RegexOptions.IgnoreCase).Groups[1].Value)
		{
		}

		protected override SqlDialect Dialect
		{
			get { return CompactSql; }
		}

		protected override DbCommand CreateDbCommand()
		{
			return new SqlCeCommand { Connection = this };
		}
	}

	public sealed class SqlCeCommand : StandInCommand
	{
		protected override DbParameter CreateDbParameter()
		{
			return new SqlCeParameter();
		}
	}

	public sealed class SqlCeParameter : StandInParameter
	{
		public SqlDbType SqlDbType { get; set; }
	}

	public sealed class SqlCeDataAdapter : DbDataAdapter
	{
		public SqlCeDataAdapter(SqlCeCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}
	}
}
