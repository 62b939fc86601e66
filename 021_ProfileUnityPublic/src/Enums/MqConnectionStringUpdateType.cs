namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Values are implicit: AddHost is 0 and the default, and UpdateAll is 2.
    /// </summary>
    public enum MqConnectionStringUpdateType
    {
        AddHost,
        RemoveHost,
        UpdateAll,
        Added = AddHost, Removed = RemoveHost
    }
}
