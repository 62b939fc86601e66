/*
 * Message kinds numbered 0 to 4. Successful is an alias that shares Success's value of 2.
 */
namespace ProfileUnity.Public.Enums
{
    public enum WebMessageType
    {
        Info = 0,
        Error = 1,
        Success = 2,
        Alert = 3,
        InvalidForm = 4,
        Successful = Success
    }
}
