/*
 * Package health state; Unknown is 0, so an unset value reads as Unknown.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum FlexAppPackageWorkingState
    {
        Unknown = 0,
        Working = 1,
        NotWorking = 2
    }
}
