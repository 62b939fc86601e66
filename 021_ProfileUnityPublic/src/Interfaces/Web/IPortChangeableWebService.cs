/*
 * Extends IWebService with a port that can be read and changed.
 */
namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IPortChangeableWebService : IWebService
    {
        uint Port { get; set; }
    }
}
