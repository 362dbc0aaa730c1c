/*
 * Holds an ordered list of comparisons, nested groups and AND/OR separators. AddSeparator adds a
 * separator only when the list is non-empty and its last item is not already one, so a group never
 * starts with a separator and never holds two in a row. GetQueries gathers the queries of all
 * items in order, walking nested groups recursively.
 */
using System.Collections.Generic;
using System.Linq;

namespace DBMapper
{
	public class SQLCriteriaGroup : ISQLCriteria
	{
		public List<ISQLCriteria> List = new List<ISQLCriteria>();

		public void AddSeparator(ISQLCriteriaAndOr criteria = null)
		{
			if (List.Any())
			{
				ISQLCriteria last = List.Last();
				bool existingSeparator = last is SQLCriteriaAnd || last is SQLCriteriaOr;
				if (!existingSeparator)
					List.Add(criteria ?? new SQLCriteriaAnd());
			}
		}

		public List<ISQLQuery> GetQueries
		{
			get
			{
				var list = new List<ISQLQuery>();
				foreach (ISQLCriteria c in List)
					list.AddRange(c.GetQueries);
				return list;
			}
		}
	}
}
