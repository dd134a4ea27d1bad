/*
 * Captures the SQL a store would send, without any server. The recording stores hand out one
 * RecordingConnection and commands tied to it, and every non-query or scalar execution appends its
 * command text, in order, to that connection's Statements list. Tests clear the list, drive a
 * builder or persister, then read the list back. Nothing is executed: non-queries report zero
 * rows, scalars return null, and readers and transactions throw NotSupportedException.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Retina.Tests
{
	/// <summary>
	/// A connection that keeps the statements run on it instead of sending them: Oracle's native client
	/// and Jet can't be had here, so the SQL of those stores is read from it.
	/// </summary>
	internal sealed class RecordingConnection : DbConnection
	{
		/// <summary>
		/// Shared by every command made for this connection and never cleared here, so statements
		/// pile up until a caller clears them.
		/// </summary>
		internal readonly List<string> Statements = new List<string>();
		private ConnectionState _state;

		public override string ConnectionString { get; set; }
		public override string Database { get { return string.Empty; } }
		public override string DataSource { get { return string.Empty; } }
		public override string ServerVersion { get { return string.Empty; } }
		public override ConnectionState State { get { return _state; } }
		/// <summary>
		/// Open and Close only flip the value State reports; no resource is held.
		/// </summary>
		public override void Open() { _state = ConnectionState.Open; }
		public override void Close() { _state = ConnectionState.Closed; }
		public override void ChangeDatabase(string databaseName) { }
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new System.NotSupportedException(); }

		protected override DbCommand CreateDbCommand()
		{
			return new RecordingCommand(this);
		}
	}

	internal sealed class RecordingCommand : DbCommand
	{
		private readonly RecordingConnection _connection;
		/// <summary>
		/// Parameters live in a SqlCommand's collection, which accepts only SqlParameter objects,
		/// so CreateDbParameter hands out SqlParameter to match.
		/// </summary>
		private readonly DbParameterCollection _parameters = new SqlCommand().Parameters;

		internal RecordingCommand(RecordingConnection connection)
		{
			_connection = connection;
		}

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get; set; }
		protected override DbTransaction DbTransaction { get; set; }
		protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }
		public override void Cancel() { }
		public override void Prepare() { }
		protected override DbParameter CreateDbParameter() { return new SqlParameter(); }

		public override int ExecuteNonQuery()
		{
			// Records into the connection given at construction, not the DbConnection property, so
			// assigning Connection later does not change where the text goes.
			_connection.Statements.Add(CommandText);
			return 0;
		}

		public override object ExecuteScalar()
		{
			_connection.Statements.Add(CommandText);
			// Anything read through ExecuteScalar, such as a count or a generated key, comes back
			// as null.
			return null;
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			throw new System.NotSupportedException();
		}
	}

	// The stores as configuration makes them, with their connections and commands recorded.

	internal sealed class RecordedOracle9DataStore : Retina.DataStore.Oracle.Oracle9DataStore
	{
		/// <summary>
		/// The single connection that GetConnection returns; GetCommand ties its commands to it
		/// too, so all of this store's statements land in one list.
		/// </summary>
		internal readonly RecordingConnection Connection = new RecordingConnection();
		public RecordedOracle9DataStore(NameValueCollection parameters) : base(parameters) { }
		public override IDbConnection GetConnection() { return Connection; }
		public override IDbCommand GetCommand(string commandText) { return new RecordingCommand(Connection) { CommandText = commandText }; }
	}

	internal sealed class RecordedOracle8DataStore : Retina.DataStore.Oracle.Oracle8DataStore
	{
		internal readonly RecordingConnection Connection = new RecordingConnection();
		public RecordedOracle8DataStore(NameValueCollection parameters) : base(parameters) { }
		public override IDbConnection GetConnection() { return Connection; }
		public override IDbCommand GetCommand(string commandText) { return new RecordingCommand(Connection) { CommandText = commandText }; }
	}

	internal sealed class RecordedAccessDataStore : Retina.DataStore.Access.AccessDataStore
	{
		internal readonly RecordingConnection Connection = new RecordingConnection();
		public RecordedAccessDataStore(NameValueCollection parameters) : base(parameters) { }
		public override IDbConnection GetConnection() { return Connection; }
		public override IDbCommand GetCommand(string commandText) { return new RecordingCommand(Connection) { CommandText = commandText }; }
	}
}
