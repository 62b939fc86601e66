/*
 * Holds certificate Data as a string together with its Password.
 */
namespace ProfileUnity.Public.Interfaces.Certificate
{
    public interface ICertificate
    {
        string Data { get; set; }

        string Password { get; set; }
    }
}
