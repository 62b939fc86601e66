namespace ProfileUnity.Public.Interfaces.Cloud.Azure
{
    /// <summary>
    /// Graph write calls.
    /// </summary>
    public interface IGraphPost
    {
    }
}
