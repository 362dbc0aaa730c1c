using System.Linq.Expressions;

namespace DBMapper
{
	/// <summary>
	/// Marks an AND or OR separator between the comparisons of a criteria group.
	/// </summary>
	public interface ISQLCriteriaAndOr : ISQLCriteria
	{
	}
}
