using System;

using Retina;

namespace Retina.DataStore.MySql
{
	/// <summary>
	/// The column types of MySQL 4 for Retina's data types.
	/// </summary>
	public partial class MySql4DataStoreBuilder
	{
		public override string GetColumnTypeDdl(BaseDataType storageType, ref int storageLength)
		{
			// A length is written after the type only where it is kept above zero.
			switch (storageType.BaseTypeName)
			{
				case "Boolean":
					storageLength = 1;
					return "TINYINT";
				case "Byte":
					storageLength = 0;
					return "TINYINT UNSIGNED";
				case "Int16":
					return "SMALLINT";
				case "UInt16":
					return "SMALLINT UNSIGNED";
				case "Int32":
					return "INT";
				case "UInt32":
					return "INT UNSIGNED";
				case "Int64":
				case "TimeSpan":
					return "BIGINT";
				case "UInt64":
					return "BIGINT UNSIGNED";
				case "Single":
					return "FLOAT";
				case "Double":
					return "DOUBLE";
				case "Decimal":
					return "DECIMAL(19,4)";
				case "Char":
					return "CHAR";
				case "String":
					if (storageType.IsLongText)
					{
						storageLength = 0;
						return "LONGTEXT";
					}
					return "VARCHAR";
				case "Guid":
					// 32 hex digits, as the persister sends Guids.
					storageLength = 0;
					return "CHAR(32)";
				case "DateTime":
					return "DATETIME";
				case "Stream":
				case "Object":
				case "Byte[]":
					storageLength = 0;
					return "LONGBLOB";
				case "Timestamp":
					// Set by the server on every insert and update, to the microsecond.
					storageLength = 0;
					return "TIMESTAMP(6) DEFAULT CURRENT_TIMESTAMP(6) ON UPDATE CURRENT_TIMESTAMP(6)";
				default:
					throw new Exception("Could not map " + storageType.BaseTypeName + " to a MySQL type");
			}
		}
	}
}
