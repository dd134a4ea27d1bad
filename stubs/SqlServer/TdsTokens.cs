// Part of the SQL Server stand-in (see TdsServer.cs): the TDS data types, and the reading of RPC
// parameters and the writing of response tokens in them.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Retina.Stubs.Sqlite;

namespace Retina.Stubs.SqlServer
{
	/// <summary>
	/// A column or parameter type: a TDS type code with its length, precision and scale.
	/// </summary>
	internal class TdsType
	{
		internal const byte Guid = 0x24, IntN = 0x26, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
			DecimalN = 0x6A, NumericN = 0x6C, BitN = 0x68, FltN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F,
			VarBinary = 0xA5, VarChar = 0xA7, Binary = 0xAD, Char = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
			Text = 0x23, NText = 0x63, Image = 0x22;
		internal const int Max = 0xFFFF;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly Encoding Ansi = Encoding.GetEncoding("iso-8859-1");
		private static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

		internal byte Code;
		internal int Length;
		internal byte Precision;
		internal byte Scale;

		internal TdsType(byte code, int length)
		{
			Code = code;
			Length = length;
		}

		private bool IsUnicode { get { return Code == NVarChar || Code == NChar || Code == NText; } }
		private bool IsPlp { get { return Length == Max && (Code == NVarChar || Code == VarChar || Code == VarBinary); } }

		internal void WriteTypeInfo(BinaryWriter w)
		{
			w.Write(Code);
			switch (Code)
			{
				case DateN:
					break;
				case TimeN:
				case DateTime2N:
				case DateTimeOffsetN:
					w.Write(Scale);
					break;
				case DecimalN:
				case NumericN:
					w.Write((byte)Length);
					w.Write(Precision);
					w.Write(Scale);
					break;
				case NVarChar:
				case NChar:
				case VarChar:
				case Char:
					w.Write((ushort)Length);
					w.Write(Collation);
					break;
				case VarBinary:
				case Binary:
					w.Write((ushort)Length);
					break;
				default:
					w.Write((byte)Length);
					break;
			}
		}

		/// <summary>
		/// Writes a value (null, or what SQLite or a parameter holds) in this type.
		/// </summary>
		internal void WriteValue(BinaryWriter w, object value)
		{
			if (value == null || value is DBNull)
			{
				if (IsPlp)
				{
					w.Write(ulong.MaxValue);
				}
				else if (Code == NVarChar || Code == NChar || Code == VarChar || Code == Char || Code == VarBinary || Code == Binary)
				{
					w.Write(ushort.MaxValue);
				}
				else
				{
					w.Write((byte)0);
				}
				return;
			}
			switch (Code)
			{
				case IntN:
					long number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
					w.Write((byte)Length);
					if (Length == 1) w.Write((byte)number);
					else if (Length == 2) w.Write((short)number);
					else if (Length == 4) w.Write((int)number);
					else w.Write(number);
					return;
				case BitN:
					w.Write((byte)1);
					w.Write((byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0));
					return;
				case FltN:
					w.Write((byte)8);
					w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
					return;
				case MoneyN:
					long money = (long)Math.Round(ToDecimal(value) * 10000m);
					w.Write((byte)8);
					w.Write((int)(money >> 32));
					w.Write((uint)money);
					return;
				case DateTimeN:
					DateTime dateTime = ToDateTime(value);
					w.Write((byte)8);
					w.Write((int)(dateTime.Date - Epoch1900).TotalDays);
					w.Write((int)Math.Round(dateTime.TimeOfDay.TotalMilliseconds * 0.3));
					return;
				case Guid:
					w.Write((byte)16);
					w.Write(ToGuid(value).ToByteArray());
					return;
				case DecimalN:
				case NumericN:
					WriteDecimal(w, ToDecimal(value));
					return;
				case DateN:
					w.Write((byte)3);
					WriteDate(w, ToDateTime(value));
					return;
				case TimeN:
					w.Write((byte)5);
					WriteTime(w, ToDateTime(value).TimeOfDay);
					return;
				case DateTime2N:
					w.Write((byte)8);
					WriteTime(w, ToDateTime(value).TimeOfDay);
					WriteDate(w, ToDateTime(value));
					return;
				case DateTimeOffsetN:
					DateTimeOffset offset = value is DateTimeOffset ? (DateTimeOffset)value : DateTimeOffset.Parse(value.ToString(), CultureInfo.InvariantCulture);
					w.Write((byte)10);
					WriteTime(w, offset.UtcDateTime.TimeOfDay);
					WriteDate(w, offset.UtcDateTime);
					w.Write((short)offset.Offset.TotalMinutes);
					return;
			}
			byte[] bytes = Code == VarBinary || Code == Binary ? ToBytes(value) : (IsUnicode ? Encoding.Unicode : Ansi).GetBytes(ToText(value));
			if (IsPlp)
			{
				w.Write((ulong)bytes.Length);
				if (bytes.Length > 0)
				{
					w.Write(bytes.Length);
					w.Write(bytes);
				}
				w.Write(0);
			}
			else
			{
				w.Write((ushort)bytes.Length);
				w.Write(bytes);
			}
		}

