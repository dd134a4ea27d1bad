// Stand-in for the SharpHsql client (System.Data.Hsql), which no registry here serves: the members
// Retina's SharpHsql provider (012) calls, over a SQLite file (see stubs/Sqlite), the database
// file <initial catalog>.data, with the HSQLDB SQL rewritten where SQLite lacks it.

using System.Data.Common;
using System.Text.RegularExpressions;
using Retina.Stubs.Sqlite;

namespace System.Data.Hsql
{
	public sealed class SharpHsqlConnection : StandInConnection
	{
		/// <summary>
		/// HSQLDB's SQL: CACHED tables, DROP TABLE ... IF EXISTS, IDENTITY(), SELECT LIMIT offset count,
		/// CURRENT_TIMESTAMP to the fraction of a second.
		/// </summary>
		private static readonly SqlDialect HsqlSql = new SqlDialect(null,
			@"CREATE CACHED TABLE", "CREATE TABLE",
			@"DROP TABLE (\S+) IF EXISTS", "DROP TABLE IF EXISTS $1",
			@"IDENTITY\(\)", "last_insert_rowid()",
			@"^\s*SELECT LIMIT (\d+) (\d+) (.*?);?\s*$", "SELECT $3 LIMIT $2 OFFSET $1",
			@"\bCURRENT_TIMESTAMP\b", "CURRENT_DATETIME()");

		public SharpHsqlConnection(string connectionString)
			: base(connectionString, Regex.Match(connectionString, @"initial catalog=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value + ".data")
		{
		}

		protected override SqlDialect Dialect
		{
			get { return HsqlSql; }
		}

		protected override DbCommand CreateDbCommand()
		{
			return new SharpHsqlCommand(null) { Connection = this };
		}
	}

	public sealed class SharpHsqlCommand : StandInCommand
	{
		public SharpHsqlCommand(string commandText)
		{
			CommandText = commandText;
		}

		protected override DbParameter CreateDbParameter()
		{
			return new SharpHsqlParameter();
		}
	}

	public sealed class SharpHsqlParameter : StandInParameter
	{
	}

	public sealed class SharpHsqlDataAdapter : DbDataAdapter
	{
		public SharpHsqlDataAdapter(SharpHsqlCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}
	}
}
