/*
 * Models one join between a parent query and a joined query. The constructor fixes both queries
 * and the join type. Repeated ON calls then append conditions built from a lambda over both row
 * types. Consumers read the pair, the kind of join and the collected conditions through
 * IJoinedQuery.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DBMapper
{
    public interface IJoinedQuery
    {       
        ISQLQuery Query { get; }
        List<ISQLQuery> Queries { get; }
        JoinType GetJoinType { get; }    
        OnCriterias OnCriterias { get; }                
    }

    /// <summary>
    /// Join of a query of JOINED to its parent query of PARENT.
    /// </summary>
    public class JoinedQuery<JOINED, PARENT> : IJoinedQuery where JOINED : new() where PARENT : new()
    {
        SQLQuery<PARENT> parent_;
        SQLQuery<JOINED> query_;
        JoinType joinType_;
        OnCriterias onCriterias_ = new OnCriterias();

        public JoinedQuery(SQLQuery<PARENT> parent, SQLQuery<JOINED> query, JoinType joinType)
        {
            parent_ = parent;
            query_ = query;
            joinType_ = joinType;
        }

        /// <summary>
        /// Add on criteria
        /// </summary>
        public JoinedQuery<JOINED, PARENT> ON(Expression<Func<PARENT, JOINED, bool>> on)
        {
            // Each call appends one criterion, so chained ON calls combine into several
            // conditions. Returning this is what allows the chaining.
            onCriterias_.Add(OnCriteria.Create(on, parent_, query_));
            return this;
        }

        public ISQLQuery Query
        {
            get { return query_; }
        }

        public List<ISQLQuery> Queries
        {
            // Builds a new list on every read, parent first, so changes made to that list don't
            // reach this join.
            get { return new List<ISQLQuery>() { parent_, query_ }; }
        }

        public JoinType GetJoinType
        {
            get { return joinType_; }
        }

        public OnCriterias OnCriterias
        {
            get { return onCriterias_; }
        }
    }

    public interface IOnCriteria
    {
        List<ISQLQuery> Queries { get; }  
    }

    public enum JoinType
    {
        Inner,
        LeftOuter
    }    
}
