using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DBMapper
{
	/// <summary>
	/// Criteria helper class
	/// </summary>
	public class OnCriteria : IOnCriteria
	{
		/// <summary>
		/// Parameter names in declaration order, the first for query1 and the second for query2.
		/// </summary>
		List<string> parameters;	// Parameters in critiera
		Expression criteria_;		// Carry out critiria
		ISQLQuery query1_;			// Query to take criteria
		ISQLQuery query2_;			// Query to take criteria

		/// <summary>
		/// Create OnCriteria
		/// </summary>
		public static OnCriteria Create<T1,T2>(Expression<Func<T1,T2,bool>> criteria, SQLQuery<T1> query1, SQLQuery<T2> query2) where T1 : new() where T2 : new()
		{
			// Only the lambda body and its parameter names are kept; the names tell a translator
			// which parameter belongs to query1 and which to query2.
			return new OnCriteria()
			{
				criteria_ = criteria.Body,
				parameters = criteria.Parameters.Select(s => s.Name).ToList(),
				query1_ = query1,
				query2_ = query2
			};
		}

		/// <summary>
		/// Query expression
		/// </summary>
		public Expression Expression
		{
			get{ return criteria_; }
		}

		/// <summary>
		/// Query 1 is taken the criteria.
		/// </summary>
		public ISQLQuery Query1
		{
			get{ return query1_; }
		}

		/// <summary>
		/// Query 2 is taken the criteria.
		/// </summary>
		public ISQLQuery Query2
		{
			get{ return query2_; }
		}

		/// <summary>
		/// Criteria expression parameters.
		/// </summary>
		public List<string> ExpressionParameters
		{
			get { return parameters; }
		}

		/// <summary>
		/// List of queries
		/// </summary>
		public List<ISQLQuery> Queries
		{
			// A new list is built on every read, so adding to it never changes Query1 or Query2.
			get{ return new List<ISQLQuery>(){Query1,Query2}; }
		}
	}
}
