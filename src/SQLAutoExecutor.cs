/*
 * Persists and loads mapped objects over a connection and transaction supplied by the caller.
 * Saver splits items by whether their identity value is null. Items with an identity are updated
 * through one multi-statement command built by SQLCommandFactory. Items with a null identity are
 * inserted either row by row, to read back the generated ids, or in one multi-row insert without
 * ids. Loader runs a command and turns each row into a new T by passing every column name and
 * value to the mapper. It reports failures through a ref error string and a false return rather
 * than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace DBMapper
{
    public static class Saver
    {
        public static void Save<T>(List<T> items, IDbConnection conn, IDbTransaction tran)
            where T : new()
        {
            Mapper<T> mapper = MapperStorage.Get<T>();

            SQLCommandFactory<T> factory = new SQLCommandFactory<T>();

            // Single requires exactly one identity field, so a type with none or several throws
            // before anything is written.
            string identityField = mapper.Fields.Single(f => mapper.IsIdentity(f));
            // Items whose identity value is null go to the insert list, and the rest go to the
            // update list.
            var newItems = items.Where(it => mapper.GetValue(it, identityField) == null).ToList();
            var saved = items.Where(it => !newItems.Contains(it)).ToList();

            if (saved.Any())
                factory.BulkUpdate(saved).CreateCommand(conn, tran).ExecuteNonQuery();

            if (newItems.Any())
            {
                Dictionary<T, long> idList = new Dictionary<T, long>();
                foreach (T it in newItems)
                {
                    long id;
                    // InsertWithId ends with SELECT LAST_INSERT_ID(), so the scalar read here is
                    // the id generated for this row.
                    using (IDbCommand command = factory.InsertWithId(it).CreateCommand(conn, tran))
                        id = Convert.ToInt64(command.ExecuteScalar());
                    // A non-positive id throws at once; rows inserted before it stay in the
                    // caller's transaction and no ids are written back.
                    if (id > 0)
                        idList[it] = id;
                    else throw new Exception("Wrong id generated");
                }
                // Ids are written back only after every insert has succeeded, so an exception in
                // the loop leaves every new item with a null identity.
                newItems.ForEach(it => mapper.SetValue(it, identityField, idList[it]));
            }
        }
        /// <summary>
        /// Uses the same split as Save, but all new items go into one multi-row INSERT, so their
        /// identity properties stay null afterwards.
        /// </summary>
        public static void FastSaveWithoutId<T>(List<T> items, IDbConnection conn, IDbTransaction tran)
            where T : new()
        {
            Mapper<T> mapper = MapperStorage.Get<T>();

            SQLCommandFactory<T> factory = new SQLCommandFactory<T>();

            string identityField = mapper.Fields.Single(f => mapper.IsIdentity(f));
            var newItems = items.Where(it => mapper.GetValue(it, identityField) == null).ToList();
            var saved = items.Where(it => !newItems.Contains(it)).ToList();

            if (saved.Any())
                factory.BulkUpdate(saved).CreateCommand(conn, tran).ExecuteNonQuery();

            if (newItems.Any())
                factory.BulkInsert(newItems).CreateCommand(conn, tran).ExecuteNonQuery();
        }
    }

    public static class Loader
    {
        static void ReadFromDataReader<T>(T item, Mapper<T> mapper, IDataReader reader)
            where T : new()
        {
            int N = reader.FieldCount;

            for (int i = 0; i < N; i++)
            {
                string name = reader.GetName(i);
                // DBNull becomes null, so the mapper receives a plain null for SQL NULL columns.
                object result = reader[name] == DBNull.Value ? null : reader[name];

                mapper.SetValue(item, name, result);
            }
        }
        static void ReadListFromDataReader<T>(IDataReader reader, List<T> results)
            where T : new()
        {
            // The reader is closed even when mapping throws; items added before the failure stay
            // in results.
            try
            {
                Mapper<T> mapper = MapperStorage.Get<T>();
                while (reader.Read())
                {
                    T item = new T();

                    ReadFromDataReader(item, mapper, reader);

                    results.Add(item);
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// CreateCommand is evaluated before the try in the overload below, so its exceptions reach
        /// the caller instead of the error string.
        /// </summary>
        public static bool LoadList<T>(SQLCommand cmd, IDbConnection conn, IDbTransaction tran, List<T> results, ref string error)
            where T : new()
        {
            return LoadList(cmd.CreateCommand(conn, tran), results, ref error);
        }
        public static bool LoadList<T>(IDbCommand cmd, List<T> results, ref string error)
            where T : new()
        {
            try
            {
                ReadListFromDataReader(cmd.ExecuteReader(), results);

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return false;
        }
        public static bool LoadColumn<T>(IDbCommand cmd, List<T> results, string name, ref string error)
        {
            IDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    object result = reader[name] == DBNull.Value ? null : reader[name];
                    // The cast unboxes, so the column's runtime type must match T exactly (an
                    // Int64 column into List<int> throws), and a NULL into a value type also
                    // throws; both end as a false return with error set.
                    results.Add((T)result);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                if (reader != null)
					reader.Close();
            }
            return false;


        }





    }
}
