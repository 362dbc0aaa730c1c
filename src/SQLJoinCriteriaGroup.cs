/*
 * Builds the join condition of a joined query. Each comparison relates a member of JOINED to a
 * member of the parent query or of another given query, and is stored as an SQLMemberCriteria in
 * the inherited list with AND or OR separators between items. AND and OR add to this group and
 * return it for chaining; ANDGroup and ORGroup add a nested group and return that nested group, so
 * later calls go inside it. ROOT leads back to the join.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DBMapper
{
	public class SQLJoinCriteriaGroup<JOINED, PARENT> : SQLCriteriaGroup where JOINED : new() where PARENT : new()
	{
		private SQLQuery<JOINED> joinedQuery = null;
		private SQLQuery<PARENT> parentQuery = null;
		private JoinedQuery<JOINED, PARENT> join = null;

		public SQLJoinCriteriaGroup(SQLQuery<JOINED> query, SQLQuery<PARENT> parentQuery, JoinedQuery<JOINED, PARENT> join)
		{
			this.joinedQuery = query;
			this.parentQuery = parentQuery;
			this.join = join;
		}

		public JoinedQuery<JOINED, PARENT> ROOT
		{
			get { return join; }
		}

		private SQLJoinCriteriaGroup<JOINED, PARENT> AddCriteria<REFERRED, VAL>(SQLQuery<REFERRED> referredQuery, Expression<Func<JOINED, VAL>> joinedMember, CriteriaOperator operation, Expression<Func<REFERRED, VAL>> referredMember) where REFERRED : new()
		{
			var comparison = new SQLMemberCriteria<JOINED, REFERRED, VAL>()
			{
				Operation = operation,
				JoinedMember = joinedMember,
				ReferredMember = referredMember,
				ReferredQuery = referredQuery,
				JoinedQuery = joinedQuery
			};
			// The public AND and OR have already added their separator, so this call adds nothing
			// then; it supplies an AND when AddCriteria follows a comparison directly. On an empty
			// list neither call adds one, so the first comparison has no leading separator.
			AddSeparator();
			List.Add(comparison);
			return this;
		}

		public SQLJoinCriteriaGroup<JOINED, PARENT> AND<REFERRED, VAL>(SQLQuery<REFERRED> query, Expression<Func<JOINED, VAL>> member1, CriteriaOperator operation, Expression<Func<REFERRED, VAL>> member2) where REFERRED : new()
		{
			AddSeparator(new SQLCriteriaAnd());
			this.AddCriteria(query, member1, operation, member2);
			return this;
		}

		public SQLJoinCriteriaGroup<JOINED, PARENT> OR<REFERRED, VAL>(SQLQuery<REFERRED> query, Expression<Func<JOINED, VAL>> member1, CriteriaOperator operation, Expression<Func<REFERRED, VAL>> member2) where REFERRED : new()
		{
			AddSeparator(new SQLCriteriaOr());
			this.AddCriteria(query, member1, operation, member2);
			return this;
		}

		public SQLJoinCriteriaGroup<JOINED, PARENT> AND<VAL>(Expression<Func<JOINED, VAL>> member1, CriteriaOperator operation, Expression<Func<PARENT, VAL>> member2)
		{
			AddSeparator(new SQLCriteriaAnd());
			this.AddCriteria(parentQuery, member1, operation, member2);
			return this;
		}

		public SQLJoinCriteriaGroup<JOINED, PARENT> OR<VAL>(Expression<Func<JOINED, VAL>> member1, CriteriaOperator operation, Expression<Func<PARENT, VAL>> member2)
		{
			AddSeparator(new SQLCriteriaOr());
			this.AddCriteria(parentQuery, member1, operation, member2);
			return this;
		}

		public SQLJoinCriteriaGroup<JOINED, PARENT> ANDGroup<VAL>(Expression<Func<JOINED, VAL>> member1, CriteriaOperator operation, Expression<Func<PARENT, VAL>> member2)
		{
			// The parent query is the side that member2 refers to.
			return ANDGroup(parentQuery, member1, operation, member2);
		}

		public SQLJoinCriteriaGroup<JOINED, PARENT> ANDGroup<REFERRED, VAL>(SQLQuery<REFERRED> query, Expression<Func<JOINED, VAL>> member1, CriteriaOperator operation, Expression<Func<REFERRED, VAL>> member2) where REFERRED : new()
		{
			SQLJoinCriteriaGroup<JOINED, PARENT> group = new SQLJoinCriteriaGroup<JOINED, PARENT>(joinedQuery, parentQuery, join);
			// The nested group is empty, so its first comparison gets no separator; the AND only
			// matters here, before the group.
			group.AND(query, member1, operation, member2);

			AddSeparator(new SQLCriteriaAnd());
			List.Add(group);
			// The nested group is returned, so later chained calls add to it; use ROOT to return
			// to the join.
			return group;
		}

		public SQLJoinCriteriaGroup<JOINED, PARENT> ORGroup<VAL>(Expression<Func<JOINED, VAL>> member1, CriteriaOperator operation, Expression<Func<PARENT, VAL>> member2)
		{
			return ORGroup(parentQuery, member1, operation, member2);
		}

		public SQLJoinCriteriaGroup<JOINED, PARENT> ORGroup<REFERRED, VAL>(SQLQuery<REFERRED> query, Expression<Func<JOINED, VAL>> member1, CriteriaOperator operation, Expression<Func<REFERRED, VAL>> member2) where REFERRED : new()
		{
			SQLJoinCriteriaGroup<JOINED, PARENT> group = new SQLJoinCriteriaGroup<JOINED, PARENT>(joinedQuery, parentQuery, join);
			// AND on the empty nested group adds no separator, so the OR applies only between this
			// group and the item before it.
			group.AND(query, member1, operation, member2);

			AddSeparator(new SQLCriteriaOr());
			List.Add(group);
			return group;
		}

	}
}
