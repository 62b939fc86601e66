namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Values are implicit: Add is 0 and the default, and Update is 2.
    /// </summary>
    public enum MqConnectionStringUpdateType
    {
        Add,
        Remove,
        Update
    }
}
