/*
 * Describes one mapped column: the property it reads and writes, its column name, its identity and
 * generated flags, and the value treated as unset. Identity, Generated and Column return the same
 * instance so they can chain after BaseMap.Map, as in Map(x => x.Id).Identity().
 */
using System;
using System.Reflection;

namespace DBMapper
{
    public class MappedProperty
    {
        public PropertyInfo Property { get; set; }

        public string ColumnName { get; set; }

        public bool IsGenerated { get; set; }
        public bool IsIdentity { get; set; }
        public object DefaultValue { get; set; }

        public MappedProperty Identity()
        {
            IsIdentity = true;
            // Value types get their type's default, such as 0 for int, which IsDefaultValue
            // compares against. Reference types keep a null DefaultValue.
            if (Property.PropertyType.IsValueType)
                DefaultValue = Activator.CreateInstance(Property.PropertyType);
            return this;
        }

        public MappedProperty Generated()
        {
            IsGenerated = true;
            return this;
        }

        public MappedProperty Column(string column)
        {
            ColumnName = column;
            return this;
        }

    }
}
