/*
 * Declares the vocabulary the SQL builder shares: enums for grouping and operators, a
 * table-mapping contract, and two kinds of criteria. One kind compares a column with a constant
 * value, and the other compares columns of two queries. Each column is tied to the query whose
 * alias qualifies it when rendered.
 */
using System.Collections.Generic;


using System.Reflection;
namespace DBMapper
{
    public enum CriteriaGroupType
    {
        And, Or
    }

    /// <summary>
    /// SQLCommandFactory renders Equal through Like; LikeStart, LikeEnd and IsIn raise "Wrong
    /// Operator" there.
    /// </summary>
    public enum CriteriaOperator
    {
        Equal, More, Less, MoreEqual, LessEqual, NotEqual, LikeStart, LikeEnd, Like, IsIn
    }
    public interface IMapper
    {
        string DBTable { get; }
        string[] Fields { get; }
        string GetField(PropertyInfo property);
    }
    public interface ISQLCriteria
    {
        List<ISQLQuery> GetQueries { get; }

    }
    public interface ISQLMemberCriteria : ISQLCriteria
    {
        CriteriaOperator Operation { get; }

        string GetField1
        {
            get;

        }
        string GetField2
        {
            get;

        }
        ISQLQuery GetQuery1
        {
            get;

        }
        ISQLQuery GetQuery2
        {
            get;

        }
    }

    public interface ISQLValueCriteria : ISQLCriteria
    {
        object Value { get; }
        ISQLQuery GetQuery { get; }
        CriteriaOperator Operation { get; }
        string GetField { get; }

    }




}