		private void WriteDecimal(BinaryWriter w, decimal value)
		{
			value = decimal.Round(value, Scale);
			decimal unscaled = Math.Abs(value);
			for (int i = 0; i < Scale; i++)
			{
				unscaled *= 10;
			}
			int[] parts = decimal.GetBits(decimal.Truncate(unscaled));
			// Decimals always take the 17-byte form here; SQL Server picks 5, 9, 13 or 17 bytes
			// from the precision.
			w.Write((byte)17);
			w.Write((byte)(value < 0 ? 0 : 1));
			w.Write(parts[0]);
			w.Write(parts[1]);
			w.Write(parts[2]);
			w.Write(0);
		}

		private static void WriteDate(BinaryWriter w, DateTime value)
		{
			int days = (int)(value.Date - DateTime.MinValue).TotalDays;
			w.Write((byte)days);
			w.Write((byte)(days >> 8));
			w.Write((byte)(days >> 16));
		}

		private static void WriteTime(BinaryWriter w, TimeSpan value)
		{
			long ticks = value.Ticks;
			for (int i = 0; i < 5; i++)
			{
				w.Write((byte)(ticks >> (8 * i)));
			}
		}

		/// <summary>
		/// Reads a value written in this type, as a .NET value (null for NULL).
		/// </summary>
		internal object ReadValue(TdsReader r)
		{
			if (IsPlp)
			{
				ulong total = r.UInt64();
				if (total == ulong.MaxValue)
				{
					return null;
				}
				MemoryStream data = new MemoryStream();
				int chunk;
				while ((chunk = (int)r.UInt32()) > 0)
				{
					data.Write(r.Bytes(chunk), 0, chunk);
				}
				return Decode(data.ToArray());
			}
			int length;
			switch (Code)
			{
				case NVarChar:
				case NChar:
				case VarChar:
				case Char:
				case VarBinary:
				case Binary:
					length = r.UInt16();
					return length == 0xFFFF ? null : Decode(r.Bytes(length));
				case Text:
				case NText:
				case Image:
					uint longLength = r.UInt32();
					return longLength == uint.MaxValue ? null : Decode(r.Bytes((int)longLength));
			}
			length = r.Byte();
			if (length == 0)
			{
				return null;
			}
			byte[] bytes = r.Bytes(length);
			switch (Code)
			{
				case IntN:
					return length == 1 ? (object)bytes[0] : length == 2 ? (object)BitConverter.ToInt16(bytes, 0) : length == 4 ? (object)BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
				case BitN:
					return bytes[0] != 0;
				case FltN:
					return length == 4 ? (object)BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
				case MoneyN:
					return length == 4 ? BitConverter.ToInt32(bytes, 0) / 10000m : (((long)BitConverter.ToInt32(bytes, 0) << 32) | BitConverter.ToUInt32(bytes, 4)) / 10000m;
				case DateTimeN:
					if (length == 4)
					{
						return Epoch1900.AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2));
					}
					return Epoch1900.AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(BitConverter.ToInt32(bytes, 4) / 0.3);
				case Guid:
					return new Guid(bytes);
				case DecimalN:
				case NumericN:
					decimal result = new decimal(BitConverter.ToInt32(bytes, 1), length > 5 ? BitConverter.ToInt32(bytes, 5) : 0, length > 9 ? BitConverter.ToInt32(bytes, 9) : 0, bytes[0] == 0, Scale);
					return result;
				case DateN:
					return ReadDate(bytes, 0);
				case TimeN:
					return ReadTime(bytes, 0, length);
				case DateTime2N:
					return ReadDate(bytes, length - 3).Add(ReadTime(bytes, 0, length - 3));
				case DateTimeOffsetN:
					DateTime utc = ReadDate(bytes, length - 5).Add(ReadTime(bytes, 0, length - 5));
					TimeSpan offset = TimeSpan.FromMinutes(BitConverter.ToInt16(bytes, length - 2));
					return new DateTimeOffset(utc.Add(offset).Ticks, offset);
			}
			throw new SqlError("Unsupported parameter type 0x" + Code.ToString("X2"));
		}

		private DateTime ReadDate(byte[] bytes, int at)
		{
			return DateTime.MinValue.AddDays(bytes[at] | (bytes[at + 1] << 8) | (bytes[at + 2] << 16));
		}

		private TimeSpan ReadTime(byte[] bytes, int at, int length)
		{
			long units = 0;
			for (int i = length - 1; i >= 0; i--)
			{
				units = (units << 8) | bytes[at + i];
			}
			for (int i = Scale; i < 7; i++)
			{
				units *= 10;
			}
			return new TimeSpan(units);
		}

		private object Decode(byte[] bytes)
		{
			if (Code == VarBinary || Code == Binary || Code == Image)
			{
				return bytes;
			}
			return (IsUnicode ? Encoding.Unicode : Ansi).GetString(bytes);
		}

		internal static decimal ToDecimal(object value)
		{
			return value is string ? decimal.Parse((string)value, CultureInfo.InvariantCulture) : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
		}

		internal static DateTime ToDateTime(object value)
		{
			if (value is DateTime) return (DateTime)value;
			if (value is DateTimeOffset) return ((DateTimeOffset)value).DateTime;
			return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
		}

		internal static Guid ToGuid(object value)
		{
			if (value is Guid) return (Guid)value;
			if (value is byte[]) return new Guid((byte[])value);
			return new Guid(value.ToString());
		}

		private static string ToText(object value)
		{
			if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
			if (value is byte[]) return Encoding.UTF8.GetString((byte[])value);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		internal static byte[] ToBytes(object value)
		{
			if (value is byte[]) return (byte[])value;
			if (value is long || value is int)
			{
				byte[] counter = BitConverter.GetBytes(Convert.ToInt64(value));
				Array.Reverse(counter);
				return counter;
			}
			if (value is Guid) return ((Guid)value).ToByteArray();
			return Encoding.UTF8.GetBytes(value.ToString());
		}
	}

	/// <summary>
	/// A column of a result: its name and type.
	/// </summary>
	internal sealed class TdsColumn : TdsType
	{
		internal readonly string Name;

		internal TdsColumn(string name, byte code, int length) : base(code, length)
		{
			Name = name;
		}

		/// <summary>
		/// The TDS type of a result column: from its declared SQL type, or else from the values it holds.
		/// </summary>
		internal static TdsColumn For(string name, string declared, List<object[]> rows, int index)
		{
			// Only the base type name is matched, so a declared length is dropped, and decimal and
			// numeric have no case, so such a column's type comes from its values, unlike SQL
			// Server, which sends decimal.
			string type = Regex.Replace((declared ?? string.Empty).ToLowerInvariant(), @"\s*\(.*$", string.Empty).Trim();
			switch (type)
			{
				case "bit": return new TdsColumn(name, BitN, 1);
				case "tinyint": return new TdsColumn(name, IntN, 1);
				case "smallint": return new TdsColumn(name, IntN, 2);
				case "int": return new TdsColumn(name, IntN, 4);
				case "bigint": return new TdsColumn(name, IntN, 8);
				case "float":
				// Real goes out as an 8-byte float here, where SQL Server sends it in 4 bytes.
				case "real": return new TdsColumn(name, FltN, 8);
				case "money":
				// Smallmoney takes the 8-byte money form here; SQL Server sends it in 4 bytes.
				case "smallmoney": return new TdsColumn(name, MoneyN, 8);
				case "datetime":
				// Smalldatetime takes the 8-byte datetime form here; SQL Server sends it in 4
				// bytes, as days and minutes.
				case "smalldatetime": return new TdsColumn(name, DateTimeN, 8);
				case "datetime2": return new TdsColumn(name, DateTime2N, 8) { Scale = 7 };
				case "date": return new TdsColumn(name, DateN, 3);
				case "time": return new TdsColumn(name, TimeN, 5) { Scale = 7 };
				case "datetimeoffset": return new TdsColumn(name, DateTimeOffsetN, 10) { Scale = 7 };
				case "uniqueidentifier": return new TdsColumn(name, Guid, 16);
				case "rowversion":
				// Binary of any declared length is described as 8 bytes long; SQL Server gives the
				// declared length.
				case "binary": return new TdsColumn(name, Binary, 8);
				case "image":
				// Image goes out as varbinary(max), not as SQL Server's own image type.
				case "varbinary": return new TdsColumn(name, VarBinary, Max);
				case "char":
				case "nchar":
				case "varchar":
				case "nvarchar":
				case "text":
				// Every character type, ANSI or fixed-length, goes out as nvarchar(max), where SQL
				// Server keeps the declared type and length.
				case "ntext": return new TdsColumn(name, NVarChar, Max);
			}
			bool integers = true, fitInt = true, any = false;
			foreach (object[] row in rows)
			{
				object value = row[index];
				if (value == null) continue;
				any = true;
				if (value is double || value is float) return new TdsColumn(name, FltN, 8);
				if (value is byte[]) return new TdsColumn(name, VarBinary, Max);
				if (value is DateTime) return new TdsColumn(name, DateTimeN, 8);
				if (value is System.Guid) return new TdsColumn(name, Guid, 16);
				if (value is bool) return new TdsColumn(name, BitN, 1);
				if (!(value is long || value is int)) integers = false;
				else if (Convert.ToInt64(value) > int.MaxValue || Convert.ToInt64(value) < int.MinValue) fitInt = false;
			}
			if (any && integers)
			{
				return new TdsColumn(name, IntN, fitInt ? 4 : 8);
			}
			return new TdsColumn(name, NVarChar, Max);
		}
	}

	/// <summary>
	/// A parameter of an RPC request, with its TYPE_INFO as sent, to send it back when it is an output.
	/// </summary>
	internal sealed class RpcParameter
	{
		internal string Name;
		internal bool IsOutput;
		internal TdsType Type;
		internal object Value;
	}

	internal sealed class TdsReader
	{
		private readonly byte[] _data;
		private int _position;

		internal TdsReader(byte[] data, int position)
		{
			_data = data;
			_position = position;
		}

		internal bool AtEnd { get { return _position >= _data.Length; } }
		internal byte Byte() { return _data[_position++]; }
		internal ushort UInt16() { ushort v = BitConverter.ToUInt16(_data, _position); _position += 2; return v; }
		internal uint UInt32() { uint v = BitConverter.ToUInt32(_data, _position); _position += 4; return v; }
		internal ulong UInt64() { ulong v = BitConverter.ToUInt64(_data, _position); _position += 8; return v; }

		internal byte[] Bytes(int count)
		{
			byte[] bytes = new byte[count];
			Buffer.BlockCopy(_data, _position, bytes, 0, count);
			_position += count;
			return bytes;
		}

		internal string Chars(int count)
		{
			return Encoding.Unicode.GetString(Bytes(count * 2));
		}

		internal RpcParameter Parameter()
		{
			RpcParameter parameter = new RpcParameter();
			parameter.Name = Chars(Byte());
			parameter.IsOutput = (Byte() & 0x01) != 0;
			byte code = Byte();
			TdsType type = new TdsType(code, 0);
			switch (code)
			{
				case TdsType.DateN:
					break;
				case TdsType.TimeN:
				case TdsType.DateTime2N:
				case TdsType.DateTimeOffsetN:
					type.Scale = Byte();
					break;
				case TdsType.DecimalN:
				case TdsType.NumericN:
					type.Length = Byte();
					type.Precision = Byte();
					type.Scale = Byte();
					break;
				case TdsType.NVarChar:
				case TdsType.NChar:
				case TdsType.VarChar:
				case TdsType.Char:
					type.Length = UInt16();
					Bytes(5);
					break;
				case TdsType.VarBinary:
				case TdsType.Binary:
					type.Length = UInt16();
					break;
				case TdsType.Text:
				case TdsType.NText:
					type.Length = (int)UInt32();
					Bytes(5);
					break;
				case TdsType.Image:
					type.Length = (int)UInt32();
					break;
				default:
					type.Length = Byte();
					break;
			}
			parameter.Type = type;
			parameter.Value = type.ReadValue(this);
			return parameter;
		}
	}

	/// <summary>
	/// Builds the tokens of one response.
	/// </summary>
	internal sealed class TokenWriter
	{
		internal const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;

		private readonly MemoryStream _buffer = new MemoryStream();
		private readonly BinaryWriter _w;

		internal TokenWriter()
		{
			_w = new BinaryWriter(_buffer);
		}

		internal byte[] ToArray()
		{
			_w.Flush();
			return _buffer.ToArray();
		}

		private void BVarChar(string text)
		{
			_w.Write((byte)text.Length);
			_w.Write(Encoding.Unicode.GetBytes(text));
		}

		private void WithLength(Action<BinaryWriter> body)
		{
			MemoryStream part = new MemoryStream();
			BinaryWriter w = new BinaryWriter(part);
			body(w);
			w.Flush();
			_w.Write((ushort)part.Length);
			_w.Write(part.ToArray());
		}

		internal void EnvChange(byte type, string newValue, string oldValue)
		{
			_w.Write((byte)0xE3);
			WithLength(w =>
			{
				w.Write(type);
				w.Write((byte)newValue.Length);
				w.Write(Encoding.Unicode.GetBytes(newValue));
				w.Write((byte)oldValue.Length);
				w.Write(Encoding.Unicode.GetBytes(oldValue));
			});
		}

		internal void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
		{
			_w.Write((byte)0xE3);
			WithLength(w =>
			{
				w.Write(type);
				w.Write((byte)newValue.Length);
				w.Write(newValue);
				w.Write((byte)oldValue.Length);
				w.Write(oldValue);
			});
		}

		internal void LoginAck()
		{
			_w.Write((byte)0xAD);
			WithLength(w =>
			{
				w.Write((byte)1);
				w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
				w.Write((byte)"Microsoft SQL Server".Length);
				w.Write(Encoding.Unicode.GetBytes("Microsoft SQL Server"));
				w.Write(new byte[] { 10, 50, 0x17, 0x70 });
			});
		}

		internal void Error(int number, string message)
		{
			_w.Write((byte)0xAA);
			WithLength(w =>
			{
				w.Write(number);
				// Severity is always 16 and state 1, the server and procedure names stay empty and
				// the line is 1, where SQL Server reports the real ones.
				w.Write((byte)1);
				w.Write((byte)16);
				w.Write((ushort)message.Length);
				w.Write(Encoding.Unicode.GetBytes(message));
				w.Write((byte)0);
				w.Write((byte)0);
				w.Write(1);
			});
		}

		internal void ColumnMetadata(TdsColumn[] columns)
		{
			_w.Write((byte)0x81);
			_w.Write((ushort)columns.Length);
			foreach (TdsColumn column in columns)
			{
				// Each column carries user type 0 and flags with the nullable bit set, whatever
				// its declaration; SQL Server reports the column's real nullability.
				_w.Write(0);
				_w.Write((ushort)0x0009);
				column.WriteTypeInfo(_w);
				BVarChar(column.Name);
			}
		}

		internal void Row(TdsColumn[] columns, object[] values)
		{
			_w.Write((byte)0xD1);
			for (int i = 0; i < columns.Length; i++)
			{
				columns[i].WriteValue(_w, values[i]);
			}
		}

		internal void ReturnValue(ushort ordinal, RpcParameter parameter, object value)
		{
			_w.Write((byte)0xAC);
			_w.Write(ordinal);
			BVarChar(parameter.Name);
			_w.Write((byte)0x01);
			_w.Write(0);
			_w.Write((ushort)0x0009);
			parameter.Type.WriteTypeInfo(_w);
			parameter.Type.WriteValue(_w, value);
		}

		internal void ReturnStatus(int status)
		{
			_w.Write((byte)0x79);
			_w.Write(status);
		}

		internal void Done(byte token, ushort status, long rowCount)
		{
			Done(token, status, 0, rowCount);
		}

		/// <summary>
		/// A DONE token; the client counts the rows of an INSERT, UPDATE or DELETE (command 0xC3, 0xC5, 0xC4), not of a SELECT (0xC1).
		/// </summary>
		internal void Done(byte token, ushort status, ushort command, long rowCount)
		{
			_w.Write(token);
			_w.Write(status);
			_w.Write(command);
			_w.Write(rowCount);
		}
	}
}
