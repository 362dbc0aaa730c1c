/*
 * Holds one comparison of a member of T against a constant Value within a query. GetField resolves
 * the column name through the registered mapper each time it is read, throwing if no mapper exists
 * or the member is not mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DBMapper
{
	public class SQLValueCriteria<T, VAL> : ISQLValueCriteria, ISQLCriteria where T : new()
	{
		/// <summary>
		/// The list holds only this comparison's query.
		/// </summary>
		public List<ISQLQuery> GetQueries => new List<ISQLQuery> { Query };

		public ISQLQuery GetQuery
		{
			get
			{
				return Query;
			}
		}

		public string GetField
		{
			get
			{
				var mapper = MapperStorage.Get<T>();
				// Uses the generic getProperty overload, since Member is typed with VAL.
				return mapper.getKey(mapper.getProperty(Member));
			}
		}

		public SQLQuery<T> Query { get; set; }
		public Object Value { get; set; }
		public CriteriaOperator Operation { get; set; }
		public Expression<Func<T, VAL>> Member { get; set; }
	}
}
