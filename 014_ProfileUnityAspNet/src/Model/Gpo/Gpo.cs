/*
 * Minimal group policy object reference carrying a display name and an id.
 */
namespace ProfileUnity.AspNet.Model.Gpo
{
    public class Gpo
    {
        public string DisplayName { get; set; }
        public string Id { get; set; }
    }
}
