/*
 * Chooses the DbType for a CLR value. DataTypeConverter.Current holds a replaceable converter that
 * defaults to StandardDataTypeMapper, whose type table is built on first call. The lookup uses the
 * value's runtime type: null gives DbType.Object, enums fall back to Int32, and any type not in
 * the table throws.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace DBMapper
{
    public class StandardDataTypeMapper : DataTypeConverter
    {
        /// <summary>
        /// Stays null until initMapping first runs. It is keyed by exact type, so a subclass of a
        /// listed type does not match.
        /// </summary>
        private Dictionary<Type, DbType> typeMapping = null;
        private readonly object typeMappingLock = new object();
        /// <summary>
        /// Built lazily on first use, under a lock, so no thread reads it half-filled.
        /// </summary>
        private void initMapping()
        {
            lock (typeMappingLock)
            if (typeMapping == null)
            {
                typeMapping = new Dictionary<Type, DbType>();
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
                // A single char is treated as a fixed-length string.
                typeMapping[typeof(char)] = DbType.StringFixedLength;
                typeMapping[typeof(Guid)] = DbType.Guid;
                typeMapping[typeof(DateTime)] = DbType.DateTime;
                typeMapping[typeof(DateTimeOffset)] = DbType.DateTimeOffset;
                typeMapping[typeof(byte[])] = DbType.Binary;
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
            }
        }
                public override DbType GetDBType(object v)
        {
            initMapping();
            if (v == null)
                return DbType.Object;
            var type = v.GetType();
            if (typeMapping.ContainsKey(type))
                return typeMapping[type];
            else if (type.IsEnum)
                return DbType.Int32;
            else
                throw new Exception(string.Format("Type {0} can't be converted to database type",type.ToString()));

            }
    }

    public abstract class DataTypeConverter
    {
        private static DataTypeConverter current_;
        public static DataTypeConverter Current
        {
            // Setting Current to null makes the next read create a new StandardDataTypeMapper.
            get { return current_ ?? (current_ = new StandardDataTypeMapper()); }
            set { current_ = value; }
        }
        public abstract DbType GetDBType(object v);
    }
}
