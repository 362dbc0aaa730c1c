/*
 * Holds a database connection and its current transaction, with begin, commit, rollback and
 * connection state flags.
 */
using System.Data;
using System.Data.SqlClient;  

namespace DBMapper.Service
{
    public interface IConnector
    {
        bool IsDisconnected { get; } 
        bool IsConnecting { get; } 
        void Close();
        IDbConnection Connection { get; }
        void BeginTransaction(IsolationLevel? level = null);
        void Commit();
        void Rollback();
        IDbTransaction Transaction { get; }
        IDbConnection CreateConnection { get; }
    }   
}
