/*
 * Base entity adding audit fields to the Mongo Id, with DateCreated derived from the Id through
 * ToDateTimeFromObjectId. The generic base's SameAs only tests for null, and ProuEntity overrides
 * it to compare the audit fields and Id.
 */
using System;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class ProuEntity : ProuEntity<ProuEntity>
{
    public string CreatedBy { get; set; }
    public DateTime DateCreated => Id.ToDateTimeFromObjectId();
    public DateTime DateLastModified { get; set; }
    public bool Disabled { get; set; }
    public string LastModifiedBy { get; set; }

    public override bool SameAs(ProuEntity o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        return CreatedBy == o.CreatedBy
               && DateCreated == o.DateCreated
               && DateLastModified == o.DateLastModified
               && Disabled == o.Disabled
               && Id == o.Id
               && LastModifiedBy == o.LastModifiedBy
               ;
    }

    /// <summary>
    /// Prints "[NEW RECORD] " while Id is empty; subclasses append "TypeName:Name" after this
    /// prefix.
    /// </summary>
    public override string ToString() =>
        $"[{(Id.IsEmpty() ? "NEW RECORD" : Id)}] ";

    /// <summary>
    /// Subclass SameAs methods take their own type and are overloads, not overrides, so this helper
    /// calls the ProuEntity override and compares only the base fields.
    /// </summary>
    public static bool SameAs(ProuEntity a, ProuEntity b)
    {
        if (a is null && b is null) return true;
        if (a is null || b is null) return false;
        return ReferenceEquals(a, b) || a.SameAs(b);
    }
}

public class ProuEntity<T> : MongoEntity, ISameAs<T> where T : ProuEntity
{
    public virtual bool SameAs(T o)
    {
        return o != null;
    }
}
