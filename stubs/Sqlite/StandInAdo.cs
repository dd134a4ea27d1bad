// Part of the stand-ins for the client libraries of SQL Server CE, SharpHsql and VistaDB (see
// stubs/SqlServerCe, stubs/Hsql, stubs/VistaDB): the ADO.NET classes they share. A connection opens
// its database file on SQLite through SqlRunner, in the dialect of the library it stands in for;
// a command runs its text there, with its parameters, and hands back output parameters.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;

namespace Retina.Stubs.Sqlite
{
	/// <summary>
	/// Every command, transaction and reader goes through the SqlRunner that Open creates and Close
	/// disposes, so each of them needs an open connection: Runner throws while it is closed. A
	/// command copies its parameters into a variable map whose keys always begin with @ and match
	/// without regard to case. After the run it copies each parameter that is not Input back from
	/// that map. The reader keeps only the results that carry column names as row sets and sums the
	/// counts of the others into RecordsAffected.
	/// </summary>
	public abstract class StandInConnection : DbConnection
	{
		private string _connectionString;
		private readonly string _file;
		private SqlRunner _runner;

		protected StandInConnection(string connectionString, string file)
		{
			_connectionString = connectionString;
			_file = file;
		}

		/// <summary>
		/// The rewrites of the library's SQL into SQLite.
		/// </summary>
		protected abstract SqlDialect Dialect { get; }

		internal SqlRunner Runner
		{
			get
			{
				if (_runner == null)
				{
					throw new InvalidOperationException("The connection is not open.");
				}
				return _runner;
			}
		}

		public override string ConnectionString
		{
			get { return _connectionString; }
			set { _connectionString = value; }
		}

		public override string Database
		{
			get { return Path.GetFileNameWithoutExtension(_file); }
		}

		public override string DataSource
		{
			get { return _file; }
		}

		public override string ServerVersion
		{
			// Fixed here, whereas the real connections report the version of the engine they open.
			get { return "3"; }
		}

		public override ConnectionState State
		{
			get { return _runner == null ? ConnectionState.Closed : ConnectionState.Open; }
		}

		public override void Open()
		{
			_runner = new SqlRunner(_file, Dialect);
		}

		public override void Close()
		{
			if (_runner != null)
			{
				_runner.Dispose();
				_runner = null;
			}
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			// The isolation level is only stored for the IsolationLevel property, and the same
			// SQLite transaction is begun for every level; the real providers apply the level they
			// are given.
			Runner.Begin();
			return new StandInTransaction(this, isolationLevel);
		}
	}

	public sealed class StandInTransaction : DbTransaction
	{
		private readonly StandInConnection _connection;
		private readonly IsolationLevel _isolationLevel;

		internal StandInTransaction(StandInConnection connection, IsolationLevel isolationLevel)
		{
			_connection = connection;
			_isolationLevel = isolationLevel;
		}

		protected override DbConnection DbConnection
		{
			get { return _connection; }
		}

		public override IsolationLevel IsolationLevel
		{
			get { return _isolationLevel; }
		}

		public override void Commit()
		{
			_connection.Runner.Commit();
		}

		public override void Rollback()
		{
			_connection.Runner.Rollback();
		}
	}

	public abstract class StandInCommand : DbCommand
	{
		private readonly StandInParameterCollection _parameters = new StandInParameterCollection();

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get; set; }
		protected override DbTransaction DbTransaction { get; set; }

		protected override DbParameterCollection DbParameterCollection
		{
			get { return _parameters; }
		}

		public override void Prepare()
		{
		}

		public override void Cancel()
		{
		}

		/// <summary>
		/// Runs the text, or the stored procedure it names, with the parameters as variables; output
		/// parameters take the values the statements left in them.
		/// </summary>
		private List<SqlResult> Run()
		{
			Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (DbParameter parameter in _parameters)
			{
				variables[VariableName(parameter)] = parameter.Value is DBNull ? null : parameter.Value;
			}
			SqlRunner runner = ((StandInConnection)Connection).Runner;
			List<SqlResult> results = CommandType == CommandType.StoredProcedure ? runner.Call(CommandText, variables) : runner.Execute(CommandText, variables);
			foreach (DbParameter parameter in _parameters)
			{
				if (parameter.Direction != ParameterDirection.Input)
				{
					object value;
					variables.TryGetValue(VariableName(parameter), out value);
					parameter.Value = value ?? DBNull.Value;
				}
			}
			return results;
		}

