/*
 * Declares a parameterless callback type that produces an IDbConnection when invoked.
 */
using System.Data;

namespace DBMapper
{
    public delegate IDbConnection SQLCommandDefaultConnectionDelegate();
}
