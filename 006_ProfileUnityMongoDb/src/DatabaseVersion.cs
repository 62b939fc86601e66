/*
 * Holds a Version value stored under a MongoDB ObjectId key.
 */
using MongoDB.Bson;
using System;

namespace ProfileUnity.Mongo.Db
{
    public class DatabaseVersion
    {
        public ObjectId Id { get; set; }
        public Version Version { get; set; }
    }
}
