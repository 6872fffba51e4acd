using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LANBERO.Infrastructure.Persistence.Mongo.Helpers
{
    public static class MongoUpdateHelper
    {
        /// <summary>
        /// Construye UpdateDefinition<typeparamref name="T"/> usando reflection sobre las propiedades de la entidad.
        /// Omite propiedades no legibles o no escribibles y las no simples, y permite pasar una lista de propiedades a excluir.
        /// </summary>
        public static UpdateDefinition<T> BuildUpdateDefinition<T>(T entity, params string[] excludedProperties)
        {
            // Starts from an empty combined update, so an entity with no eligible properties
            // yields an update that sets nothing.
            var updateDef = Builders<T>.Update.Combine();

            // Exclusions ignore case, so passing "name" also skips a property called Name.
            var excluded = new HashSet<string>(excludedProperties, StringComparer.OrdinalIgnoreCase);

            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in props)
            {
                if (!prop.CanRead || !prop.CanWrite) continue;
                if (excluded.Contains(prop.Name)) continue;

                // Omitir Id (no actualizamos _id)
                if (prop.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)) continue;

                // Omitir propiedades que no sean simples
                if (!IsSimpleType(prop.PropertyType)) continue;

                object? value = prop.GetValue(entity);
                // The field name is the property name, not a BsonElement name, and null values are
                // written as null.
                updateDef = updateDef.Set(prop.Name, value);
            }

            return updateDef;
        }

        private static bool IsSimpleType(Type type)
        {
            // Nullable types such as int? are checked by their underlying type.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive
                   || type.IsEnum
                   || type == typeof(string)
                   || type == typeof(decimal)
                   || type == typeof(DateTime)
                   || type == typeof(DateTimeOffset)
                   || type == typeof(Guid)
                   || type == typeof(TimeSpan);
        }
    }
}
