/*
 * Deletes mapped rows through commands from SQLCommandFactory.Current. It can truncate a whole
 * table, delete one item keyed by its identity columns, or delete what a query selects. The WC
 * methods take an explicit connection and transaction. DeleteInTransaction and Remover wrap the
 * item delete in a transaction from TransactorWC or Transactor.
 */
using System;
using System.Linq;
using System.Data;

namespace DBMapper.Service
{
    public class RemoverWC
    {
        public static void Truncate<T>(IDbConnection conn, IDbTransaction tran) where T : new()    
        {
            try
            {
                SQLCommandFactory cf = SQLCommandFactory.Current;

                cf.Truncate<T>().CreateCommand(conn, tran).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static void DeleteInTransaction<T>(T item, IDbConnection conn) where T : new()
        {                    
            // TransactorWC.Run begins a transaction on conn and commits it after the delete. On
            // failure it rolls back and rethrows.
            TransactorWC.InTranProcess process = new TransactorWC.InTranProcess(
                delegate(IDbConnection c, IDbTransaction t) { Delete<T>(item, c, t); });

            TransactorWC.Run(conn, process);
        }
         public static void Delete<T>(T item,IDbConnection conn, IDbTransaction tran)  where T : new()
        {            
            BaseMap<T> map = MapStorage.Get<T>();
            SQLCommandFactory cf = SQLCommandFactory.Current;            
            MappedProperty[] identityFields = map.Columns.Where(f => f.IsIdentity).ToArray();

            // Rejects the item when any identity property reads as null, before any command is
            // built.
            var identityWithoutValuesFields = identityFields.Where(s => map.GetValue(item, s.Property) == null).ToList();
            if(identityWithoutValuesFields.Any())
                throw new Exception("Can't delete item without id");

            try
            {

                cf.Delete(item).CreateCommand(conn, tran).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
         public static void Delete<T>(IDbConnection conn, IDbTransaction tran, SQLQuery<T> query) where T : new()
        {
            // The using block disposes the command once the delete has run.
            using (var cmd = SQLCommandFactory.Current.Delete(query).CreateCommand(conn, tran))
                cmd.ExecuteNonQuery();
        }

    }

     public class Remover
     {
         public static void Delete<T>(T item) where T : new()
         {

             // Through Transactor, the delete joins a transaction already open on
             // Connector.Current, or else starts and commits its own.
             Transactor.InTranProcess process = new Transactor.InTranProcess(
                 delegate() { RemoverWC.Delete<T>(item, null, null); });

             Transactor.Run(process);
         }
     }
}
