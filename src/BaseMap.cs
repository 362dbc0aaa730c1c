/*
 * Describes how a type T maps to a table: its list of MappedProperty columns, the table name and
 * its unique indexes. A subclass builds these up through Map, MapAll, MapFrom, Table and
 * AddUniqueIndex. Lookups by property or column name use two dictionaries that BuildIndex fills
 * lazily, and each change to the column list clears isIndexed so the next lookup rebuilds them.
 * GetValue, SetValue, IsDefaultValue and Copy all go through these lookups. SetValue also converts
 * raw database values to the property's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DBMapper
{

    public class BaseMap<T> : IMap where T : new()
    {
        /// <summary>
        /// Static per closed T. When it is set before the map is built, it takes precedence over
        /// both the class name and any later Table call.
        /// </summary>
        public static string OverrideTable { get; set; }
        List<MappedProperty> columns = new List<MappedProperty>();
        List<MappedProperty[]> uniqueIndexes = new List<MappedProperty[]>();
        string dbTable = "";
        public List<MappedProperty[]> UniqueIndexes
        {
            get { return uniqueIndexes; }
        }
        protected void Add(MappedProperty pm)
        {
            isIndexed = false;
            columns.Add(pm);
        }

        public string DBTable
        {
            // When SQLCommand.GetDynamicTable is set, the stored name is passed through it on
            // every read.
            get { return SQLCommand.GetDynamicTable != null ? SQLCommand.GetDynamicTable(dbTable) : dbTable; }
        }

        protected BaseMap()
        {
            // The default table name is T's class name; for example, a type named Order maps to
            // table Order.
            dbTable = OverrideTable == null ? typeof(T).Name : OverrideTable;
        }

        public BaseMap<T> Table(string table)
        {
            dbTable = OverrideTable == null ? table : OverrideTable;
            return this;
        }

        /// <summary>
        /// When true, column lookups upper-case both the stored and the requested names.
        /// Property-name lookups ignore case regardless of this setting.
        /// </summary>
        bool fieldsCaseInvariant = true;

        public BaseMap<T> CaseInvariant(bool invariant)
        {
            fieldsCaseInvariant = invariant;
            return this;
        }

        /// <summary>
        /// Copies the parent type's columns and unique indexes onto T, matching properties by name.
        /// A parent column with no same-named property on T is dropped.
        /// </summary>
        public void MapFrom<PARENT>() where PARENT : new()
        {
            var parentMap = MapStorage.Get<PARENT>();
            // Copies the parent's case setting; an identity column gets the default of T's own
            // property type.
            CaseInvariant(parentMap.fieldsCaseInvariant);
            var cols = parentMap.Columns;
            foreach (var pm in cols)
            {
                var prop = typeof(T).GetProperty(pm.Property.Name);
                if (prop != null)
                {
                    var newMap = new MappedProperty
                    {
                        Property = prop,
                        ColumnName = pm.ColumnName,
                        IsGenerated = pm.IsGenerated,
                        IsIdentity = pm.IsIdentity
                    };
                    if (newMap.IsIdentity)
                        newMap.Identity();
                    Add(newMap);
                }
            }

            foreach (var ui in MapStorage.Get<PARENT>().UniqueIndexes)
            {
                // An index with a property missing on T is skipped.
                var properties = ui.Select(i => typeof(T).GetProperty(i.Property.Name)).Where(p => p != null).ToList();
                if (properties.Count == ui.Length)
                    AddUniqueIndex(properties);
            }
        }


        /// <summary>
        /// Adds one column per expression, named after its property. Only the last entry is
        /// returned, so a single-member call can chain Identity, Generated or Column. With no
        /// members it returns null.
        /// </summary>
        public MappedProperty Map(params Expression<Func<T, object>>[] members)
        {
            isIndexed = false;
            MappedProperty pm = null;
            foreach(var e in members)
            {
                var prop = getProperty(e);
                pm = new MappedProperty
                {
                    Property = prop,
                    ColumnName = prop.Name
                };
                Add(pm);
            }
            return pm;
        }

        /// <summary>
        /// Maps only auto-properties: a property needs public, compiler-generated get and set
        /// accessors. Excluded, already mapped and interface-typed properties are skipped, as are
        /// class types whose full name does not start with System. For example, a string property
        /// (System.String) is mapped, while a property of a user class is skipped.
        /// </summary>
        public void MapAll(params Expression<Func<T, object>>[] except)
        {
            var colList = new List<string>();

            foreach (var c in except)
            {
                var p = getProperty(c);
                colList.Add(p.Name);
            }

            foreach (var property in typeof(T).GetProperties())
            {
                if (colList.Contains(property.Name))
                    continue;
                // Mapping a property with Map after MapAll would list it twice, and BuildIndex
                // would then throw on the duplicate key. So Map calls must come first.
                if (columns.Any(c => c.Property.Name == property.Name))
                    continue;
                if (property.PropertyType.IsInterface)
                    continue;
                if (property.PropertyType.IsClass && !property.PropertyType.FullName.StartsWith("System"))
                    continue;
                var mget = property.GetGetMethod();
                var mset = property.GetSetMethod();
                if (mset == null || mget == null)
                    continue;
                if (!mget.GetCustomAttributes(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), true).Any())
                    continue;
                if (!mset.GetCustomAttributes(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), true).Any())
                    continue;
                var pm = new MappedProperty
                {
                    Property = property,
                    ColumnName = property.Name
                };
                Add(pm);
            }
        }

        /// <summary>
        /// Accepts x =&gt; x.Prop as is, or wrapped in a Convert node, which appears when a
        /// value-type property is boxed to object. Any other body throws ArgumentException, and a
        /// field access fails the cast to PropertyInfo.
        /// </summary>
        PropertyInfo getProperty(System.Linq.Expressions.Expression<Func<T, object>> property)
        {
            LambdaExpression lambda = property;
            if (lambda == null)
                throw new ArgumentNullException("method");

            MemberExpression memberExpression=null;
            if (lambda.Body.NodeType == ExpressionType.Convert)
            {
                memberExpression = lambda.Body is UnaryExpression ? ((UnaryExpression)lambda.Body).Operand as MemberExpression : null;
            }
            else if (lambda.Body.NodeType == ExpressionType.MemberAccess)
            {
                memberExpression = lambda.Body as MemberExpression;
            }

            if (memberExpression == null)
                throw new ArgumentException("method");

            return (PropertyInfo)memberExpression.Member;
        }

        /// <summary>
        /// False whenever the column list has changed since the dictionaries were last filled.
        /// </summary>
        bool isIndexed = false;
        Dictionary<string, MappedProperty> byColumn = new Dictionary<string, MappedProperty>();
        Dictionary<string, MappedProperty> byPropertyName = new Dictionary<string, MappedProperty>();

        private void BuildIndex(bool force = false)
        {
            if (!isIndexed || force)
            {
                byColumn.Clear();
                byPropertyName.Clear();
                foreach(var c in columns)
                {
                    // Dictionary.Add throws if two columns share a column name (compared
                    // upper-cased when case-insensitive) or two entries share a property name.
                    byColumn.Add(fieldsCaseInvariant ? c.ColumnName.ToUpper() : c.ColumnName, c);
                    byPropertyName.Add(c.Property.Name.ToUpper(), c);
                }
                isIndexed = true;
            }
        }

        public MappedProperty[] Columns
        {
            // Returns a copy, so callers cannot change the map's own list through it.
            get { return columns.ToArray(); }

        }

        public MappedProperty GetByPropertyName(string propertyName)
        {
            BuildIndex(false);
            // Unlike GetByColumnName, an unknown name throws KeyNotFoundException here instead of
            // returning null.
            return byPropertyName[propertyName.ToUpper()];
        }

        public MappedProperty GetByColumnName(string field)
        {
            BuildIndex(false);
            var f = fieldsCaseInvariant ? field.ToUpper() : field;
            // An unmapped column yields null.
            return byColumn.ContainsKey(f) ? byColumn[f] : null;
        }

        public MappedProperty[] ToColumns(params Expression<Func<T, object>>[] properties)
        {
            BuildIndex(false);
            // Null or empty input gives an empty array, not every column.
            if (properties == null || !properties.Any())
                return new MappedProperty[] { };
            else
                return properties.Select(p => GetByPropertyName(getProperty(p).Name)).ToArray();
        }

        /// <summary>
        /// Each property must already be mapped or the lookup throws, so unique indexes must be
        /// added after their columns. An empty list adds nothing.
        /// </summary>
        protected void AddUniqueIndex(List<PropertyInfo> properties)
        {
            var cols = new List<MappedProperty>();
            foreach(var i in properties)
                cols.Add(GetByPropertyName(i.Name));
            if(cols.Any()) uniqueIndexes.Add(cols.ToArray());
        }

        public void AddUniqueIndex(params Expression<Func<T, object>>[] properties)
        {
            AddUniqueIndex(properties.Select(p => getProperty(p)).ToList());
        }

        /// <summary>
        /// True when the property holds its column's DefaultValue. If no DefaultValue is set, only
        /// null counts as default. Example: an int identity column has DefaultValue 0, so an item
        /// whose Id is 0 counts as default.
        /// </summary>
        public bool IsDefaultValue(T item, PropertyInfo prop)
        {
            var column = GetByPropertyName(prop.Name);
            if (column == null)
                throw new Exception(string.Format("Property {0} not found", prop.Name));

            var val = column.Property.GetValue(item, null);
            if (column.DefaultValue == null)
                return val == null;
            return column.DefaultValue.Equals(val);
        }

        public object GetValue(T item, PropertyInfo prop)
        {
            var column = GetByPropertyName(prop.Name);
            if (column == null)
                throw new Exception(string.Format("Property {0} not found", prop.Name));
            return column.Property.GetValue(item, null);
        }

        public void SetValue(T item, PropertyInfo prop, object value)
        {
            var column = GetByPropertyName(prop.Name);
            if (column == null)
                throw new Exception(string.Format("Property {0} not found", prop.Name));

            // Enums, plain or nullable, are built from the value's Int64 form, so a stored 2
            // becomes the member whose value is 2. Other values go through Convert.ChangeType to
            // the type itself, or to its underlying type if nullable; for example, a long 5
            // becomes an int? holding 5. A null value is assigned unchanged.
            var underlyingType = Nullable.GetUnderlyingType(prop.PropertyType);
            if(value != null)
            {
                if (underlyingType != null && underlyingType.IsEnum)
                    value = Enum.ToObject(underlyingType, Convert.ToInt64(value));
                else if (prop.PropertyType.IsEnum)
                    value = Enum.ToObject(prop.PropertyType, Convert.ToInt64(value));
                else
                {
                    var type = prop.PropertyType;
                    if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                        type = Nullable.GetUnderlyingType(type);
                    value = Convert.ChangeType(value, type);
                }
            }

            prop.SetValue(item, value, null);
        }

        public void Copy(T source, T destination)
        {
            // Driven by this map's columns, so properties that are not mapped stay untouched on
            // the destination.
            foreach (var field in this.Columns)
            {
                var val = GetValue(source, field.Property);
                SetValue(destination, field.Property, val);
            }
        }
    }

}
