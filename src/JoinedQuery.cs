using System.Collections.Generic;

namespace DBMapper
{
    /// <summary>
    /// Describes one join: the joined query, its join type and the ON criteria.
    /// </summary>
    public interface IJoinedQuery
    {       
        ISQLQuery Query { get; }
        List<ISQLQuery> Queries { get; }
        JoinType GetJoinType { get; }    
        OnCriterias OnCriterias { get; }                
    }

    public interface IOnCriteria
    {
        List<ISQLQuery> Queries { get; }  
    }

    /// <summary>
    /// Inner keeps matched rows only; LeftOuter keeps every left row.
    /// </summary>
    public enum JoinType
    {
        Inner,
        LeftOuter
    }    
}
