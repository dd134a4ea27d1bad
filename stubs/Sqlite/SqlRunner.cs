// Part of the stand-ins for SQL Server, SQL Server CE, SharpHsql and VistaDB (see stubs/SqlServer,
// stubs/SqlServerCe, stubs/Hsql, stubs/VistaDB): runs their SQL on SQLite, for one connection.
// Each dialect rewrites what SQLite lacks; the engine then runs the batch statement by statement,
// with what those databases have beyond SQLite: IDENTITY and timestamp (rowversion) columns,
// table variables and OUTPUT INTO (as RETURNING), variables set by SET and SELECT, SET ROWCOUNT,
// stored procedures, CREATE/DROP DATABASE. The rest runs as it is (SQLite reads [bracketed] and
// "quoted" names and @parameters itself).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Retina.Stubs.Sqlite
{
	/// <summary>
	/// The rewrites of one SQL dialect into SQLite, applied in order to a whole batch.
	/// </summary>
	public sealed class SqlDialect
	{
		private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		/// <summary>
		/// What T-SQL needs beyond SQLite: N'' strings, + in LIKE patterns, IDENTITY and ROWGUIDCOL
		/// columns, (max) lengths, SCOPE_IDENTITY() and @@IDENTITY, timestamp columns as rowversions.
		/// </summary>
		public static readonly SqlDialect TransactSql = new SqlDialect(null,
			@"(?<![\w'])N'", "'",
			@"\(max\)|\bFILESTREAM\b|\bROWGUIDCOL\b", "",
			@"DEFAULT \(0x\)", "DEFAULT (X'')",
			@"SCOPE_IDENTITY\(\)|@@IDENTITY", "last_insert_rowid()",
			@"(\[\w+\]\s+)timestamp\b", "$1rowversion",
			@"CAST\(CURRENT_TIMESTAMP as BINARY\(8\)\)", "DATETIME_BINARY()");

		private static readonly Regex Like = new Regex(@"LIKE \(([^()]*)\)", Options);
		private readonly List<KeyValuePair<Regex, string>> _rewrites = new List<KeyValuePair<Regex, string>>();

		/// <summary>
		/// A dialect of pattern and replacement pairs, applied before those of the dialect it extends.
		/// </summary>
		public SqlDialect(SqlDialect extends, params string[] patternsAndReplacements)
		{
			for (int i = 0; i < patternsAndReplacements.Length; i += 2)
			{
				_rewrites.Add(new KeyValuePair<Regex, string>(new Regex(patternsAndReplacements[i], Options), patternsAndReplacements[i + 1]));
			}
			if (extends != null)
			{
				_rewrites.AddRange(extends._rewrites);
			}
		}

		internal string Rewrite(string sql)
		{
			foreach (KeyValuePair<Regex, string> rewrite in _rewrites)
			{
				sql = rewrite.Key.Replace(sql, rewrite.Value);
			}
			return Like.Replace(sql, m => "LIKE (" + m.Groups[1].Value.Replace(" + ", " || ") + ")");
		}
	}

	/// <summary>
	/// One result of a statement: rows with their column names and declared types, or only a count of
	/// rows affected (-1 for none), with the command it came from (0xC1 SELECT, 0xC3 INSERT, 0xC4 DELETE,
	/// 0xC5 UPDATE, as TDS numbers them).
	/// </summary>
	public sealed class SqlResult
	{
		public string[] Names;
		public string[] Types;
		public List<object[]> Rows = new List<object[]>();
		public int RowCount = -1;
		public ushort Command;
	}

	/// <summary>
	/// An error of the database, with its number.
	/// </summary>
	public sealed class SqlError : Exception
	{
		public readonly int Number;

		public SqlError(string message) : this(50000, message)
		{
		}

		public SqlError(int number, string message) : base(message)
		{
			Number = number;
		}
	}

	/// <summary>
	/// Runs the SQL of one connection on its SQLite database file.
	/// </summary>
	public sealed class SqlRunner : IDisposable
	{
		private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		private static readonly Regex TableVariable = new Regex(@"DECLARE\s+(@\w+)\s+TABLE\s*\(", Options);
		private static readonly Regex Identity = new Regex(@"((?:\[\w+\])|(?:""\w+""))\s+\w+(?:\s*\(\d+\))?(?:\s+NOT NULL)?\s+IDENTITY(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT NULL)?", Options);
		private static readonly Regex InlineKey = new Regex(@",\s*CONSTRAINT\s+\S+\s+PRIMARY KEY\s*\([^)]*\)", Options);
		private static readonly Regex RowVersion = new Regex(@"(\[\w+\])\s+rowversion\b", Options);
		private static readonly Regex OutputInto = new Regex(@"^((?:INSERT INTO \S+\s*\([^)]*\))|(?:UPDATE .*?))\s+OUTPUT\s+(.*?)\s+INTO\s+(\[tv_\w+\])\s*((?:VALUES|WHERE).*)$", Options);
		private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+).*?\bAS\b(.*)$", Options);
		private static readonly Regex Assignment = new Regex(@"^\s*(@\w+)\s*=\s*(.*)$", Options);

		private readonly SqliteConnection _db;
		private readonly string _folder;
		private readonly SqlDialect _dialect;
		private SqliteTransaction _transaction;
		private int _rowCount;

		static SqlRunner()
		{
			SqliteFunction.RegisterFunction(typeof(NewIdFunction));
			SqliteFunction.RegisterFunction(typeof(RowVersionFunction));
			SqliteFunction.RegisterFunction(typeof(DateTimeBinaryFunction));
			SqliteFunction.RegisterFunction(typeof(DbCountFunction));
			SqliteFunction.RegisterFunction(typeof(DbtsFunction));
			SqliteFunction.RegisterFunction(typeof(CurrentDateTimeFunction));
		}

		/// <summary>
		/// Opens (and makes, if new) the database file; other databases CREATE DATABASE names go beside it.
		/// </summary>
		public SqlRunner(string file, SqlDialect dialect)
		{
			_folder = Path.GetDirectoryName(Path.GetFullPath(file));
			_dialect = dialect;
			DbCountFunction.Folder = _folder;
			// WAL lets the connections of other sessions read while one writes.
			_db = new SqliteConnection("Data Source=" + file + ";Version=3;Journal Mode=WAL;");
			_db.Open();
		}

		public void Dispose()
		{
			_db.Dispose();
		}

		public bool InTransaction
		{
			get { return _transaction != null; }
		}

		public void Begin()
		{
			_transaction = _db.BeginTransaction();
		}

		public void Commit()
		{
			_transaction.Commit();
			_transaction = null;
		}

		public void Rollback()
		{
			_transaction.Rollback();
			_transaction = null;
		}

		/// <summary>
		/// Runs a stored procedure that CREATE PROCEDURE stored, with the call's parameters as its variables.
		/// </summary>
		public List<SqlResult> Call(string procedure, Dictionary<string, object> variables)
		{
			object body = null;
			if (Query(Command("SELECT name FROM sqlite_master WHERE name = '__procedures'", variables)).Rows.Count > 0)
			{
				variables["@__name"] = Unbracket(procedure);
				body = Evaluate("body FROM __procedures WHERE name = @__name", variables);
			}
			if (body == null)
			{
				throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
			}
			return Execute((string)body, variables);
		}

		/// <summary>
		/// Runs a batch, statement by statement, with the given parameters; variables the batch sets are
		/// left in the dictionary, where output parameters are read.
		/// </summary>
		public List<SqlResult> Execute(string sql, Dictionary<string, object> variables)
		{
			// CREATE PROCEDURE is a batch of its own: the body is kept, to run when the procedure is called.
			Match procedure = CreateProcedure.Match(sql);
			if (procedure.Success)
			{
				Command("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY, body TEXT)", variables).ExecuteNonQuery();
				variables["@__name"] = Unbracket(procedure.Groups[1].Value);
				variables["@__body"] = procedure.Groups[2].Value;
				Command("INSERT OR REPLACE INTO __procedures VALUES (@__name, @__body)", variables).ExecuteNonQuery();
				return new List<SqlResult>();
			}
			sql = DeclareTableVariables(_dialect.Rewrite(sql));
			List<SqlResult> results = new List<SqlResult>();
			_rowCount = 0;
			foreach (string statement in Split(sql))
			{
				try
				{
					SqlResult result = Run(statement, variables);
					if (result != null)
					{
						results.Add(result);
					}
				}
				catch (SqliteException ex)
				{
					throw new SqlError(ex.Message + " in: " + statement);
				}
			}
			return results;
		}

		/// <summary>
		/// A table variable becomes a temporary table named tv_name, made anew for the batch.
		/// </summary>
		private static string DeclareTableVariables(string sql)
		{
			Match match;
			while ((match = TableVariable.Match(sql)).Success)
			{
				int depth = 1, end = match.Index + match.Length;
				while (depth > 0)
				{
					depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
					end++;
				}
				string table = "[tv_" + match.Groups[1].Value.Substring(1) + "]";
				string columns = sql.Substring(match.Index + match.Length, end - match.Index - match.Length - 1);
				sql = sql.Substring(0, match.Index) + ";DROP TABLE IF EXISTS temp." + table + ";CREATE TEMP TABLE " + table + " (" + columns + ");" + sql.Substring(end);
				sql = Regex.Replace(sql, Regex.Escape(match.Groups[1].Value) + @"(?!\w)", table);
			}
			return sql;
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

		/// <summary>
		/// Runs one statement; returns what the client sees of it, or null for none.
		/// </summary>
		private SqlResult Run(string statement, Dictionary<string, object> variables)
		{
			string[] words = statement.Split(new[] { ' ', '\t', '\r', '\n', '(' }, 3, StringSplitOptions.RemoveEmptyEntries);
			string verb = words[0].ToUpperInvariant();
			string second = words.Length > 1 ? words[1].ToUpperInvariant() : string.Empty;
			Match match;
			if (verb == "DECLARE")
			{
				match = Regex.Match(statement, @"^DECLARE\s+(@\w+)[^=]*(?:=\s*(.*))?$", Options);
				variables[match.Groups[1].Value] = match.Groups[2].Success ? Evaluate(match.Groups[2].Value, variables) : null;
				return null;
			}
			if (verb == "SET" && second == "ROWCOUNT")
			{
				_rowCount = int.Parse(words[2].Trim(), CultureInfo.InvariantCulture);
				return null;
			}
			if (verb == "SET" && (match = Assignment.Match(statement.Substring(3))).Success)
			{
				variables[match.Groups[1].Value] = Evaluate(match.Groups[2].Value, variables);
				return null;
			}
			if (verb == "SELECT" && second.StartsWith("@"))
			{
				return Assign(statement, variables);
			}
			if (verb == "CREATE" && second == "DATABASE")
			{
				new SqlRunner(DatabaseFile(words[2]), _dialect).Dispose();
				return null;
			}
			if (verb == "DROP" && second == "DATABASE")
			{
				File.Delete(DatabaseFile(words[2]));
				return null;
			}
			if (verb == "CREATE" && second == "TABLE")
			{
				CreateTable(statement, variables);
				return new SqlResult();
			}
			if ((match = OutputInto.Match(statement)).Success)
			{
				return OutputIntoTable(match, verb, variables);
			}
			SqliteCommand command = Command(statement, variables);
			if (verb == "SELECT" || verb == "WITH")
			{
				SqlResult result = Query(command);
				result.Command = 0xC1;
				return result;
			}
			return Counted(verb, command.ExecuteNonQuery());
		}

		private static string Unbracket(string name)
		{
			return name.Trim().Trim('[', ']', '\'', '"');
		}

		/// <summary>
		/// The file of a database named in CREATE or DROP DATABASE: a path as it is, or a name beside this one.
		/// </summary>
		private string DatabaseFile(string name)
		{
			name = Unbracket(name);
			return name.IndexOfAny(new[] { '/', '.' }) >= 0 ? name : Path.Combine(_folder, name + ".sqlite");
		}

		private static SqlResult Counted(string verb, int count)
		{
			SqlResult result = new SqlResult();
			switch (verb)
			{
				case "INSERT": result.Command = 0xC3; result.RowCount = count; break;
				case "DELETE": result.Command = 0xC4; result.RowCount = count; break;
				case "UPDATE": result.Command = 0xC5; result.RowCount = count; break;
			}
			return result;
		}

		/// <summary>
		/// An IDENTITY column becomes SQLite's INTEGER PRIMARY KEY, and a timestamp column takes a new
		/// rowversion on insert (its default) and on every update (a trigger), as SQL Server's does.
		/// </summary>
		private void CreateTable(string statement, Dictionary<string, object> variables)
		{
			// T-SQL lets a table's key constraint follow the last column without a comma.
			statement = Regex.Replace(statement, @"([^,\s])(\s+CONSTRAINT\s+\S+\s+PRIMARY KEY\s*\()", "$1,$2", Options);
			if (Identity.IsMatch(statement))
			{
				statement = InlineKey.Replace(Identity.Replace(statement, "$1 INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL"), string.Empty);
			}
			Match version = RowVersion.Match(statement);
			Command(RowVersion.Replace(statement, "$1 rowversion DEFAULT (ROWVERSION())"), variables).ExecuteNonQuery();
			if (version.Success)
			{
				string table = Regex.Match(statement, @"^CREATE\s+TABLE\s+(\S+)", Options).Groups[1].Value;
				Command(string.Format("CREATE TRIGGER [{0}_rowversion] AFTER UPDATE ON {1} WHEN NEW.{2} IS OLD.{2} BEGIN UPDATE {1} SET {2} = ROWVERSION() WHERE rowid = NEW.rowid; END",
					Unbracket(table), table, version.Groups[1].Value), variables).ExecuteNonQuery();
			}
		}

		/// <summary>
		/// INSERT or UPDATE ... OUTPUT INSERTED.c ... INTO @table: the statement returns the columns, which go
		/// into the table variable's table.
		/// </summary>
		private SqlResult OutputIntoTable(Match match, string verb, Dictionary<string, object> variables)
		{
			string columns = Regex.Replace(match.Groups[2].Value, @"\bINSERTED\.", string.Empty, RegexOptions.IgnoreCase);
			SqlResult returned = Query(Command(match.Groups[1].Value + " " + match.Groups[4].Value + " RETURNING " + columns, variables));
			foreach (object[] row in returned.Rows)
			{
				SqliteCommand insert = _db.CreateCommand();
				insert.Transaction = _transaction;
				StringBuilder values = new StringBuilder();
				for (int i = 0; i < row.Length; i++)
				{
					values.Append(i == 0 ? "@c0" : ", @c" + i);
					insert.Parameters.Add(new SqliteParameter("@c" + i, ToSqlite(row[i])));
				}
				insert.CommandText = "INSERT INTO " + match.Groups[3].Value + " VALUES (" + values + ")";
				insert.ExecuteNonQuery();
			}
			return Counted(verb, returned.Rows.Count);
		}

		/// <summary>
		/// SELECT @a = x, @b = y FROM ...: the variables take the values of the last row read.
		/// </summary>
		private SqlResult Assign(string statement, Dictionary<string, object> variables)
		{
			Match select = Regex.Match(statement, @"^SELECT\s+(.*?)(\s+FROM\s+.*)?$", Options);
			List<string> names = new List<string>();
			List<string> expressions = new List<string>();
			foreach (string item in SplitTopLevel(select.Groups[1].Value))
			{
				Match assignment = Assignment.Match(item);
				names.Add(assignment.Groups[1].Value);
				expressions.Add(assignment.Groups[2].Value);
			}
			SqlResult rows = Query(Command("SELECT " + string.Join(", ", expressions.ToArray()) + select.Groups[2].Value, variables));
			if (rows.Rows.Count > 0)
			{
				object[] last = rows.Rows[rows.Rows.Count - 1];
				for (int i = 0; i < names.Count; i++)
				{
					variables[names[i]] = last[i];
				}
			}
			return new SqlResult { Command = 0xC1 };
		}

		private static List<string> SplitTopLevel(string list)
		{
			List<string> items = new List<string>();
			int depth = 0, start = 0;
			for (int i = 0; i < list.Length; i++)
			{
				if (list[i] == '(') depth++;
				else if (list[i] == ')') depth--;
				else if (list[i] == ',' && depth == 0)
				{
					items.Add(list.Substring(start, i - start));
					start = i + 1;
				}
			}
			items.Add(list.Substring(start));
			return items;
		}

		private object Evaluate(string expression, Dictionary<string, object> variables)
		{
			SqlResult result = Query(Command("SELECT " + expression, variables));
			return result.Rows.Count > 0 ? result.Rows[0][0] : null;
		}

		/// <summary>
		/// Reads the rows of a query, no more than SET ROWCOUNT allows.
		/// </summary>
		private SqlResult Query(SqliteCommand command)
		{
			SqlResult result = new SqlResult();
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				while ((_rowCount == 0 || result.Rows.Count < _rowCount) && reader.Read())
				{
					object[] row = new object[reader.FieldCount];
					for (int i = 0; i < row.Length; i++)
					{
						row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
					}
					result.Rows.Add(row);
				}
				result.Names = new string[reader.FieldCount];
				result.Types = new string[reader.FieldCount];
				for (int i = 0; i < reader.FieldCount; i++)
				{
					result.Names[i] = reader.GetName(i);
					result.Types[i] = reader.GetDataTypeName(i);
				}
			}
			result.RowCount = result.Rows.Count;
			return result;
		}

		private SqliteCommand Command(string sql, Dictionary<string, object> variables)
		{
			SqliteCommand command = _db.CreateCommand();
			command.CommandText = sql;
			command.Transaction = _transaction;
			foreach (Match name in Regex.Matches(sql, @"(?<!@)@\w+"))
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
	}

	/// <summary>
	/// NEWID(): a new uniqueidentifier, stored as the 16 bytes the client sends for one.
	/// </summary>
	[SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
	internal sealed class NewIdFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			return Guid.NewGuid().ToByteArray();
		}
	}

	/// <summary>
	/// ROWVERSION(): the next value of a rowversion, 8 bytes, high byte first, rising for the life of the server.
	/// </summary>
	[SqliteFunction(Name = "ROWVERSION", Arguments = 0, FuncType = FunctionType.Scalar)]
	internal sealed class RowVersionFunction : SqliteFunction
	{
		internal static long s_Last = DateTime.UtcNow.Ticks;

		public override object Invoke(object[] args)
		{
			return Values.BigEndian(Interlocked.Increment(ref s_Last));
		}
	}

	/// <summary>
	/// DBTS(): @@DBTS, the last rowversion given out.
	/// </summary>
	[SqliteFunction(Name = "DBTS", Arguments = 0, FuncType = FunctionType.Scalar)]
	internal sealed class DbtsFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			return Values.BigEndian(Interlocked.Read(ref RowVersionFunction.s_Last));
		}
	}

	/// <summary>
	/// DATETIME_BINARY(): CAST(CURRENT_TIMESTAMP AS BINARY(8)), the datetime value's 8 bytes: days since 1900
	/// and 1/300 seconds, each high byte first.
	/// </summary>
	[SqliteFunction(Name = "DATETIME_BINARY", Arguments = 0, FuncType = FunctionType.Scalar)]
	internal sealed class DateTimeBinaryFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			DateTime now = DateTime.Now;
			long value = ((long)(now.Date - new DateTime(1900, 1, 1)).TotalDays << 32) | (uint)Math.Round(now.TimeOfDay.TotalMilliseconds * 0.3);
			return Values.BigEndian(value);
		}
	}

	/// <summary>
	/// CURRENT_DATETIME(): the local date and time to the tick, as a DateTime parameter is stored.
	/// </summary>
	[SqliteFunction(Name = "CURRENT_DATETIME", Arguments = 0, FuncType = FunctionType.Scalar)]
	internal sealed class CurrentDateTimeFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// DB_COUNT('name'): 1 when the database's file exists, else 0.
	/// </summary>
	[SqliteFunction(Name = "DB_COUNT", Arguments = 1, FuncType = FunctionType.Scalar)]
	internal sealed class DbCountFunction : SqliteFunction
	{
		internal static string Folder;

		public override object Invoke(object[] args)
		{
			return File.Exists(Path.Combine(Folder, args[0] + ".sqlite")) ? 1L : 0L;
		}
	}

	internal static class Values
	{
		/// <summary>
		/// The 8 bytes of a value, high byte first, as SQL Server sends a rowversion.
		/// </summary>
		internal static byte[] BigEndian(long value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes);
			return bytes;
		}
	}
}
