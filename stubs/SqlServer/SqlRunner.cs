// Part of the SQL Server stand-in (see TdsServer.cs): runs the T-SQL of one connection on SQLite.
// The statements the Retina providers send are rewritten where SQLite lacks them; the rest runs as
// it is (SQLite reads [bracketed] names and @parameters itself).

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Retina.Stubs.SqlServer
{
	internal sealed class SqlRunner : IDisposable
	{
		private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		/// <summary>
		/// Rewrites of T-SQL into SQLite, in order.
		/// </summary>
		private static readonly KeyValuePair<Regex, string>[] Rewrites =
		{
			Rewrite(@"if exists \(select \* from dbo\.sysobjects where id = object_id\(N'(?:\[dbo\]\.)?\[?([^\]']+)\]?'\) and OBJECTPROPERTY\(id, N'IsUserTable'\) = 1\)\s*drop table \S+", ";DROP TABLE IF EXISTS [$1];"),
			Rewrite(@"ALTER TABLE (\S+) WITH NOCHECK ADD\s+CONSTRAINT (\S+) PRIMARY KEY CLUSTERED\s*\(([^)]*)\)", ";CREATE UNIQUE INDEX $2 ON $1 ($3);"),
			Rewrite(@"\s*ON \[PRIMARY\]", ""),
			Rewrite(@"\bsys\.objects\b", "(SELECT name, 'USER_TABLE' AS type_desc FROM sqlite_master WHERE type = 'table')"),
			Rewrite(@"\[dbo\]\.|\bdbo\.", ""),
			Rewrite(@"(?<![\w'])N'", "'"),
		};

		private readonly SqliteConnection _db;
		private SqliteTransaction _transaction;

		internal SqlRunner(string folder, string database)
		{
			// WAL lets the connections of other sessions read while one writes.
			_db = new SqliteConnection("Data Source=" + Path.Combine(folder, database + ".sqlite") + ";Version=3;Journal Mode=WAL;");
			_db.Open();
		}

		private static KeyValuePair<Regex, string> Rewrite(string pattern, string replacement)
		{
			return new KeyValuePair<Regex, string>(new Regex(pattern, Options), replacement);
		}

		public void Dispose()
		{
			_db.Dispose();
		}

		internal void Begin()
		{
			_transaction = _db.BeginTransaction();
		}

		internal void Commit()
		{
			_transaction.Commit();
			_transaction = null;
		}

		internal void Rollback()
		{
			_transaction.Rollback();
			_transaction = null;
		}

		internal List<SqlResult> Call(string procedure, List<RpcParameter> parameters, Dictionary<string, object> variables)
		{
			throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
		}

		/// <summary>
		/// Runs a batch, statement by statement, with the given parameters and variables.
		/// </summary>
		internal List<SqlResult> Execute(string sql, Dictionary<string, object> variables)
		{
			foreach (KeyValuePair<Regex, string> rewrite in Rewrites)
			{
				sql = rewrite.Key.Replace(sql, rewrite.Value);
			}
			List<SqlResult> results = new List<SqlResult>();
			foreach (string statement in Split(sql))
			{
				try
				{
					results.Add(Run(statement, variables));
				}
				catch (SqliteException ex)
				{
					throw new SqlError(ex.Message + " in: " + statement);
				}
			}
			return results;
		}

		/// <summary>
		/// Splits at the semicolons outside quotes and brackets.
		/// </summary>
		private static List<string> Split(string sql)
		{
			List<string> statements = new List<string>();
			StringBuilder current = new StringBuilder();
			char quote = '\0';
			foreach (char c in sql)
			{
				if (quote != '\0')
				{
					if (c == quote)
					{
						quote = '\0';
					}
				}
				else if (c == '\'' || c == '"')
				{
					quote = c;
				}
				else if (c == '[')
				{
					quote = ']';
				}
				else if (c == ';')
				{
					AddStatement(statements, current);
					continue;
				}
				current.Append(c);
			}
			AddStatement(statements, current);
			return statements;
		}

		private static void AddStatement(List<string> statements, StringBuilder current)
		{
			string statement = current.ToString().Trim();
			if (statement.Length > 0)
			{
				statements.Add(statement);
			}
			current.Length = 0;
		}

		private SqlResult Run(string statement, Dictionary<string, object> variables)
		{
			SqliteCommand command = Command(statement, variables);
			string verb = statement.Split(new[] { ' ', '\t', '\r', '\n', '(' }, 2)[0].ToUpperInvariant();
			SqlResult result = new SqlResult();
			if (verb == "SELECT" || verb == "WITH")
			{
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						object[] row = new object[reader.FieldCount];
						for (int i = 0; i < row.Length; i++)
						{
							row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
						}
						result.Rows.Add(row);
					}
					result.Columns = new TdsColumn[reader.FieldCount];
					for (int i = 0; i < reader.FieldCount; i++)
					{
						result.Columns[i] = Column(reader.GetName(i), reader.GetDataTypeName(i), result.Rows, i);
					}
				}
				result.RowCount = result.Rows.Count;
				result.Command = 0xC1;
				return result;
			}
			int count = command.ExecuteNonQuery();
			switch (verb)
			{
				case "INSERT": result.Command = 0xC3; result.RowCount = count; break;
				case "DELETE": result.Command = 0xC4; result.RowCount = count; break;
				case "UPDATE": result.Command = 0xC5; result.RowCount = count; break;
			}
			return result;
		}

		private SqliteCommand Command(string sql, Dictionary<string, object> variables)
		{
			SqliteCommand command = _db.CreateCommand();
			command.CommandText = sql;
			command.Transaction = _transaction;
			foreach (Match name in Regex.Matches(sql, @"@\w+"))
			{
				object value;
				if (!command.Parameters.Contains(name.Value) && variables.TryGetValue(name.Value, out value))
				{
					command.Parameters.Add(new SqliteParameter(name.Value, ToSqlite(value)));
				}
			}
			return command;
		}

		private static object ToSqlite(object value)
		{
			if (value == null) return DBNull.Value;
			if (value is bool) return (bool)value ? 1L : 0L;
			if (value is decimal) return (double)(decimal)value;
			if (value is DateTimeOffset) return ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture);
			if (value is TimeSpan) return ((TimeSpan)value).Ticks;
			return value;
		}

		/// <summary>
		/// The TDS type of a result column: from its declared SQL type, or else from the values it holds.
		/// </summary>
		private static TdsColumn Column(string name, string declared, List<object[]> rows, int index)
		{
			string type = Regex.Replace((declared ?? string.Empty).ToLowerInvariant(), @"\s*\(.*$", string.Empty).Trim();
			switch (type)
			{
				case "bit": return new TdsColumn(name, TdsType.BitN, 1);
				case "tinyint": return new TdsColumn(name, TdsType.IntN, 1);
				case "smallint": return new TdsColumn(name, TdsType.IntN, 2);
				case "int": return new TdsColumn(name, TdsType.IntN, 4);
				case "bigint": return new TdsColumn(name, TdsType.IntN, 8);
				case "float":
				case "real": return new TdsColumn(name, TdsType.FltN, 8);
				case "money":
				case "smallmoney": return new TdsColumn(name, TdsType.MoneyN, 8);
				case "datetime":
				case "smalldatetime": return new TdsColumn(name, TdsType.DateTimeN, 8);
				case "uniqueidentifier": return new TdsColumn(name, TdsType.Guid, 16);
				case "timestamp":
				case "rowversion": return new TdsColumn(name, TdsType.Binary, 8);
				case "image":
				case "varbinary":
				case "binary": return new TdsColumn(name, TdsType.VarBinary, TdsType.Max);
				case "char":
				case "nchar":
				case "varchar":
				case "nvarchar":
				case "text":
				case "ntext": return new TdsColumn(name, TdsType.NVarChar, TdsType.Max);
			}
			bool integers = true, fitInt = true, any = false;
			foreach (object[] row in rows)
			{
				object value = row[index];
				if (value == null) continue;
				any = true;
				if (value is double || value is float) return new TdsColumn(name, TdsType.FltN, 8);
				if (value is byte[]) return new TdsColumn(name, TdsType.VarBinary, TdsType.Max);
				if (value is DateTime) return new TdsColumn(name, TdsType.DateTimeN, 8);
				if (value is Guid) return new TdsColumn(name, TdsType.Guid, 16);
				if (value is bool) return new TdsColumn(name, TdsType.BitN, 1);
				if (!(value is long || value is int)) integers = false;
				else if (Convert.ToInt64(value) > int.MaxValue || Convert.ToInt64(value) < int.MinValue) fitInt = false;
			}
			if (any && integers)
			{
				return new TdsColumn(name, TdsType.IntN, fitInt ? 4 : 8);
			}
			return new TdsColumn(name, TdsType.NVarChar, TdsType.Max);
		}
	}
}
