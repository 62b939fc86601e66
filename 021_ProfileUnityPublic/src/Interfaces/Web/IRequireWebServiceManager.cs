/*
 * A settable IWebServiceManager property, so the manager can be assigned after the object is
 * constructed.
 */
namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IRequireWebServiceManager
    {
        IWebServiceManager WebServiceManager { get; set; }
    }
}
