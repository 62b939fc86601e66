/*
 * GetById is redeclared with new, so callers typed as the base interface bind to the inherited
 * declaration.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface IFilterManager : IEntityManager<Filter>
    {
        // Public Methods
        new Filter GetById(string userId, string id);
    }
}
