/*
 * Carries a suggestion's sender email, title and description as text.
 */
namespace ProfileUnity.AspNet.Model.Server.Suggestion
{
    public class SuggestionProxy
    {
        public string Email { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
