/*
 * Write operations for a mapped type T that run on a connection and transaction supplied by the
 * caller. Items go to SaverWC or RemoverWC, and there is also a delete driven by a query. Nothing
 * here opens, commits or closes conn or tran; the caller owns them.
 */
using DBMapper.Service;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;

namespace DBMapper
{
    public class BaseFacadeWC<T>:BaseReadFacadeWC<T> where T:new()
    {
        private static BaseFacadeWC<T> instance_=null;
        public static BaseFacadeWC<T> Instance
        {
            get { return instance_ ?? (instance_ = new BaseFacadeWC<T>()); }
        }

        public virtual void Save(IDbConnection conn, IDbTransaction tran, List<T> items)
        {
            SaverWC.Save(items, conn, tran);
        }

        public virtual void Save(IDbConnection conn, IDbTransaction tran, T item)
        {
            SaverWC.Save(item, conn, tran);
        }

        public virtual void Delete(IDbConnection conn, IDbTransaction tran, T item)
        {
            RemoverWC.Delete(item, conn, tran);
        }

        public void FastSaveWidthoutId(IDbConnection conn, IDbTransaction tran, List<T> items, int? step = 100)
        {
            SaverWC.FastSaveWithoutId(items, conn,tran, step);
        }
        public virtual void Delete(IDbConnection conn, IDbTransaction tran, SQLQuery<T> query)
        {
            // The DELETE is built from the query by the current command factory. Only the command
            // is disposed after it runs, not the connection.
            var command = SQLCommandFactory.Current.Delete(query);
            using (var cmd = command.CreateCommand(conn, tran))
                cmd.ExecuteNonQuery();
        }
    }
}
