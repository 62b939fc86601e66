/*
 * Pairs a display name with a typed value; the only constructor requires both, and both stay
 * settable after construction.
 */
namespace ProfileUnity.AspNet.Model.Server.License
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
