/*
 * Keeps only a filter's Disabled flag, copied once at construction and fixed afterwards.
 */
namespace ProfileUnity.Remote
{
    internal class FilterAnonymous
    {
        public FilterAnonymous(Public.Entities.Filter filter)
        {
            this.Disabled = filter.Disabled;
        }

        public bool Disabled { get; private set; } = false;
    }
}
