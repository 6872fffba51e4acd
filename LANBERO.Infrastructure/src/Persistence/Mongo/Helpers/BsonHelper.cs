using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Reflection;

namespace LANBERO.Infrastructure.Persistence.Mongo.Helpers
{
    public static class BsonHelper
    {
        /// <summary>
        /// Retorna el nombre del elemento BSON según [BsonElement]. Si no existe, devuelve el Name de la propiedad.
        /// </summary>
        public static string GetBsonElementName(PropertyInfo property)
        {
            var bsonAttr = property.GetCustomAttribute<BsonElementAttribute>();
            // When the attribute is absent or its element name is null, the property name is used
            // exactly as declared, with no casing convention applied.
            return bsonAttr?.ElementName ?? property.Name;
        }

        /// <summary>
        /// Si la propiedad está anotada como ObjectId y el valor es string, intenta parsearlo a ObjectId.
        /// En caso contrario, devuelve el value sin cambios.
        /// </summary>
        public static object? ConvertValueIfNeeded(PropertyInfo property, object? value)
        {
            var bsonRep = property.GetCustomAttribute<BsonRepresentationAttribute>();
            // Only a string on a property marked with the ObjectId representation is converted;
            // every other value passes through untouched.
            if (bsonRep != null && bsonRep.Representation == BsonType.ObjectId && value is string vs)
            {
                // Text that does not parse, such as an empty string or a 23-character value, is
                // returned unchanged as a string rather than raising an error.
                if (ObjectId.TryParse(vs, out var oid))
                    return oid;
            }
            return value;
        }

        /// <summary>
        /// Devuelve tupla (bsonName, convertedValue) para una propiedad.
        /// </summary>
        public static (string bsonName, object? value) GetBsonNameAndValue(this PropertyInfo property, object? value)
        {
            // A null property is rejected here because both helpers below read attributes from it.
            if (property == null) throw new ArgumentException("Property required");
            var bsonName = GetBsonElementName(property);
            var converted = ConvertValueIfNeeded(property, value);
            return (bsonName, converted);
        }
    }
}
