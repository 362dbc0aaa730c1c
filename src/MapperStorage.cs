/*
 * Holds one mapper per entity type, filled by each Mapper constructor and read by the criteria
 * builders to resolve column names. Both lookups throw when no mapper has been registered for the
 * type.
 */
using System;
using System.Collections.Generic;

namespace DBMapper
{
	public static class MapperStorage
	{
		private static Dictionary<Type, IMapper> mappers = new Dictionary<Type, IMapper>();

		public static void Add<T>(Mapper<T> mapper) where T : new()
		{
			// Dictionary.Add throws ArgumentException if the type already has a mapper.
			mappers.Add(typeof(T), mapper);
		}

		public static IMapper Get(Type type)
		{
			var mapper = mappers.ContainsKey(type) ? mappers[type] : null;
			if (mapper == null)
				throw new Exception(string.Format("DB Mapper for class {0} is not found", type.Name));

			return mapper;
		}

		public static Mapper<T> Get<T>() where T : new()
		{
			var type = typeof(T);
			var mapper = mappers.ContainsKey(type) ? mappers[type] : null;
			if (mapper == null)
				throw new Exception(string.Format("DB Mapper for class {0} is not found", type.Name));

			// The cast holds because Add<T> stores a Mapper<T> under typeof(T).
			return (Mapper<T>)mapper;
		}

	}

}
