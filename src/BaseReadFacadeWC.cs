/*
 * Same read path as BaseReadFacade, except the command is created on a connection the caller
 * passes in. Nothing here opens or closes that connection. Reader is created lazily and shared per
 * T.
 */
using DBMapper.Service;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DBMapper
{
    public class BaseReadFacadeWC<T> where T:new()
    {
        private static BaseReadFacadeWC<T> readInstance_ = null;
        public static BaseReadFacadeWC<T> Reader
        {
            get { return readInstance_ ?? (readInstance_ = new BaseReadFacadeWC<T>()); }
        }

        public virtual SQLQuery<T> Query
        {
            get { return new SQLQuery<T>(); }
        }

        public virtual List<T> List(IDbConnection conn, SQLQuery<T> query = null, params System.Linq.Expressions.Expression<Func<T, object>>[] columns)
        {
            var command = SQLCommandFactory.Current.Select(query ??this.Query, columns);
            // No transaction is passed, even if the caller has one open on conn.
            var cmd = command.CreateCommand(conn, null);
            return Loader.LoadList<T>(cmd);
        }
    }
}
