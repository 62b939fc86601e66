/*
 * Key-value entities in generic and string forms; both compare on Key first and render the key
 * after the id prefix.
 */
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class KeyValue<TValueType> : ProuEntity, ISameAs<KeyValue<TValueType>>
{
    public string Key { get; set; }
    public TValueType Value { get; set; }
    public bool SameAs(KeyValue<TValueType> o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        // object.Equals treats two nulls as equal and otherwise calls Value.Equals, so types
        // without an Equals override match only the same instance.
        if (Key == o.Key) return Equals(Value, o.Value);

        return false;
    }
    public override string ToString() => base.ToString() + GetType().Name + ":" + Key;
}

public class KeyValue : ProuEntity, ISameAs<KeyValue>
{
    public string Key { get; set; }
    public string Value { get; set; }
    public bool SameAs(KeyValue o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        return Key == o.Key
               && Value == o.Value;
    }
    public override string ToString() => base.ToString() + GetType().Name + ":" + Key;
}
