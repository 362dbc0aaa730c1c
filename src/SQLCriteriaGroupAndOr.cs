using System.Linq.Expressions;

namespace DBMapper
{
}
