/*
 * Write side of the facade for a mapped type T. It adds save, update and delete, plus reflection
 * helpers, on top of the read facade. Each call is passed on to Saver, Remover, or the map that
 * MapStorage keeps for T. Update first narrows the column set through the map, and with no columns
 * named it falls back to a full save. Instance is built on first use and then shared.
 */
using DBMapper.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DBMapper
{
    public class BaseFacade<T>: BaseReadFacade<T> where T:new()
    {
        /// <summary>
        /// Static fields are per closed generic type, so each T keeps its own instance.
        /// </summary>
        private static BaseFacade<T> instance_=null;
        public static BaseFacade<T> Instance
        {
            get { return instance_ ?? (instance_ = new BaseFacade<T>()); }
        }

        public static bool HasProperty(string propertyName)
        {
            // Type.GetProperty with only a name matches public properties, case-sensitively.
            var property = typeof(T).GetProperty(propertyName);
            return property != null;
        }

        public static void SetPropertyValue(T item, string propertyName, object value)
        {
            // A null item fails the is check and is left alone. The lookup uses the runtime type,
            // so properties declared on a derived type are found too.
            if(item is T)
            {
                var property = item.GetType().GetProperty(propertyName);
                if (property != null)
                    property.SetValue(item, value);
            }
        }

        public static object GetPropertyValue(T item, string propertyName)
        {
            // A null item or an unknown property name both yield null rather than throwing.
            if (!(item is T)) return null;
            var property = item.GetType().GetProperty(propertyName);
            return property == null ? null : property.GetValue(item);
        }

        public static void Copy(T source, T destination)
        {
            // Goes through the map, so only mapped columns are copied, with the map's value
            // conversions applied.
            MapStorage.Get<T>().Copy(source, destination);
        }

        public void FastSaveWithoutId(List<T> items, int? step = 100, IProgress progress = null)
        {
            Saver.FastSaveWithoutId(items, step, progress);
        }

        public void InsertOnDuplicateUpdate(T item, params System.Linq.Expressions.Expression<Func<T, object>>[] updatedColumns)
        {
            // Forwards with no progress reporter.
            InsertOnDuplicateUpdate(item, null, updatedColumns);
        }

        public virtual void InsertOnDuplicateUpdate(T item, IProgress progress = null, params System.Linq.Expressions.Expression<Func<T, object>>[] updatedColumns)
        {
            Saver.InsertOnDuplicateUpdate<T>(item, progress, updatedColumns);
        }

        public virtual void Save(T item)
        {
            Saver.Save(item);
        }

        public virtual void Update(T item, params System.Linq.Expressions.Expression<Func<T, object>>[] updatedColumns)
        {
            var map = MapStorage.Get<T>();
            if(updatedColumns!=null&& updatedColumns.Any())
            {
                // Identity and generated columns are dropped before intersecting, so naming one of
                // them has no effect. Example: with Id (identity), Name and Age mapped, passing x
                // => x.Name updates just Name.
                var columns = map.Columns.Where(f => !f.IsIdentity && !f.IsGenerated).ToArray();
                var usedColumns = map.ToColumns(updatedColumns);
                columns = columns.Where(f => usedColumns.Contains(f)).ToArray();
                Saver.Update<T>(item, columns);
            }
            else
            {
                // With no columns named, the whole item goes through Save instead.
                Saver.Save(item);
            }
        }

        public virtual void Save(List<T> items)
        {
            Saver.Save(items);
        }

        public virtual void Delete(T item)
        {
            Remover.Delete(item);
        }
    }
}
