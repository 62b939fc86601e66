/*
 * Builds audit entries from a ProuEntity by copying its Id and last-modified time and deriving a
 * type name for display; the parameterless constructor leaves every field for the caller or
 * deserializer to fill.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Entities;

public class AuditRecord : MongoEntity
{
    public AuditRecord() { }

    public AuditRecord(ProuEntity prouEntity)
    {
        EntityId = prouEntity.Id;

        var entityType = prouEntity.GetType();
        // Climbs the inheritance chain until the base is abstract or is ProuEntity, so for C : B :
        // ProuEntity the loop moves from C to B and stops, and EntityType is built from B's name.
        while (entityType != null && entityType.BaseType != null && !(entityType.BaseType.IsAbstract || entityType.BaseType == typeof(ProuEntity)))
        {
            entityType = entityType.BaseType;
        }
        EntityType = entityType.Name.ToSplitCamelCase();

        // The record carries the entity's own modification time, not the time the record is
        // created.
        Timestamp = prouEntity.DateLastModified;
    }

    public string Details { get; set; }
    public string EntityId { get; set; }
    public string EntityLastModifiedBy { get; set; }
    public string EntityName { get; set; }
    public string EntityType { get; set; }
    public AuditEntryType EntryType { get; set; }
    public DateTime Timestamp { get; set; }
}
