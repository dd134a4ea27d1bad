/*
 * Streams one binary column without loading it whole. The first Read opens a sequential,
 * connection-closing reader through the broker, moves to the first row and measures the column.
 * Each later Read copies bytes forward from the current position. Seeking, writing and Length are
 * not supported, and Dispose closes the reader.
 */
using System;
using System.Data;
using System.IO;

namespace Retina
{
	/// <summary>
	/// Reads one binary column of the row a criteria selects, through the broker, on first read. The reader
	/// is opened for sequential access and closed, with its connection, when the stream is.
	/// </summary>
	public sealed class DataReaderStream : Stream
	{
		private readonly string _columnName;
		private readonly IDataStoreBroker _broker;
		private readonly Criteria _criteria;
		private IDataReader _reader;
		/// <summary>
		/// When the criteria selects no row, _ordinal stays -1 and _length stays 0, so every Read
		/// returns 0.
		/// </summary>
		private int _ordinal = -1;
		private long _position;
		private long _length;

		public DataReaderStream(string columnName, IDataStoreBroker broker, Criteria criteria)
		{
			_columnName = columnName;
			_broker = broker;
			_criteria = criteria;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_reader == null)
			{
				_reader = _broker.RetrieveDataReader(_criteria, CommandBehavior.SequentialAccess | CommandBehavior.CloseConnection);
				if (_reader.Read())
				{
					_ordinal = _reader.GetOrdinal(_columnName);
					// GetBytes with a null buffer returns the field's length. A null column counts
					// as 0 bytes.
					_length = _reader.IsDBNull(_ordinal) ? 0 : _reader.GetBytes(_ordinal, 0, null, 0, 0);
				}
			}
			// Caps the count at the bytes left. For example, length 10, position 8 and count 4096
			// give 2. The cast cannot overflow because the result is at most count.
			count = (int)Math.Min(count, _length - _position);
			if (count <= 0)
			{
				return 0;
			}
			// Sequential access reads bytes in order, which matches a position that only moves
			// forward.
			int read = (int)_reader.GetBytes(_ordinal, _position, buffer, offset, count);
			_position += read;
			return read;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { return _position; }
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _reader != null)
			{
				_reader.Close();
				_reader = null;
			}
			base.Dispose(disposing);
		}
	}
}
