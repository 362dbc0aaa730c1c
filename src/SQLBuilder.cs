/*
 * Enums for sort direction and pattern position in LIKE matching.
 */
namespace DBMapper
{
    public enum SqlOrderType 
    {
        Desc,
        Asc
    }
    public enum LikeType 
    {
        StartsWith,
        EndsWith,
        Contains       
    }
}