		private static string VariableName(DbParameter parameter)
		{
			return parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
		}

		public override int ExecuteNonQuery()
		{
			return StandInDataReader.RowsAffected(Run());
		}

		public override object ExecuteScalar()
		{
			foreach (SqlResult result in Run())
			{
				if (result.Names != null)
				{
					// A NULL in the first cell comes back as null here, because rows hold null for
					// NULL; the real providers' ExecuteScalar gives DBNull.Value for it and null
					// only when there is no row.
					return result.Rows.Count > 0 ? result.Rows[0][0] : null;
				}
			}
			return null;
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			// Of the behavior flags, only CloseConnection is used; SingleRow, SchemaOnly and the
			// rest change nothing here, unlike in the real providers.
			return new StandInDataReader(Run(), (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
		}
	}

	public class StandInParameter : DbParameter
	{
		private object _value;

		public override DbType DbType { get; set; }
		public override ParameterDirection Direction { get; set; }
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; }
		public override int Size { get; set; }
		public override string SourceColumn { get; set; }
		public override bool SourceColumnNullMapping { get; set; }
		public override DataRowVersion SourceVersion { get; set; }

		public override object Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public override void ResetDbType()
		{
			DbType = DbType.Object;
		}
	}

	public sealed class StandInParameterCollection : DbParameterCollection
	{
		private readonly List<DbParameter> _items = new List<DbParameter>();

		public override int Add(object value)
		{
			_items.Add((DbParameter)value);
			return _items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
			{
				Add(value);
			}
		}

