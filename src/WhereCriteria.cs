using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DBMapper
{
	/// <summary>
	/// A where criteria, or a group of them
	/// </summary>
	public interface IWhereCriteria
	{
	}

	/// <summary>
	/// Where Criteria
	/// </summary>
	public class WhereCriteria : IWhereCriteria
	{
		/// <summary>
		/// Lambda parameter names in declaration order.
		/// </summary>
		List<string> parameters;	// Parameters in critiera
		Expression criteria_;		// Carry out critiria
		ISQLQuery query_;			// Query to take criteria

		/// <summary>
		/// Create WhereCriteria
		/// </summary>
		public static WhereCriteria Create<PARENT>(Expression<Func<PARENT,bool>> criteria, ISQLQuery query) where PARENT : new()
		{
			// The body is kept apart from the parameter names; the names are needed to tell which
			// lambda parameter refers to the query.
			return new WhereCriteria()
			{
				criteria_ = criteria.Body,
				parameters = criteria.Parameters.Select(s => s.Name).ToList(),
				query_ = query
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
		/// Query that would be applied
		/// </summary>
		public ISQLQuery Query
		{
			get{ return query_; }
		}

		/// <summary>
		/// Criteria expression parameters.
		/// </summary>
		public List<string> ExpressionParameters
		{
			get { return parameters; }
		}
	}
}
