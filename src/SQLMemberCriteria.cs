/*
 * A criterion comparing a member of T1 in JoinedQuery with a member of T2 in ReferredQuery, both
 * of type VAL. The renderer writes GetField1 on the left with JoinedQuery's alias and GetField2 on
 * the right with ReferredQuery's alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
namespace DBMapper
{
    public class SQLMemberCriteria<T1, T2, VAL> : ISQLMemberCriteria
        where T1 : new()
        where T2 : new()
    {
        public Expression<Func<T1, VAL>> JoinedMember { get; set; }
        public Expression<Func<T2, VAL>> ReferredMember { get; set; }
        public CriteriaOperator Operation { get; set; }
        public ISQLQuery JoinedQuery { get; set; }
        public ISQLQuery ReferredQuery { get; set; }
        public List<ISQLQuery> GetQueries
        {
            get
            {
                // Builds a new list on each read, holding both queries even when they are the
                // same.
                return new[] { this.JoinedQuery, this.ReferredQuery }.ToList();
            }
        }

        public ISQLQuery GetQuery1
        {
            get
            {
                return this.JoinedQuery;
            }
        }

        public ISQLQuery GetQuery2
        {
            get
            {
                return this.ReferredQuery;
            }
        }

        public string GetField1
        {
            get
            {
                // The column name is resolved through the mapper on every access rather than
                // cached.
                Mapper<T1> mapper = MapperStorage.Get<T1>();
                return mapper.getKey(mapper.getProperty<VAL>(this.JoinedMember));
            }
        }

        public string GetField2
        {
            get
            {
                Mapper<T2> mapper = MapperStorage.Get<T2>();
                return mapper.getKey(mapper.getProperty<VAL>(this.ReferredMember));
            }
        }
    }
}
