// Stand-in for the VistaDB 3 ADO.NET provider (VistaDB.Provider), which no registry here serves: the
// members Retina's VistaDB provider (013) calls, over a SQLite file (see stubs/Sqlite) named by the
// connection string's Data Source, with VistaDB's T-SQL rewritten where SQLite lacks it. A connection
// with no Data Source runs CREATE DATABASE 'file' on a database in memory.

using System.Data.Common;
using System.Text.RegularExpressions;
using Retina.Stubs.Sqlite;

namespace VistaDB.Provider
{
	public sealed class VistaDBConnection : StandInConnection
	{
		public VistaDBConnection(string connectionString)
			: base(connectionString, DataSourceOf(connectionString))
		{
		}

		private static string DataSourceOf(string connectionString)
		{
			string file = Regex.Match(connectionString, @"Data Source='([^']*)'", RegexOptions.IgnoreCase).Groups[1].Value;
			return file.Length == 0 ? ":memory:" : file;
		}

		protected override SqlDialect Dialect
		{
			get { return SqlDialect.TransactSql; }
		}

		protected override DbCommand CreateDbCommand()
		{
			return new VistaDBCommand { Connection = this };
		}
	}

	public sealed class VistaDBCommand : StandInCommand
	{
		protected override DbParameter CreateDbParameter()
		{
			return new StandInParameter();
		}
	}

	public sealed class VistaDBDataAdapter : DbDataAdapter
	{
		public VistaDBDataAdapter(VistaDBCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}
	}
}
