/*
 * Builds the WHERE condition of a query over PARENT. AND and OR append value comparisons to this
 * group and return it; ANDGroup and ORGroup start a nested group with one comparison, attach it
 * with the chosen separator, and return the nested group. ROOT returns the query.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DBMapper
{
	public class SQLWhereCriteriaGroup<PARENT> : SQLCriteriaGroup where PARENT : new()
	{
		private SQLQuery<PARENT> query_ = null;

		public SQLWhereCriteriaGroup(SQLQuery<PARENT> query)
		{
			this.query_ = query;
		}

		public SQLQuery<PARENT> ROOT
		{
			get { return query_; }
		}

		private SQLWhereCriteriaGroup<PARENT> AddCriteria<VAL>(Expression<Func<PARENT, VAL>> member, CriteriaOperator operation, object value)
		{
			var comparison = new SQLValueCriteria<PARENT, VAL>()
			{
				Query = query_,
				Value = value,
				Operation = operation,
				Member = member
			};
			// A separator is added here only when no AND or OR was added first; on an empty list
			// none is added.
			AddSeparator();
			List.Add(comparison);
			return this;
		}

		private SQLWhereCriteriaGroup<PARENT> AddCriteria(SQLWhereCriteriaGroup<PARENT> group)
		{
			AddSeparator();
			List.Add(group);
			return this;
		}

		public SQLWhereCriteriaGroup<PARENT> AND<VAL>(Expression<Func<PARENT, VAL>> member, CriteriaOperator operation, object value)
		{
			AddSeparator(new SQLCriteriaAnd());
			this.AddCriteria(member, operation, value);
			return this;
		}

		public SQLWhereCriteriaGroup<PARENT> ANDGroup<VAL>(Expression<Func<PARENT, VAL>> member, CriteriaOperator operation, object value)
		{
			// The comparison is the first item of the new group, so its AND adds no separator;
			// only the separator added next, before the group, joins it to this one.
			SQLWhereCriteriaGroup<PARENT> group = new SQLWhereCriteriaGroup<PARENT>(query_).AND(member, operation, value);
			AddSeparator(new SQLCriteriaAnd());
			AddCriteria(group);
			// Returning the nested group sends later chained calls into it.
			return group;
		}

		public SQLWhereCriteriaGroup<PARENT> ORGroup<VAL>(Expression<Func<PARENT, VAL>> member, CriteriaOperator operation, object value)
		{
			SQLWhereCriteriaGroup<PARENT> group = new SQLWhereCriteriaGroup<PARENT>(query_).AND(member, operation, value);
			AddSeparator(new SQLCriteriaOr());
			AddCriteria(group);
			return group;
		}

		public SQLWhereCriteriaGroup<PARENT> OR<VAL>(Expression<Func<PARENT, VAL>> member, CriteriaOperator operation, object value)
		{
			AddSeparator(new SQLCriteriaOr());
			this.AddCriteria(member, operation, value);
			return this;
		}
	}
}
