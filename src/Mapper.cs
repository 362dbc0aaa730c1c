/*
 * Maps column names to properties of T, reads and writes property values by column name, and
 * records which columns are identity, generated or part of unique indexes. Each entry is built
 * from a lambda such as x => x.Id, which getProperty turns into a PropertyInfo. Column names are
 * the keys of propertyMap, and the identity, generated and index lists hold those same names. A
 * property must be added with Map before AddUniqueIndex, AddGeneratedFields or
 * getKey(PropertyInfo) can use it; otherwise getKey throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Linq.Expressions;

namespace DBMapper
{
	public class Mapper<T> : IMapper where T : new()
	{
		private bool fieldsCaseInvariant = false;
		private string dbTable = "";

		private Dictionary<string, PropertyInfo> propertyMap = new Dictionary<string, PropertyInfo>();
		private List<string[]> uniqueIndexes = new List<string[]>();
		private List<string> identityFields = new List<string>();
		private List<string> generatedFields = new List<string>();

		public Mapper(bool caseInvariant = false, string table = null)
		{
			fieldsCaseInvariant = caseInvariant;
			// Only a null table falls back to the type name; an empty string is kept as the table
			// name.
			dbTable = (table != null) ? table : typeof(T).Name;
			// Registration uses Dictionary.Add in MapperStorage, so building a second Mapper for
			// the same T throws ArgumentException.
			MapperStorage.Add<T>(this);
		}

		public string GetField(PropertyInfo property)
		{
			return getKey(property);
		}
		public string DBTable
		{
			get { return dbTable; }
		}

		public String[] Fields
		{
			get
			{
				return propertyMap.Keys.ToArray();
			}
		}

		public bool IsIdentity(string field)
		{
			return identityFields.Contains(field);
		}

		public bool IsGenerated(string field)
		{
			return generatedFields.Contains(field);
		}

		public List<string[]> UniqueIndexes
		{
			get
			{
				// ToList gives the caller a new list, but the string arrays inside it are the same
				// instances held here.
				return uniqueIndexes.ToList();
			}
		}

		public void MapPropertyNames(params Expression<Func<T, object>>[] properties)
		{
			foreach (var property in properties)
				Map(property);
		}

		public void Map(Expression<Func<T, Object>> member, string dbColumn = null, bool isIdentity = false, bool isGenerated = false)
		{
			var property = getProperty(member);
			// A null or empty dbColumn uses the property name as the column; Dictionary.Add throws
			// on a repeated column. Example: Map(x => x.Id, "user_id", isIdentity: true) stores
			// "user_id" both here and in identityFields.
			propertyMap.Add((String.IsNullOrEmpty(dbColumn) ? property.Name : dbColumn), property);
			if (isIdentity)
				identityFields.Add(String.IsNullOrEmpty(dbColumn) ? property.Name : dbColumn);
			if (isGenerated)
				generatedFields.Add(String.IsNullOrEmpty(dbColumn) ? property.Name : dbColumn);
		}

		public PropertyInfo getProperty(Expression<Func<T, Object>> property)
		{
			LambdaExpression lambda = property;
			if (lambda == null)
				throw new ArgumentNullException("method");

			MemberExpression memberExpr = null;

			// A value-type property read through Func<T, object> is boxed, so x => x.Id with an
			// int Id has a Convert node whose operand is the member access.
			if (lambda.Body.NodeType == ExpressionType.Convert)
			{
				memberExpr =
					((UnaryExpression)lambda.Body).Operand as MemberExpression;
			}
			else if (lambda.Body.NodeType == ExpressionType.MemberAccess)
			{
				memberExpr = lambda.Body as MemberExpression;
			}

			if (memberExpr == null)
				throw new ArgumentException("method");

			// The cast throws InvalidCastException when the lambda selects a field rather than a
			// property.
			return (PropertyInfo)memberExpr.Member;
		}

		/// <summary>
		/// Same unwrapping as the object overload, for lambdas typed with the member's own type.
		/// </summary>
		public PropertyInfo getProperty<VAL>(Expression<Func<T, VAL>> property)
		{
			LambdaExpression lambda = property;
			if (lambda == null)
				throw new ArgumentNullException("method");

			MemberExpression memberExpr = null;

			if (lambda.Body.NodeType == ExpressionType.Convert)
			{
				memberExpr =
					((UnaryExpression)lambda.Body).Operand as MemberExpression;
			}
			else if (lambda.Body.NodeType == ExpressionType.MemberAccess)
			{
				memberExpr = lambda.Body as MemberExpression;
			}

			if (memberExpr == null)
				throw new ArgumentException("method");

			return (PropertyInfo)memberExpr.Member;
		}


		public void AddUniqueIndex(params Expression<Func<T, Object>>[] properties)
		{
			var list = new List<string>();
			foreach (var property in properties)
			{
				// getKey throws here if the property has not been mapped yet.
				list.Add(getKey(getProperty(property)));
			}
			// Calling with no expressions adds no index.
			if (list.Any())
				uniqueIndexes.Add(list.ToArray());
		}

		public void AddGeneratedFields(params Expression<Func<T,Object>>[] properties)
		{
			var list = new List<string>();
			foreach (var property in properties)
			{
				list.Add(getKey(getProperty(property)));
			}
			if (list.Any())
				generatedFields.AddRange(list.ToArray());
		}

		public Object GetValue(T item, string name)
		{
			// getKey returns null for a name that matches no column.
			var key = getKey(name);
			if (key == null)
				throw new Exception(string.Format("Property {0} not found", name));

			var property = propertyMap[key];

			return property.GetValue(item, null);
		}

		public void SetValue(T item, string name, Object value)
		{
			var key = getKey(name);
			if (key == null)
				throw new Exception(string.Format("Property {0} not found", name));

			var property = propertyMap[key];

			// A nullable property takes its underlying type, and null is set as it is.
			var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
			// Enums are built from an Int64 conversion, so a value read as int or long, e.g. 2,
			// becomes the enum member with value 2; ChangeType throws if the value cannot be
			// converted.
			if (value != null && type.IsEnum)
				value = Enum.ToObject(type, Convert.ToInt64(value));
			else if (value != null)
				value = Convert.ChangeType(value, type);
			
			property.SetValue(item, value, null);
		}

		private string getKey(string name)
		{
			// An exact match wins; otherwise, when case-insensitive, the first key equal after
			// lower-casing both sides is used, so "USERID" finds "UserId".
			if (propertyMap.ContainsKey(name))
				return name;
			else if (fieldsCaseInvariant)
				return propertyMap.Keys.FirstOrDefault(v => v.ToLower() == name.ToLower());
			else
				return null;
		}

		public string getKey(PropertyInfo property)
		{
			// Properties are compared by Name only, and the first column mapped to that name is
			// returned when one property has several columns.
			if (propertyMap.Values.ToList().TrueForAll(v => v.Name != property.Name))
				throw new Exception(string.Format("Property {0} not mapped yet", property.Name));

			return propertyMap.FirstOrDefault(p => p.Value.Name == property.Name).Key;
		}

	}
}
