using System.Collections.Generic;

namespace DBMapper
{
	/// <summary>
	/// On condition helper
	/// </summary>
	public class OnCriterias : List<IOnCriteria>
	{
	}
}
