/*
 * Describes a type-to-table mapping, with lookups of mapped columns by property or column name.
 */
using System.Linq.Expressions;

namespace DBMapper
{
    public interface IMap
    {
        string DBTable { get; }
        MappedProperty GetByPropertyName(string propertyName);
        MappedProperty GetByColumnName(string field);
        MappedProperty[] Columns { get; }
    }
}
