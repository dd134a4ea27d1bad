// Stand-in for Microsoft SQL Server, which can't be had here. A small TDS 7.4 server for the
// SqlClient of Mono: it answers PRELOGIN (no encryption), LOGIN7, SQL batches, RPC requests
// (sp_executesql and stored procedures) and transaction-manager requests, and runs the T-SQL
// the Retina SQL Server providers send on SQLite (stubs/Sqlite), one database file per catalog.
//
//   mono SqlServerStandIn.exe <port> [data folder]      listens on 127.0.0.1:<port>

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Retina.Stubs.Sqlite;

namespace Retina.Stubs.SqlServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: SqlServerStandIn.exe <port> [data folder]");
				return 2;
			}
			string dataFolder = Path.GetFullPath(args.Length > 1 ? args[1] : "sqlserver-data");
			Directory.CreateDirectory(dataFolder);
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, databases in {1}", args[0], dataFolder);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread session = new Thread(new TdsSession(client, dataFolder).Run);
				session.IsBackground = true;
				session.Start();
			}
		}
	}

	/// <summary>
	/// One client connection: reads TDS messages and answers them.
	/// </summary>
	internal sealed class TdsSession
	{
		private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, TransactionManager = 0x0E, PreLogin = 0x12;

		/// <summary>
		/// The T-SQL of the SQL Server providers beyond what every T-SQL dialect needs: sysobjects and
		/// sysdatabases look-ups, clustered keys added by ALTER TABLE, filegroups and the dbo owner.
		/// </summary>
		private static readonly SqlDialect Dialect = new SqlDialect(SqlDialect.TransactSql,
			@"if exists \(select \* from dbo\.sysobjects where id = object_id\(N'(?:\[dbo\]\.)?\[?([^\]']+)\]?'\) and OBJECTPROPERTY\(id, N'IsUserTable'\) = 1\)\s*drop table \S+", ";DROP TABLE IF EXISTS [$1];",
			@"if exists \(select \* from dbo\.sysdatabases where dbid = db_id\(N'\[?([^\]']+)\]?'\)\)\s*drop database \S+", ";DROP DATABASE [$1];",
			@"select COUNT\(\*\) from dbo\.sysdatabases where dbid = db_id\(N'([^']+)'\)", "SELECT DB_COUNT('$1')",
			@"ALTER TABLE (\S+) WITH NOCHECK ADD\s+CONSTRAINT (\S+) PRIMARY KEY CLUSTERED\s*\(([^)]*)\)", ";CREATE UNIQUE INDEX $2 ON $1 ($3);",
			@"PRIMARY KEY CLUSTERED", "PRIMARY KEY",
			@"\s*ON \[PRIMARY\]", "",
			@"\bsys\.objects\b", "(SELECT name, 'USER_TABLE' AS type_desc FROM sqlite_master WHERE type = 'table')",
			@"\[dbo\]\.|\bdbo\.", "");

		private readonly TcpClient _client;
		private readonly Stream _stream;
		private readonly string _dataFolder;
		private SqlRunner _runner;
		private int _packetSize = 4096;
		private byte _packetId;
		private long _transactionId;

		internal TdsSession(TcpClient client, string dataFolder)
		{
			_client = client;
			_stream = client.GetStream();
			_dataFolder = dataFolder;
		}

		public void Run()
		{
			try
			{
				byte type;
				byte[] message;
				while ((message = ReadMessage(out type)) != null)
				{
					TokenWriter reply = new TokenWriter();
					try
					{
						switch (type)
						{
							case PreLogin: SendPreLogin(); continue;
							case Login7: OnLogin(message, reply); continue;
							case SqlBatch: OnBatch(message, reply); break;
							case Rpc: OnRpc(message, reply); break;
							case TransactionManager: OnTransaction(message, reply); break;
							// Batches run to completion before the next message is read, so an
							// attention finds nothing running and gets only a DONE with its
							// attention bit set; SQL Server cancels the request in progress.
							case Attention: reply.Done(TokenWriter.DoneToken, 0x0020, 0); break;
							default: throw new SqlError("Unsupported TDS message type " + type);
						}
					}
					catch (Exception ex)
					{
						Console.Error.WriteLine(ex.Message);
						reply = new TokenWriter();
						// Any exception other than SqlError is reported as error 50000, the number
						// SQL Server keeps for RAISERROR messages, where SQL Server gives each
						// failure its own number.
						reply.Error(ex is SqlError ? ((SqlError)ex).Number : 50000, ex.Message);
						reply.Done(TokenWriter.DoneToken, 0x0002, 0);
					}
					Send(Reply, reply.ToArray());
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				if (_runner != null)
				{
					_runner.Dispose();
				}
				_client.Close();
			}
		}

		#region Messages

		private byte[] ReadMessage(out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadFully(header, 8))
				{
					return null;
				}
				type = header[0];
				byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(payload, payload.Length))
				{
					return null;
				}
				message.Write(payload, 0, payload.Length);
			}
			while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		private bool ReadFully(byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = _stream.Read(buffer, read, count - read);
				if (n <= 0)
				{
					return false;
				}
				read += n;
			}
			return true;
		}

		private void Send(byte type, byte[] payload)
		{
			int offset = 0;
			do
			{
				int length = Math.Min(_packetSize - 8, payload.Length - offset);
				bool last = offset + length >= payload.Length;
				byte[] packet = new byte[length + 8];
				packet[0] = type;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((length + 8) >> 8);
				packet[3] = (byte)(length + 8);
				packet[6] = ++_packetId;
				Buffer.BlockCopy(payload, offset, packet, 8, length);
				_stream.Write(packet, 0, packet.Length);
				offset += length;
			}
			while (offset < payload.Length);
			_stream.Flush();
		}

		/// <summary>
		/// VERSION, ENCRYPTION = NOT_SUP (so the client does not start TLS), INSTOPT, THREADID, MARS off.
		/// </summary>
		private void SendPreLogin()
		{
			byte[][] options = { new byte[] { 10, 50, 0x17, 0x70, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
			MemoryStream body = new MemoryStream();
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				body.WriteByte((byte)i);
				body.WriteByte((byte)(offset >> 8));
				body.WriteByte((byte)offset);
				body.WriteByte(0);
				body.WriteByte((byte)options[i].Length);
				offset += options[i].Length;
			}
			body.WriteByte(0xFF);
			foreach (byte[] option in options)
			{
				body.Write(option, 0, option.Length);
			}
			Send(Reply, body.ToArray());
		}

		private void OnLogin(byte[] message, TokenWriter reply)
		{
			int requested = BitConverter.ToInt32(message, 8);
			string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
			if (database.Length == 0)
			{
				// A login with no database opens master.sqlite here; SQL Server uses the login's
				// default database instead.
				database = "master";
			}
			_runner = new SqlRunner(Path.Combine(_dataFolder, database + ".sqlite"), Dialect);
			reply.EnvChange(1, database, "master");
			reply.EnvChangeBytes(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0]);
			reply.LoginAck();
			reply.EnvChange(4, requested.ToString(), "4096");
			reply.Done(TokenWriter.DoneToken, 0, 0);
			Send(Reply, reply.ToArray());
			_packetSize = requested;
		}

		private static int SkipAllHeaders(byte[] message)
		{
			return BitConverter.ToInt32(message, 0);
		}

		private void OnBatch(byte[] message, TokenWriter reply)
		{
			int start = SkipAllHeaders(message);
			string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
			WriteResults(reply, _runner.Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)), false);
		}

		/// <summary>
		/// An RPC request: sp_executesql with its statement and parameters, or a stored procedure by name.
		/// Output parameters come back as RETURNVALUE tokens.
		/// </summary>
		private void OnRpc(byte[] message, TokenWriter reply)
		{
			TdsReader reader = new TdsReader(message, SkipAllHeaders(message));
			ushort nameLength = reader.UInt16();
			// Of the well-known procedure IDs only 10, sp_executesql, is recognized here; any
			// other, such as sp_prepare's, becomes the name unknown, while SQL Server runs it.
			string procedure = nameLength == 0xFFFF ? (reader.UInt16() == 10 ? "sp_executesql" : "unknown") : reader.Chars(nameLength);
			reader.UInt16();
			List<RpcParameter> parameters = new List<RpcParameter>();
			while (!reader.AtEnd)
			{
				parameters.Add(reader.Parameter());
			}

			Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			List<SqlResult> results;
			int first = 0;
			if (procedure == "sp_executesql")
			{
				first = 2;
				for (int i = first; i < parameters.Count; i++)
				{
					variables[parameters[i].Name] = parameters[i].Value;
				}
				results = _runner.Execute((string)parameters[0].Value, variables);
			}
			else
			{
				for (int i = 0; i < parameters.Count; i++)
				{
					variables[parameters[i].Name] = parameters[i].Value;
				}
				results = _runner.Call(procedure, variables);
			}
			WriteResults(reply, results, true);
			for (int i = first; i < parameters.Count; i++)
			{
				if (parameters[i].IsOutput)
				{
					object value;
					variables.TryGetValue(parameters[i].Name, out value);
					reply.ReturnValue((ushort)i, parameters[i], value);
				}
			}
			// The return status is always 0 in this stub, unlike SQL Server, which sends the
			// procedure's RETURN value.
			reply.ReturnStatus(0);
			reply.Done(TokenWriter.DoneProcToken, 0, 0);
		}

		private static void WriteResults(TokenWriter reply, List<SqlResult> results, bool inProcedure)
		{
			for (int i = 0; i < results.Count; i++)
			{
				SqlResult result = results[i];
				ushort more = (ushort)(inProcedure || i < results.Count - 1 ? 0x0001 : 0);
				if (result.Names != null)
				{
					TdsColumn[] columns = new TdsColumn[result.Names.Length];
					for (int c = 0; c < columns.Length; c++)
					{
						columns[c] = TdsColumn.For(result.Names[c], result.Types[c], result.Rows, c);
					}
					reply.ColumnMetadata(columns);
					foreach (object[] row in result.Rows)
					{
						reply.Row(columns, row);
					}
				}
				ushort status = (ushort)(more | (result.RowCount >= 0 ? 0x0010 : 0));
				reply.Done(inProcedure ? TokenWriter.DoneInProcToken : TokenWriter.DoneToken, status, result.Command, Math.Max(result.RowCount, 0));
			}
			if (results.Count == 0 && !inProcedure)
			{
				reply.Done(TokenWriter.DoneToken, 0, 0);
			}
		}

		/// <summary>
		/// Begin, commit and rollback of the client's transaction, as ENVCHANGE tokens 8, 9 and 10.
		/// </summary>
		private void OnTransaction(byte[] message, TokenWriter reply)
		{
			int request = BitConverter.ToUInt16(message, SkipAllHeaders(message));
			byte[] descriptor = BitConverter.GetBytes(_transactionId);
			switch (request)
			{
				// Only begin, commit and rollback are handled, and the isolation level and name a
				// begin request carries are ignored; SQL Server also takes save points and applies
				// the requested isolation level.
				case 5:
					_runner.Begin();
					descriptor = BitConverter.GetBytes(++_transactionId);
					reply.EnvChangeBytes(8, descriptor, new byte[0]);
					break;
				case 7:
					_runner.Commit();
					reply.EnvChangeBytes(9, new byte[0], descriptor);
					break;
				case 8:
					_runner.Rollback();
					reply.EnvChangeBytes(10, new byte[0], descriptor);
					break;
				default:
					throw new SqlError("Unsupported transaction request " + request);
			}
			reply.Done(TokenWriter.DoneToken, 0, 0);
		}

		#endregion
	}
}
