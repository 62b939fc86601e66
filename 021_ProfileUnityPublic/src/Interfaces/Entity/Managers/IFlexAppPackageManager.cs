/*
 * Binds IEntityManager to FlexAppPackage records; declares no members of its own.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface IFlexAppPackageManager : IEntityManager<FlexAppPackage>
    {
    }
}
