/*
 * Pairs a display name with a typed value; the constructor requires both to be given.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class PerformanceSpec<T>
    {
        public PerformanceSpec(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public T Value { get; set; }
    }
}
