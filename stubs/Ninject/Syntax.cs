// Stand-in for Ninject (not served by NuGet), written from the program's callers: the fluent syntax of a binding.
using Ninject.Activation;
using Ninject.Infrastructure;
using Ninject.Parameters;
using Ninject.Planning.Bindings;

namespace Ninject.Infrastructure
{
    public interface IHaveKernel
    {
        IKernel Kernel { get; }
    }
}

namespace Ninject.Syntax
{
    public interface IBindingToSyntax<T>
    {
        /// <summary>Builds TImplementation by constructor injection.</summary>
        IBindingWhenInWithOrOnSyntax<T> To<TImplementation>() where TImplementation : T;

        IBindingWhenInWithOrOnSyntax<T> ToMethod(Func<IContext, T> method);

        /// <summary>The provider is built by constructor injection and asked for each instance.</summary>
        IBindingWhenInWithOrOnSyntax<T> ToProvider<TProvider>() where TProvider : IProvider;
    }

    /// <summary>A binding that has its target; Kernel is the kernel it was made in (null outside one).</summary>
    public interface IBindingOnSyntax<T> : IHaveKernel;

    public interface IBindingWhenInWithOrOnSyntax<T> : IBindingOnSyntax<T>
    {
        /// <summary>The binding answers only the requests the condition accepts.</summary>
        IBindingWhenInWithOrOnSyntax<T> When(Func<IRequest, bool> condition);

        /// <summary>One instance for the kernel's lifetime, disposed with the kernel.</summary>
        IBindingWhenInWithOrOnSyntax<T> InSingletonScope();

        /// <summary>A new instance for each request (the default).</summary>
        IBindingWhenInWithOrOnSyntax<T> InTransientScope();

        IBindingWhenInWithOrOnSyntax<T> WithConstructorArgument(string name, object value);
    }

    internal sealed class BindingBuilder<T> : IBindingToSyntax<T>, IBindingWhenInWithOrOnSyntax<T>
    {
        private readonly StandardKernel _kernel;
        private readonly BindingTarget _target = new();

        public BindingBuilder(StandardKernel kernel, params Type[] services)
        {
            _kernel = kernel;
            foreach (var service in services) kernel?.AddBinding(new Binding(service, _target));
        }

        public IKernel Kernel => _kernel;

        public IBindingWhenInWithOrOnSyntax<T> To<TImplementation>() where TImplementation : T
        {
            _target.Create = context => _kernel.Construct(typeof(TImplementation), (Context)context);
            return this;
        }

        public IBindingWhenInWithOrOnSyntax<T> ToMethod(Func<IContext, T> method)
        {
            _target.Create = context => method(context);
            return this;
        }

        public IBindingWhenInWithOrOnSyntax<T> ToProvider<TProvider>() where TProvider : IProvider
        {
            _target.Create = context => ((IProvider)_kernel.Construct(typeof(TProvider), (Context)context)).Create(context);
            return this;
        }

        public IBindingWhenInWithOrOnSyntax<T> When(Func<IRequest, bool> condition)
        {
            _target.Condition = condition;
            return this;
        }

        public IBindingWhenInWithOrOnSyntax<T> InSingletonScope()
        {
            _target.Singleton = true;
            return this;
        }

        public IBindingWhenInWithOrOnSyntax<T> InTransientScope()
        {
            _target.Singleton = false;
            return this;
        }

        public IBindingWhenInWithOrOnSyntax<T> WithConstructorArgument(string name, object value)
        {
            _target.Parameters.Add(new ConstructorArgument(name, value));
            return this;
        }
    }
}
