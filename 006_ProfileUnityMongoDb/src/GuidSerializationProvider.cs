/*
 * Supplies BSON serializers that write Guid and nullable Guid values in the standard
 * representation, with the nullable case wrapping the plain Guid serializer.
 */
using System;

using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace ProfileUnity.Mongo.Db;

public class GuidSerializationProvider : IBsonSerializationProvider
{
	public IBsonSerializer GetSerializer(Type type)
	{
		if (type == typeof(Guid))
		{
			return new GuidSerializer(GuidRepresentation.Standard);
		}
		if (type == typeof(Guid?))
		{
			return new NullableSerializer<Guid>((IBsonSerializer<Guid>)new GuidSerializer(GuidRepresentation.Standard));
		}
		// Null lets other registered providers handle the type.
		return null;
	}
}
