/*
 * Runs commands and turns their result rows into objects or plain values. The list loaders read
 * each row through the type's map, matching reader columns to mapped properties by name. They
 * close the reader whether or not reading succeeds. LoadSingle goes through the same list path.
 * The column, pair and scalar loaders instead cast raw cell values straight to the requested
 * types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace DBMapper.Service
{
    public static class Loader
    {
        /// <summary>
        /// Copies one row into item, column by column. DBNull becomes null, and columns the map
        /// doesn't know are skipped, so extra SELECT columns are harmless. Properties with no
        /// column in the result keep their constructed values.
        /// </summary>
        private static void ReadFromDataReader<T>(T item, BaseMap<T> map, IDataReader reader)
            where T : new()
        {
            int fieldCount = reader.FieldCount;
            for (int fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
            {
                string column = reader.GetName(fieldIndex);
                object value = reader[column] == DBNull.Value ? null : reader[column];
                MappedProperty mapProp = map.GetByColumnName(column);
                if (mapProp == null) continue;
                map.SetValue(item, mapProp.Property, value);
            }
        }
        private static void ReadListFromDataReader<T>(IDataReader reader, List<T> results)
            where T : new()
        {
            try
            {
                BaseMap<T> map = MapStorage.Get<T>();

                while (reader.Read())
                {
                    T item = new T();

                    ReadFromDataReader(item, map, reader);

                    results.Add(item);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Being in finally, this runs on success and failure alike, so the reader is
                // closed once this returns or throws.
                reader.Close();
            }
        }
       
        #region load list
        public static bool LoadList<T>(IDbCommand cmd, List<T> result, ref string error)
             where T : new()
        {
            try
            {
                // Clearing first means result is left empty, not half filled, when loading fails.
                // In that case false is returned and the message is in error.
                result.Clear();
                result.AddRange(LoadList<T>(cmd));
                return true;
            }
            catch(Exception ex) 
            { 
                error = ex.Message;             
            }

            return false;
        }
        public static List<T> LoadList<T>(IDbCommand cmd)
             where T : new()
        {
            List<T> result = new List<T>();
            try
            {
                ReadListFromDataReader(cmd.ExecuteReader(), result);
            }
            catch (Exception ex)
            {
                // Appends the SQL text to the message and keeps the original exception as the
                // inner one.
                throw new Exception(ex.Message +"\n"+ cmd.CommandText, ex);
            }
            return result;
        }

        public static List<T> LoadColumn<T>(IDbCommand cmd, string column)
        {
            List<T> items = new List<T>();
            IDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    object value = reader[column] == DBNull.Value ? null : reader[column];

                    // This is an unboxing cast, so the cell's type must match T exactly; an int
                    // column read as long throws. A NULL cell only works when T can hold null.
                    items.Add((T)value);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if(reader!=null)
                    reader.Close();
            }
            return items;
        }
        public static List<KeyValuePair<T1, T2>> LoadPair<T1, T2>(IDbCommand cmd,string column1,string column2)
        {
            List<KeyValuePair<T1,T2>> items = new List<KeyValuePair<T1,T2>>();
            IDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    object value1 = reader[column1] == DBNull.Value ? null : reader[column1];
                    object value2 = reader[column2] == DBNull.Value ? null : reader[column2];

                    items.Add(new KeyValuePair<T1, T2>((T1)value1,(T2)value2));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return items;
        }
        public static T LoadSingle<T>(IDbCommand cmd)
             where T : new()
        {
            // Reads every row and keeps only the first, giving default(T) when no rows come back.
            return LoadList<T>(cmd).FirstOrDefault();
        }
        public static T LoadScalar<T>(IDbCommand cmd)
        {
            // ExecuteScalar gives null for no rows and DBNull.Value for a NULL cell; neither is
            // converted before the cast.
            return (T)cmd.ExecuteScalar();
        }
        #endregion
    }
    
}
