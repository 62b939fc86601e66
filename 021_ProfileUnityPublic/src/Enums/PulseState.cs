using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// NotInstalled is pinned at 9, Offline is 3 and RabbitMQError 4, so values 5 through 8 are
    /// unnamed. The other names the managers report share the value of the state they mean.
    /// </summary>
    [Serializable]
    public enum PulseState
    {
        Unavailable,
        Stopped,
        Started,

        NotInstalled = 9,
        Successful = Started, FUNCTIONAL = Started, Good = Started, Ok = Started, Level2 = Started,
        NOT_FUNC = Stopped, Bad = Stopped, Failed = Stopped, Level1 = Stopped,
        Inactive = NotInstalled, NoDatastore = NotInstalled,
        Offline = 3,
        RabbitMQError = 4
    }
}
