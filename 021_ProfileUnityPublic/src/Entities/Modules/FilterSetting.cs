/*
 * Declares an empty abstract base type with no members of its own.
 */
namespace ProfileUnity.Public.Entities.Modules
{
    public abstract class FilterSetting
    {
    }
}
