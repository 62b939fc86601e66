// Stand-in for Ninject (not served by NuGet), written from the program's callers: what a binding holds, and the
// parameters handed to constructors.
using Ninject.Activation;
using Ninject.Parameters;

namespace Ninject.Planning.Bindings
{
    /// <summary>What a request's constraint is tested against.</summary>
    public interface IBindingMetadata
    {
        Type Service { get; }
    }

    /// <summary>One service type of a binding. The service types of one Bind&lt;T1, T2&gt;() share one target.</summary>
    internal sealed class Binding(Type service, BindingTarget target) : IBindingMetadata
    {
        public Type Service => service;
        public BindingTarget Target => target;
    }

    /// <summary>How instances are made and kept; a singleton keeps the one instance here.</summary>
    internal sealed class BindingTarget
    {
        public Func<IContext, object> Create;
        public Func<IRequest, bool> Condition;
        public bool Singleton;
        public readonly List<IParameter> Parameters = [];
        public object Instance;
        public volatile bool Created;
    }
}

namespace Ninject.Parameters
{
    /// <summary>A value handed to the constructor parameter of that name.</summary>
    public interface IParameter
    {
        string Name { get; }
        object Value { get; }
    }

    internal sealed class ConstructorArgument(string name, object value) : IParameter
    {
        public string Name => name;
        public object Value => value;
    }
}
