using System;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace DBMapper
{
	/// <summary>
	/// SQL query helper
	/// </summary>
	public class SQLQuery<T> : ISQLQuery where T : new()
	{
		string table_;										// Target table name
		bool distinct_ = false;								// Distinct (when true, discriminate)
		protected WhereCriterias where_;					// Where condition
		List<IJoinedQuery> joins_ = new List<IJoinedQuery>();	// Join criteria
		JoinType defaultJoinType = JoinType.Inner;				// Default join type

		/// <summary>
		/// Table name to find.
		/// </summary>
		public string QueryTable
		{
			// A null table name falls back to the table mapped for T.
			get{ return table_ == null ? MapStorage.Table<T>() : table_; }
		}

		/// <summary>
		/// Base class of search.
		/// </summary>
		public Type BaseType
		{
			get{ return typeof(T);}
		}

		/// <summary>
		/// Join criteria
		/// </summary>
		public List<IJoinedQuery> Joins
		{
			get{ return joins_; }
		}

		/// <summary>
		/// Where condition
		/// </summary>
		public WhereCriterias WhereList
		{
			get{ return where_; }
		}

		/// <summary>
		/// Sort by
		/// </summary>
		public SqlOrder<T> Order {get;set;}

		/// <summary>
		/// Apply only mapped columns
		/// </summary>
		public bool SelectOnlyMappedColumns {get;set;}

		/// <summary>
		/// Whether select distinct.
		/// </summary>
		public bool IsDistinct
		{
			get{ return distinct_;}
		}

		/// <summary>
		/// Select distinct
		/// </summary>
		public SQLQuery<T> Distinct
		{
			// Reading this property is not side-free: it turns DISTINCT on and returns the same
			// query so calls can chain.
			get
			{
				distinct_ = true;
				return this;
			}
		}

		/// <summary>
		/// Join as Left Outer join
		/// </summary>
		public SQLQuery<T> Left
		{
			get
			{
				// Only joins created after this call use the join type; joins already added keep
				// their own.
				defaultJoinType = JoinType.LeftOuter;
				return this;
			}
		}

		/// <summary>
		/// Join as inner join
		/// </summary>
		public SQLQuery<T> Inner
		{
			get
			{
				defaultJoinType = JoinType.Inner;
				return this;
			}
		}

		/// <summary>
		/// Search result domain filter
		/// </summary>
		public int? Limit {get;set;}

		/// <summary>
		/// Search result domain filter
		/// </summary>
		public int? Start {get;set;}

		/// <summary>
		/// Create query of table
		/// </summary>
		public SQLQuery(string table = null)
		{
			table_ = table;
			where_ = new WhereCriterias();
		}

		/// <summary>
		/// Create join query
		/// </summary>
		public JoinedQuery<T1, T> Join<T1>(SQLQuery<T1> query, Expression<Func<T,T1,bool>> on = null) where T1 : new()
		{
			return Join(query,null,on);
		}

		/// <summary>
		/// Create join query
		/// </summary>
		public JoinedQuery<T1, T> Join<T1>(Expression<Func<T1, bool>> where, Expression<Func<T, T1, bool>> on = null) where T1 : new()
		{
			return Join<T1>(null,where,on);
		}

		/// <summary>
		/// Create join query
		/// </summary>
		public JoinedQuery<T1, T> Join<T1>(Expression<Func<T, T1, bool>> on) where T1 : new()
		{
			return Join<T1>(null,null,on);
		}

		/// <summary>
		/// Create join query
		/// </summary>
		private JoinedQuery<T1, T> Join<T1>(SQLQuery<T1> query = null, Expression<Func<T1, bool>> where = null, Expression<Func<T, T1, bool>> on = null) where T1 : new()
		{
			// With no query given, a new query on T1's mapped table is created; the where filter
			// is added to that joined query, not to this one.
			if(query == null)
				query = new SQLQuery<T1>();

			if(where != null)
				query.Where(where);

			// The join is registered before ON is applied, so the join exists even when no ON
			// condition is given.
			JoinedQuery<T1, T> joined = new JoinedQuery<T1, T>(this,query,defaultJoinType);
			joins_.Add(joined);

			if (on != null)
				joined.ON(on);
			
			return joined;
		}

		/// <summary>
		/// Add where criterias
		/// </summary>
		public SQLQuery<T> Where(Expression<Func<T, bool>> criterias)
		{
			where_.Where<T>(this, criterias);
			return this;
		}

		/// <summary>
		/// Add where criterias
		/// </summary>
		public SQLQuery<T> Where(WhereCriterias criterias)
		{
			where_.Where<T>(criterias);
			return this;
		}
	}
}
