/*
 * Writes mapped items through commands from SQLCommandFactory.Current. For each item it decides
 * between update and insert by whether the identity property still holds its default value. Save
 * updates existing items in one command, inserts new ones one at a time and writes each generated
 * id back. FastSave sends both groups in chunks of step items, can insert with
 * on-duplicate-update, reports progress and reads no ids back. Methods taking a connection and
 * transaction run inside the caller's transaction; the InTransaction wrappers and Saver add a
 * TransactorWC or Transactor transaction around them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace DBMapper.Service
{
    public static class SaverWC
    {
       
        public static void UpdateInTransaction<T>(T item, IDbConnection conn, MappedProperty[] properties)
           where T : new()
        {          

            // The lambda receives the connection and transaction that TransactorWC.Run opened, so
            // the update commits or rolls back as a unit.
            TransactorWC.InTranProcess process = new TransactorWC.InTranProcess(
                (c, t) => Update<T>(item, c, t, properties));

            TransactorWC.Run(conn, process);
        }
        public static void Update<T>(T item, IDbConnection conn, IDbTransaction tran, params System.Linq.Expressions.Expression<Func<T, object>>[] properties)
            where T : new()
        {
            BaseMap<T> map = MapStorage.Get<T>();
            // Turns the property lambdas into mapped columns through the map, then uses the
            // column-based overload.
            Update<T>(item, conn, tran, map.ToColumns(properties));
        }
        public static void Update<T>(T item, IDbConnection conn, IDbTransaction tran, MappedProperty[] properties)
            where T : new()
        {
            BaseMap<T> map = MapStorage.Get<T>();
            SQLCommandFactory cf = SQLCommandFactory.Current;
            // Single throws unless the map has exactly one identity column, and Update, Save and
            // FastSave all depend on that.
            MappedProperty identityField = map.Columns.Single(f=>f.IsIdentity);

            // A default identity means the item was never inserted, so there is no row to update.
            if(map.IsDefaultValue(item, identityField.Property))
                throw new Exception("Can't update not saved item");  

            try
            {
                // Only the listed properties are sent, with the single item wrapped in a list for
                // the factory's Update.
                cf.Update(new List<T>() { item }, properties).CreateCommand(conn, tran).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void Save<T>(T item, IDbConnection conn, IDbTransaction tran) where T : new()
        {
            Save(new List<T>() { item }, conn, tran); 
        }
        public static void Save<T>(List<T> items, IDbConnection conn, IDbTransaction tran) where T : new()
        {      
            BaseMap<T> map = MapStorage.Get<T>();
            SQLCommandFactory cf = SQLCommandFactory.Current;
            MappedProperty identityField = map.Columns.Single(f=>f.IsIdentity);

            // Items whose identity is still the default count as new. For example, ids 0, 5, 0
            // give two inserts and one update.
            List<T> newItems = items.Where(it => map.IsDefaultValue(it, identityField.Property)).ToList();  
            List<T> oldItems = items.Where(it => !newItems.Contains(it)).ToList();  
            try
            {
                // Existing items are updated in one command before any insert runs.
                if (oldItems.Any())
                    cf.Update(oldItems).CreateCommand(conn, tran).ExecuteNonQuery(); 

                if (newItems.Any())
                {
                    Dictionary<T, long> idList = new Dictionary<T, long>();       
                    foreach (var t in newItems)
                    {
                        long id;
                        // Each insert returns its new id as a scalar. Convert.ToInt64 accepts
                        // whichever numeric type comes back and turns a null result into 0, which
                        // the check below rejects.
                        using (IDbCommand cmd = cf.InsertWithId(t).CreateCommand(conn, tran))
                            id = Convert.ToInt64(cmd.ExecuteScalar());
                        if (id > 0)
                            idList[t] = id;
                        else
                            throw new Exception("Wrong id generated");
                    }
                    // Ids are written back only after every insert has succeeded. If one insert
                    // fails, no item gets an id, even though earlier rows were already sent within
                    // the transaction.
                    newItems.ForEach(it => map.SetValue(it, identityField.Property, idList[it]));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static void FastInsertOnDuplicateUpdate<T>(List<T> items, IDbConnection conn, IDbTransaction tran, int? step = null, IProgress progress = null, params System.Linq.Expressions.Expression<Func<T, object>>[] updatedColumns) where T : new()
        {
            // Existing items are updated, and new ones go through insert with duplicate update.
            FastSave(items, conn, tran, step, true, progress, updatedColumns);
        }
        public static void FastSaveWithoutId<T>(List<T> items, IDbConnection conn, IDbTransaction tran, int? step = null, IProgress progress = null, params System.Linq.Expressions.Expression<Func<T, object>>[] updatedColumns) where T : new()
        {           
            // New items are inserted plainly and get no generated ids written back.
            FastSave(items, conn, tran, step, false, progress, updatedColumns);
        }
        static void FastSave<T>(List<T> items, IDbConnection conn, IDbTransaction tran, int? step, bool onDuplicateUpdate, IProgress progress = null, params System.Linq.Expressions.Expression<Func<T, object>>[] updatedColumns) where T : new()
        {           
            BaseMap<T> map = MapStorage.Get<T>();
            SQLCommandFactory cf = SQLCommandFactory.Current;
            MappedProperty identityField = map.Columns.Single(f=>f.IsIdentity);

            List<T> newItems = items.Where(it => map.IsDefaultValue(it, identityField.Property)).ToList();  
            List<T> oldItems = items.Where(it => !newItems.Contains(it)).ToList();  
            // Counts across both phases, so after the updates and inserts it reaches items.Count,
            // the top of the range set below.
            int prog = 0;

            
            if (progress != null)
                progress.Range(0, items.Count);
            try
            {                
                    if (oldItems.Any())
                    {
                        int oldCount = oldItems.Count;   
                        // Without a step, the whole group goes in one command. The step must be
                        // positive, or i never advances.
                        int st = step.HasValue ? step.Value : oldCount;                     

                        for (int i = 0; i < oldCount; i += st)
                        {                            
                            // Example: 250 items with a step of 100 send three commands, at i = 0,
                            // 100 and 200.
                            cf.Update(oldItems.Skip(i).Take(st).ToList(), updatedColumns).CreateCommand(conn, tran).ExecuteNonQuery();                                
                            // Counts the rows of this chunk, which are fewer than step in a final
                            // partial chunk.
                            prog += Math.Min(st, oldCount - i);
                            if (progress != null)
                            {
                                progress.Message(string.Format("{0} from {1}", prog, oldCount));
                                progress.Progress(prog);
                            }
                        }
                    }

                    if (newItems.Any())
                    {
                        int newCount = newItems.Count;
                        int st = step.HasValue ? step.Value : newCount;          
               
                        for (int i = 0; i < newCount; i += st)
                        {
                            // onDuplicateUpdate picks plain insert or insert with
                            // on-duplicate-update; both receive updatedColumns.
                            if (!onDuplicateUpdate)
                                cf.Insert(newItems.Skip(i).Take(st).ToList(), updatedColumns).CreateCommand(conn, tran).ExecuteNonQuery();
                            else
                                cf.InsertOnDuplicateUpdate(newItems.Skip(i).Take(st).ToList(), updatedColumns).CreateCommand(conn, tran).ExecuteNonQuery();
                            // Adds this chunk's size to the running total that the update phase
                            // started.
                            prog += Math.Min(st, newCount - i);
                            if (progress != null)
                            {
                                progress.Message(string.Format("{0} from {1}", prog, newCount));
                                progress.Progress(prog);
                            }
                        }
                    }
              }
              catch (Exception ex)
              {
                  throw ex;
              }
        }
     
        public static void SaveInTransaction<T>(T item, IDbConnection conn) where T : new()
        {
            SaveInTransaction(new List<T>() { item }, conn);
        }
        public static void SaveInTransaction<T>(List<T> items, IDbConnection conn) where T : new()
        {         

            // Save runs on the transaction that TransactorWC.Run opens on conn, so updates and
            // inserts commit together or all roll back.
            TransactorWC.InTranProcess process = new TransactorWC.InTranProcess(
                delegate(IDbConnection c, IDbTransaction t) { Save<T>(items, c, t); });

            TransactorWC.Run(conn, process);
        }
       
        public static void FastSaveWithoutIdInTransaction<T>(List<T> items, IDbConnection conn, int? step = null) where T : new()
        {         

            TransactorWC.InTranProcess process = new TransactorWC.InTranProcess(
                delegate(IDbConnection c, IDbTransaction t) { FastSaveWithoutId<T>(items, c, t, step); });

            TransactorWC.Run(conn, process);
        }

     }

     /// <summary>
     /// Entry points that take no connection. Save and FastSaveWithoutId run inside Transactor,
     /// joining a transaction open on Connector.Current or owning a new one.
     /// InsertOnDuplicateUpdate and Update call SaverWC directly, with a null connection and
     /// transaction.
     /// </summary>
     public static class Saver
     {     
        public static void InsertOnDuplicateUpdate<T>(T item, IProgress progress = null, params System.Linq.Expressions.Expression<Func<T, object>>[] updatedColumns) where T : new()
        {
            // A single item goes as a one-element list with a null step, so it is sent in one
            // command.
            InsertOnDuplicateUpdate(new List<T>() { item }, null, progress, updatedColumns);
        }
        public static void InsertOnDuplicateUpdate<T>(List<T> items, int? step = null, IProgress progress = null, params System.Linq.Expressions.Expression<Func<T, object>>[] updatedColumns) where T : new()
        {
            SaverWC.FastInsertOnDuplicateUpdate(items, null, null, step, progress, updatedColumns);
        }
        public static void Update<T>(T item, params System.Linq.Expressions.Expression<Func<T, object>>[] properties) where T : new()
        {
            SaverWC.Update(item, null, null, properties);
        }
        public static void Update<T>(T item, MappedProperty[] properties) where T : new()
        {
            SaverWC.Update(item, null, null, properties);
        }
        public static void Save<T>(T item) where T : new()
        {
            Save(new List<T>() { item }); 
        }
        public static void Save<T>(List<T> items) where T : new()
        {         

            Transactor.InTranProcess process = new Transactor.InTranProcess(
                delegate() { SaverWC.Save(items, null, null); });

            Transactor.Run(process);
        }
        
        /// <summary>
        /// The step defaults to 100 rows per command here, whereas a null step in SaverWC sends all
        /// rows at once.
        /// </summary>
        public static void FastSaveWithoutId<T>(List<T> items, int? step = 100, IProgress progress = null) where T : new()
        {         

            Transactor.InTranProcess process = new Transactor.InTranProcess(
                delegate() { SaverWC.FastSaveWithoutId(items, null, null, step, progress); });

            Transactor.Run(process);
        }


     }
}
