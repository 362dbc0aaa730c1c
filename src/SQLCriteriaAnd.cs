/*
 * Separator markers placed between comparisons in a criteria group; each contributes no queries,
 * returning a new empty list.
 */
using System.Collections.Generic;

namespace DBMapper
{
	public class SQLCriteriaAnd : ISQLCriteriaAndOr, ISQLCriteria
	{
		public List<ISQLQuery> GetQueries => new List<ISQLQuery>();
	}

	public class SQLCriteriaOr : ISQLCriteriaAndOr, ISQLCriteria
	{
		public List<ISQLQuery> GetQueries => new List<ISQLQuery>();
	}
}
