namespace ProfileUnity.Public.Interfaces.Directory.Saml
{
    /// <summary>
    /// Directory user built from a SAML sign-in.
    /// </summary>
    public interface ISamlUser : IUser
    {
    }
}
