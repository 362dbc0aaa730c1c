/*
 * Finds and caches the map for each entity type. Init looks for a class named after the type plus
 * Map, in the same namespace and deriving from BaseMap of that type, creates it and stores it in
 * maps. It searches the assemblies registered with AddAssembly, or only the entity's own assembly
 * when none are registered. Once a map is cached, later registrations do not replace it; only
 * OverrideMapping overwrites an entry. Failures surface as plain Exceptions with a message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DBMapper
{
    /// <summary>
    /// Process-wide registry of maps; the maps are kept in a concurrent dictionary, the assembly list
    /// is not synchronized.
    /// </summary>
    public static class MapStorage 
    {
        private static List<Assembly> mapAssemblies = new List<Assembly>();
        private static ConcurrentDictionary<Type, IMap> maps = new ConcurrentDictionary<Type, IMap>();

        /// <summary>
        /// Walks a dotted path such as Customer.Address.City one public property at a time. A null
        /// along the way or an unknown name yields null rather than throwing.
        /// </summary>
        public static object GetPropertyValue(object item, string name)
        {
            if (string.IsNullOrEmpty(name) || item == null)
                return null;
            var i = item;
            foreach (var n in name.Split('.'))
            {
                if (i == null)
                    return null;
                var prop = i.GetType().GetProperty(n);
                if (prop == null)
                    return null;
                i = prop.GetValue(i);
            }
            return i;
        }
        public static void AddAssembly(String name)
        {
            AddAssembly(Assembly.Load(name));
        }

        public static void AddAssembly(Assembly assembly)
        {
            // Duplicates are ignored. Once any assembly is registered, the entity's own assembly
            // is searched only if it was registered as well.
            if (!(mapAssemblies.Contains(assembly)))
                mapAssemblies.Add(assembly);
        }

        public static void AddAssembly(Type t)
        {
            AddAssembly(Assembly.GetAssembly(t));
        }

        private static void Add(Type type, IMap map)
        {
            // TryAdd keeps the first map stored for a type.
            maps.TryAdd(type, map);
        }
        public static string Table<T>() where T : new()
        {
            return Get<T>().DBTable;
        }

        public static BaseMap<T> Get<T>() where T : new()
        {
            // The as cast gives null instead of throwing when the stored map is not a BaseMap of
            // T.
            return Get(typeof(T)) as BaseMap<T>;
        }

        /// <summary>
        /// Checks the cache first, then tries to find and build the map, and turns any failure into
        /// false.
        /// </summary>
        public static bool IsMapped(Type type)
        {
            if (maps.ContainsKey(type))
                return true;
            try
            {
                return Get(type) != null;
            }
            catch (Exception)
            {
                return false;
            }

        }

        public static IMap Get(Type type)
        {
            Init(type);
            IMap map = maps.ContainsKey(type) ? maps[type] : null;


            if (map == null)
                throw new Exception(String.Format("DB Mapper for class {0} is not found", type.Name));
            return map;
        }

        public static void Init(Type type)
        {
            if (!maps.ContainsKey(type))
            {
                List<Assembly> assemblies = mapAssemblies.Any()
                    ? mapAssemblies
                    : new List<Assembly>
                        {
                            Assembly.GetAssembly(type)
                        };
                // The match requires the same namespace, the type name plus Map, and a base type
                // named like BaseMap; for example, Shop.Order is served by Shop.OrderMap deriving
                // from BaseMap<Order>. Every type of each searched assembly is enumerated until a
                // match is found.
                Type mapType =
                    assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(
                    t => t.Namespace == type.Namespace && t.Name == type.Name + "Map" &&
                         t.BaseType.Name == typeof(BaseMap<>).Name);
                if (mapType == null)
                    throw new Exception("Map Class " + type.Name + "Map is not found");
                var mapTypes = mapType.BaseType.GetGenericArguments();
                // The name checks alone would accept a BaseMap of some other type, so the generic
                // argument must be exactly this type.
                if (mapTypes.Length != 1 || mapTypes.First() != type)
                    throw new Exception("Map Class " + type.Name + "Map is not generated from " + type.Name);
                // Needs a public parameterless constructor; that constructor is where the map
                // declares its columns.
                IMap map = Activator.CreateInstance(mapType) as IMap;
                if (map == null)
                    throw new Exception(mapType.Name + " is not Map");
                // A racing Init for the same type keeps the map added first.
                Add(type, map);
            }
        }
        public static void OverrideMapping(Type itemType, Type mapType)
        {
            if (mapType.BaseType.Name != typeof(BaseMap<>).Name)
                throw new Exception("Map Class " + mapType.Name + " is not a map");
            var mapTypes = mapType.BaseType.GetGenericArguments();
            if (mapTypes.Length != 1 || mapTypes.First() != itemType)
                throw new Exception("Map Class " + mapType.Name + " is not generated from " + itemType.Name);
            IMap map = Activator.CreateInstance(mapType) as IMap;
            if (map == null)
                throw new Exception(mapType.Name + " is not Map");
            // Unlike Init, this overwrites any cached map, so it also takes effect after the type
            // has already been used.
            maps[itemType] = map;
        }

    }
}
