namespace ProfileUnity.Public.Interfaces.License
{
    /// <summary>
    /// Licence user kept after a failed licence check.
    /// </summary>
    public interface IFailedLicenseUser : ILicenseUser
    {
    }
}