		public override void Clear() { _items.Clear(); }
		public override bool Contains(object value) { return _items.Contains((DbParameter)value); }
		public override bool Contains(string value) { return IndexOf(value) >= 0; }
		public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
		public override int Count { get { return _items.Count; } }
		public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
		protected override DbParameter GetParameter(int index) { return _items[index]; }
		protected override DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
		public override int IndexOf(object value) { return _items.IndexOf((DbParameter)value); }
		public override int IndexOf(string parameterName) { return _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase)); }
		public override void Insert(int index, object value) { _items.Insert(index, (DbParameter)value); }
		public override bool IsFixedSize { get { return false; } }
		public override bool IsReadOnly { get { return false; } }
		public override bool IsSynchronized { get { return false; } }
		public override void Remove(object value) { _items.Remove((DbParameter)value); }
		public override void RemoveAt(int index) { _items.RemoveAt(index); }
		public override void RemoveAt(string parameterName) { _items.RemoveAt(IndexOf(parameterName)); }
		protected override void SetParameter(int index, DbParameter value) { _items[index] = value; }
		protected override void SetParameter(string parameterName, DbParameter value) { _items[IndexOf(parameterName)] = value; }
		public override object SyncRoot { get { return ((ICollection)_items).SyncRoot; } }
	}

	/// <summary>
	/// Reads the results of a command that were read in full when it ran: the row sets in order, and the
	/// count of rows the INSERT, UPDATE and DELETE statements affected.
	/// </summary>
	public sealed class StandInDataReader : DbDataReader
	{
		private readonly List<SqlResult> _sets = new List<SqlResult>();
		private readonly int _recordsAffected;
		private readonly DbConnection _closeWith;
		private int _set;
		private int _row = -1;
		private bool _closed;

		internal StandInDataReader(List<SqlResult> results, DbConnection closeWith)
		{
			foreach (SqlResult result in results)
			{
				if (result.Names != null)
				{
					_sets.Add(result);
				}
			}
			_recordsAffected = RowsAffected(results);
			_closeWith = closeWith;
		}

		internal static int RowsAffected(List<SqlResult> results)
		{
			int count = -1;
			foreach (SqlResult result in results)
			{
				if (result.Names == null && result.RowCount >= 0)
				{
					count = Math.Max(count, 0) + result.RowCount;
				}
			}
			return count;
		}

		private SqlResult Set
		{
			get { return _set < _sets.Count ? _sets[_set] : null; }
		}

		private object[] Row
		{
			get { return Set.Rows[_row]; }
		}

		public override bool Read()
		{
			return Set != null && ++_row < Set.Rows.Count;
		}

		public override bool NextResult()
		{
			_set++;
			_row = -1;
			return Set != null;
		}

		public override void Close()
		{
			_closed = true;
			if (_closeWith != null)
			{
				_closeWith.Close();
			}
		}

		public override int Depth { get { return 0; } }
		public override int FieldCount { get { return Set == null ? 0 : Set.Names.Length; } }
		public override bool HasRows { get { return Set != null && Set.Rows.Count > 0; } }
		public override bool IsClosed { get { return _closed; } }
		public override int RecordsAffected { get { return _recordsAffected; } }
		public override object this[int ordinal] { get { return GetValue(ordinal); } }
		public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
		public override string GetName(int ordinal) { return Set.Names[ordinal]; }
		public override string GetDataTypeName(int ordinal) { return Set.Types[ordinal]; }

		/// <summary>
		/// The type is guessed from the first non-null value in the column, and string is used when
		/// every value is null. A real reader reports the column's type from its schema, whatever
		/// the rows hold.
		/// </summary>
		public override Type GetFieldType(int ordinal)
		{
			foreach (object[] row in Set.Rows)
			{
				if (row[ordinal] != null)
				{
					return row[ordinal].GetType();
				}
			}
			return typeof(string);
		}

		public override int GetOrdinal(string name)
		{
			int ordinal = Array.FindIndex(Set.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			if (ordinal < 0)
			{
				throw new IndexOutOfRangeException(name);
			}
			return ordinal;
		}

		public override object GetValue(int ordinal) { return Row[ordinal] ?? DBNull.Value; }
		public override bool IsDBNull(int ordinal) { return Row[ordinal] == null; }

		public override int GetValues(object[] values)
		{
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++)
			{
				values[i] = GetValue(i);
			}
			return count;
		}

		public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(Row[ordinal], CultureInfo.InvariantCulture); }
		public override byte GetByte(int ordinal) { return Convert.ToByte(Row[ordinal], CultureInfo.InvariantCulture); }
		public override char GetChar(int ordinal) { return Convert.ToChar(Row[ordinal], CultureInfo.InvariantCulture); }
		public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(Row[ordinal], CultureInfo.InvariantCulture); }
		public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(Row[ordinal], CultureInfo.InvariantCulture); }
		public override double GetDouble(int ordinal) { return Convert.ToDouble(Row[ordinal], CultureInfo.InvariantCulture); }
		public override float GetFloat(int ordinal) { return Convert.ToSingle(Row[ordinal], CultureInfo.InvariantCulture); }
		public override Guid GetGuid(int ordinal) { return Row[ordinal] is Guid ? (Guid)Row[ordinal] : new Guid((byte[])Row[ordinal]); }
		public override short GetInt16(int ordinal) { return Convert.ToInt16(Row[ordinal], CultureInfo.InvariantCulture); }
		public override int GetInt32(int ordinal) { return Convert.ToInt32(Row[ordinal], CultureInfo.InvariantCulture); }
		public override long GetInt64(int ordinal) { return Convert.ToInt64(Row[ordinal], CultureInfo.InvariantCulture); }
		public override string GetString(int ordinal) { return Convert.ToString(Row[ordinal], CultureInfo.InvariantCulture); }

		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			byte[] data = (byte[])Row[ordinal];
			if (buffer == null)
			{
				return data.Length;
			}
			int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
			Array.Copy(data, dataOffset, buffer, bufferOffset, count);
			return count;
		}

		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
		{
			string data = GetString(ordinal);
			if (buffer == null)
			{
				return data.Length;
			}
			int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
			data.CopyTo((int)dataOffset, buffer, bufferOffset, count);
			return count;
		}

		public override IEnumerator GetEnumerator()
		{
			return new DbEnumerator(this);
		}
	}
}
