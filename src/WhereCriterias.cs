using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DBMapper
{
	/// <summary>
	/// Where condition helper
	/// </summary>
	public class WhereCriterias : List<IWhereCriteria>, IWhereCriteria
	{
		/// <summary>
		/// Tells how the criteria in this group combine; the default is AND.
		/// </summary>
		bool or = false;	// When true, treat as "OR" criteria.

		/// <summary>
		/// When true, treat as "OR" criteria.
		/// </summary>
		public bool OR
		{
			get{ return or; }
			set{ or = value; }
		}

		/// <summary>
		/// Add where criteria
		/// </summary>
		public WhereCriterias Where<PARENT>(ISQLQuery query, Expression<Func<PARENT, bool>> criteria) where PARENT : new()
		{
			Add( WhereCriteria.Create<PARENT>(criteria, query) );
			return this;
		}

		/// <summary>
		/// Add where criteria
		/// </summary>
		public WhereCriterias Where<PARENT>(WhereCriterias criteria) where PARENT : new()
		{
			// The whole group is added as one nested criteria, which lets an OR group sit inside
			// an AND list.
			Add(criteria);
			return this;
		}
	}
}
