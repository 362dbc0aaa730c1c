using System.Collections.Generic;

namespace DBMapper.Extension
{
    /// <summary>
    /// for use WhereCriteria overloaded C# function 
    /// </summary>
	public static class IsInExtensions
	{
		/// <summary>
		/// These are markers for use inside where expressions and always return false when run
		/// directly; their meaning comes only from the expression tree.
		/// </summary>
		public static bool IsIn<T>(this T value, List<T> list){ return false; }
		public static bool IsNotIn<T>(this T value, List<T> list){ return false;}
		public static bool ISNULL<T>(this T value) {return false;}
	}
}
