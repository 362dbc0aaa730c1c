/*
 * Read side for a mapped type T. List asks the current command factory for a SELECT built from the
 * given query and columns, and Loader turns the command's results into a list of T. Reader is
 * created lazily and shared per T.
 */
using DBMapper.Service;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DBMapper
{
    public class BaseReadFacade<T> where T : new()
    {
        private static BaseReadFacade<T> readerInstance_ = null;
        public static BaseReadFacade<T> Reader
        {
            get { return readerInstance_ ?? (readerInstance_ = new BaseReadFacade<T>()); }
        }

        public virtual SQLQuery<T> Query
        {
            get { return new SQLQuery<T>(); }
        }

        public virtual List<T> List(SQLQuery<T> query = null, params System.Linq.Expressions.Expression<Func<T, object>>[] columns)
        {
            // With no query given, the Query property supplies one, so a subclass that overrides
            // Query changes the default listing.
            var command = SQLCommandFactory.Current.Select(query??this.Query, columns);
            var cmd = command.CreateCommand(null, null);
            return Loader.LoadList<T>(cmd);
        }

    }
}
