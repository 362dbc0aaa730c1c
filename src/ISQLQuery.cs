/*
 * Exposes a query's base type, table, joined queries and where criteria.
 */
using System;
using System.Collections.Generic;

namespace DBMapper
{
    public interface ISQLQuery
    {
        Type BaseType { get; }
        List<IJoinedQuery> Joins { get; }
        WhereCriterias WhereList { get; }
        string QueryTable { get; }        
    }
}
