/*
 * Abstract base for collected child records; the protected constructor lets only derived collector
 * types create instances.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Entities.Collectors;

public abstract class SystemChild
{
    #region ctor

    protected SystemChild()
    { }

    #endregion ctor
}
