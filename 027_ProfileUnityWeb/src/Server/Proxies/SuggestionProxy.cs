/*
 * A user suggestion with contact email, title and description.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class SuggestionProxy
    {
        public string Email { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
