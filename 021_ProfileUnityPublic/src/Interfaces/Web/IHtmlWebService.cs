/*
 * Extends IWebService with get-only strings for the landing, logout and login pages.
 */
namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IHtmlWebService : IWebService
    {
        string LandingPage { get; }
        string LogoutPage { get; }
        string LoginPage { get; }
    }
}
