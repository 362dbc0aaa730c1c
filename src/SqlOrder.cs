using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DBMapper
{
	/// <summary>
	/// Order helper
	/// </summary>
	public class SqlOrder<T> where T : new()
	{
		/// <summary>
		/// Get list of orders.
		/// </summary>
		public List<SqlOrder<T>> Orders
		{
			get
			{
				// Flattens the chain from this order onward; an order reached only through next_
				// never lists the ones before it.
				List<SqlOrder<T>> l = new List<SqlOrder<T>>();
				l.Add(this);
				if(next_ != null)
					l.AddRange(next_.Orders);
				return l;
			}
		}

		/// <summary>
		/// Ascending unless a type is given.
		/// </summary>
		SqlOrderType type_ = SqlOrderType.Asc;	// Order type
		Expression<Func<T,object>> property_;	// Property base for ordering
		SqlOrder<T> next_;						// Next order

		/// <summary>
		/// Create ordering
		/// </summary>
		public SqlOrder(Expression<Func<T,object>> property, SqlOrderType type = SqlOrderType.Asc)
		{
			type_ = type;
			property_ = property;
		}

		/// <summary>
		/// How to apply this order.
		/// </summary>
		public SqlOrderType Type
		{
			get
			{
				return type_;
			}
		}

		/// <summary>
		/// Property based ordering.
		/// </summary>
		public Expression<Func<T, object>> Property
		{
			get
			{
				return property_;
			}
		}

		/// <summary>
		/// Add next ordering
		/// </summary>
		public SqlOrder<T> Asc(Expression<Func<T,object>> property)
		{
			// Adds the order after the last one of the chain and returns this one, so chained calls
			// such as By(a).Asc(b).Desc(c) give a, b and c.
			Orders[Orders.Count - 1].next_ = By(property,SqlOrderType.Asc);
			return this;
		}

		/// <summary>
		/// Add next ordering
		/// </summary>
		public SqlOrder<T> Desc(Expression<Func<T,object>> property)
		{
			Orders[Orders.Count - 1].next_ = By(property,SqlOrderType.Desc);
			return this;
		}

		/// <summary>
		/// Create ordering
		/// </summary>
		public static SqlOrder<T> By(Expression<Func<T,object>> property, SqlOrderType type = SqlOrderType.Asc)
		{
			return new SqlOrder<T>(property,type);
		}
	}
}
