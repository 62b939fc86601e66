/*
 * A SameAs check against another object; because TObject is contravariant, an implementation
 * written for a base type also serves derived types.
 */
namespace ProfileUnity.Public.Interfaces.Object
{
    public interface ISameAs<in TObject>
    {
        bool SameAs(TObject o);
    }
}
