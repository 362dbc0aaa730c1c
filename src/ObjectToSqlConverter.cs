/*
 * Turns CLR values into SQL literal text and into DbType values for parameters. The static
 * Converter field holds the instance in use; the standard implementation quotes strings, dates and
 * binary data, writes enums as numbers, and looks up DbType in a table built on first use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace DBMapper
{
	public abstract class ObjectToSqlConverter
	{
		/// <summary>
		/// Assigning another subclass to this public static field changes conversion for every
		/// caller that reads it.
		/// </summary>
		public static ObjectToSqlConverter Converter = new StandardObjectToSqlConverter();

		public abstract string Value(object value);
		public abstract DbType GetDBType(object v);
	}

	public class StandardObjectToSqlConverter : ObjectToSqlConverter
	{
		public override string Value(object value)
		{
			// Null becomes the unquoted keyword null.
			if (value == null)
				return "null";
			else if (value.GetType() == typeof(byte[]))
				return string.Format("'{0}'", Convert.ToBase64String((byte[])value));
			else if (value.GetType() == typeof(string))
				return string.Format("'{0}'", (value as string).Replace("\\", "\\\\").Replace("'", "''"));
			else if (value.GetType() == typeof(DateTime))
				return string.Format("'{0}'", ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
			else if (value.GetType() == typeof(DateTime?))
				return string.Format("'{0}'", ((DateTime?)value).Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
			else if (value is Guid || value is char)
				return Value(value.ToString());
			else if (value is Enum)
				return ((Enum)value).ToString("D");
			else
				return string.Format(CultureInfo.InvariantCulture, "{0}", value);
		}

		/// <summary>
		/// Stays null until the first GetDBType call fills it.
		/// </summary>
		private Dictionary<Type, DbType> typeMapping = null;
		private readonly object typeMappingLock = new object();

		/// <summary>
		/// Builds the table lazily on first use, under a lock; it is filled only once per instance.
		/// </summary>
		private void initMapping()
		{
			// The null check runs inside the lock, so two threads calling at once build the table
			// once.
			lock (typeMappingLock)
			if (typeMapping == null)
			{
				typeMapping = new Dictionary<Type, DbType>();
				#region
				typeMapping[typeof(byte)] = DbType.Byte;
				typeMapping[typeof(sbyte)] = DbType.SByte;
				typeMapping[typeof(short)] = DbType.Int16;
				typeMapping[typeof(ushort)] = DbType.UInt16;
				typeMapping[typeof(int)] = DbType.Int32;
				typeMapping[typeof(uint)] = DbType.UInt32;
				typeMapping[typeof(long)] = DbType.Int64;
				typeMapping[typeof(ulong)] = DbType.UInt64;
				typeMapping[typeof(float)] = DbType.Single;
				typeMapping[typeof(double)] = DbType.Double;
				typeMapping[typeof(decimal)] = DbType.Decimal;
				typeMapping[typeof(bool)] = DbType.Boolean;
				typeMapping[typeof(string)] = DbType.String;
				typeMapping[typeof(char)] = DbType.StringFixedLength;
				typeMapping[typeof(Guid)] = DbType.Guid;
				typeMapping[typeof(DateTime)] = DbType.DateTime;
				typeMapping[typeof(DateTimeOffset)] = DbType.DateTimeOffset; 
				typeMapping[typeof(byte[])] = DbType.Binary;

				// Nullable types map to the same DbType as their underlying types.
				typeMapping[typeof(byte?)] = DbType.Byte;
				typeMapping[typeof(sbyte?)] = DbType.SByte;
				typeMapping[typeof(short?)] = DbType.Int16;
				typeMapping[typeof(ushort?)] = DbType.UInt16;
				typeMapping[typeof(int?)] = DbType.Int32;
				typeMapping[typeof(uint?)] = DbType.UInt32;
				typeMapping[typeof(long?)] = DbType.Int64;
				typeMapping[typeof(ulong?)] = DbType.UInt64;
				typeMapping[typeof(float?)] = DbType.Single;
				typeMapping[typeof(double?)] = DbType.Double;
				typeMapping[typeof(decimal?)] = DbType.Decimal;
				typeMapping[typeof(bool?)] = DbType.Boolean;
				typeMapping[typeof(char?)] = DbType.StringFixedLength;
				typeMapping[typeof(Guid?)] = DbType.Guid;
				typeMapping[typeof(DateTime?)] = DbType.DateTime;
				typeMapping[typeof(DateTimeOffset?)] = DbType.DateTimeOffset; 
				#endregion
			}
		}

		public override DbType GetDBType(object v)
		{
			// Called on every lookup; after the first call it only takes the lock and finds the
			// table already built.
			initMapping();

			// Null has no type to look up, so it maps to DbType.Object.
			if (v == null)
				return DbType.Object;
			else
			{
				Type t = v.GetType();
				if (typeMapping.ContainsKey(t))
					return typeMapping[t];
				else if (t.IsEnum)
					return DbType.Int32;
				throw new Exception(string.Format("Type {0} can't be converted to database type", t.ToString()));
			}
		}

	}

}
