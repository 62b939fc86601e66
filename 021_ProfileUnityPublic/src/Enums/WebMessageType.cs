namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Lower-case member names; their text may be used as-is where a name string is needed.
    /// </summary>
    public enum WebMessageType
    {
        info = 0,
        error = 1,
        success = 2,
        alert = 3,
        invalidform = 4
    }
}
