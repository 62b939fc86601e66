// Stand-in for Ninject (not served by NuGet), written from the program's callers: the request for a service, the
// context an object is built in, and providers that build a service themselves.
using Ninject.Parameters;
using Ninject.Planning.Bindings;

namespace Ninject.Activation
{
    /// <summary>What is asked for, and the context of the object that asks (the kernel's own for a direct Get).</summary>
    public interface IRequest
    {
        Type Service { get; }
        IContext ParentContext { get; }
    }

    /// <summary>The activation of one binding for one request.</summary>
    public interface IContext
    {
        IKernel Kernel { get; }

        /// <summary>The type arguments of the requested service, for bindings of an open generic type.</summary>
        Type[] GenericArguments { get; }
    }

    /// <summary>Builds the instances of a binding made with ToProvider.</summary>
    public interface IProvider
    {
        object Create(IContext context);
    }

    public class Request : IRequest
    {
        /// <summary>
        /// A request with no parent. The constraint is tested against each binding; the parameters go to the
        /// constructor; an optional request yields null where nothing answers; a unique one fails where more than one
        /// binding answers. Scopes here are only transient and singleton, so the scope callback is not used.
        /// </summary>
        public Request(Type service, Func<IBindingMetadata, bool> constraint, IEnumerable<IParameter> parameters,
            Func<object> scopeCallback, bool isOptional, bool isUnique)
        {
            Service = service;
            Constraint = constraint;
            Parameters = parameters?.ToList() ?? [];
            IsOptional = isOptional;
            IsUnique = isUnique;
        }

        internal Request(Type service, IContext parentContext) : this(service, null, null, null, false, true)
        {
            ParentContext = parentContext;
        }

        public Type Service { get; }
        public IContext ParentContext { get; }
        internal Func<IBindingMetadata, bool> Constraint { get; }
        internal List<IParameter> Parameters { get; }
        internal bool IsOptional { get; }
        internal bool IsUnique { get; }
    }

    internal sealed class Context(StandardKernel kernel, Request request, BindingTarget target, List<IParameter> parameters) : IContext
    {
        public IKernel Kernel => kernel;
        public Type[] GenericArguments => Request?.Service.IsGenericType == true ? Request.Service.GetGenericArguments() : Type.EmptyTypes;
        internal Request Request => request;
        internal BindingTarget Target => target;
        internal List<IParameter> Parameters => parameters;
    }
}
