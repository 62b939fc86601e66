namespace ProfileUnity.Public.Interfaces.Settings
{
    /// <summary>
    /// Base of every settings section.
    /// </summary>
    public interface IProuSettings
    {
    }
}
