// Stand-in for Ninject (not served by NuGet), written from the program's callers: the module a program writes its
// bindings in.
using Ninject.Syntax;

namespace Ninject.Modules
{
    public abstract class NinjectModule
    {
        private StandardKernel _kernel;

        /// <summary>The kernel the module is being loaded into; null while the module is not loaded by a kernel.</summary>
        public IKernel Kernel => _kernel;

        /// <summary>Makes the bindings. Each is in force as soon as it is made, so Load may resolve what it bound before.</summary>
        public abstract void Load();

        internal void OnLoad(StandardKernel kernel)
        {
            _kernel = kernel;
            Load();
        }

        protected IBindingToSyntax<T> Bind<T>() => new BindingBuilder<T>(_kernel, typeof(T));

        /// <summary>One binding for both services: a singleton is one instance under both names.</summary>
        protected IBindingToSyntax<T1> Bind<T1, T2>() => new BindingBuilder<T1>(_kernel, typeof(T1), typeof(T2));

        /// <summary>A binding for a service type known at run time; an open generic type answers for all its closed types.</summary>
        protected IBindingToSyntax<object> Bind(Type service) => new BindingBuilder<object>(_kernel, service);
    }
}
