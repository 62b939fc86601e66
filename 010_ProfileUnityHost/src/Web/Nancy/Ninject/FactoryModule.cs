using System;
using System.Linq;
using System.Reflection;
using Ninject;
using Ninject.Modules;
using Ninject.Parameters;
using Ninject.Planning.Bindings;

namespace ProfileUnity.Host.Web.Nancy.Ninject
{
	/// <summary>
	/// Factory module.
	/// </summary>
    public class FactoryModule : NinjectModule
    {
	    /// <summary>
	    /// Loads the module into the kernel.
	    /// </summary>
	    public override void Load()
        {
            Bind(typeof(Func<>)).ToMethod(CreateFunc).When(VerifyFactoryFunction);
        }

		/// <summary>
		/// Creates a function to return a typed instance on invocation.  
		/// 
		/// Example:
		/// 
		/// class ClassWithAFunc
		/// {
		///		public ClassWithAFunc(Func&lt;IFoo&gt; fooFactory)
		///		{
		///		}
		/// }
		/// 
		/// var instance = kernel.Get&lt;ClassWithAFunc&gt;();
		/// </summary>
        private static object CreateFunc(global::Ninject.Activation.IContext ctx)
        {
            var factoryType = typeof(FunctionFactory<>).MakeGenericType(ctx.GenericArguments);
            var ctor = factoryType.GetConstructors().Single();
            var factory = ctor.Invoke([ctx.Kernel]);

            return factoryType
                .GetMethod(nameof(FunctionFactory<object>.Create))
                !.Invoke(factory, []);
        }
        
        /// <summary>
        /// Checks to see if the type can be created.
        /// </summary>
        /// <param name="service">Service type.</param>
        /// <returns>Returns true is validated.</returns>
        private static bool TypeIsSelfBindable(Type service)
        {
            return !service.IsInterface && 
                   !service.IsAbstract && 
                   !service.IsValueType && 
                   service != typeof(string) && 
                   !service.ContainsGenericParameters;
        }

		/// <summary>
		/// Verify the factory functions are valid.
		/// </summary>
		/// <param name="request">Request parameters.</param>
		/// <returns>Returns true if validated.</returns>
        private static bool VerifyFactoryFunction(global::Ninject.Activation.IRequest request)
        {
            var genericParameter = request.Service.GetGenericArguments();
            if(genericParameter.Count() != 1) return false;
            var type = genericParameter.Single();

            return request.ParentContext.Kernel.CanResolve(
                new global::Ninject.Activation.Request(
                    genericParameter[0], 
                    null, 
                    Enumerable.Empty<IParameter>(), 
                    null, 
                    false, 
                    true)) || 
                   TypeIsSelfBindable(type);
        }
	    
		/// <summary>
		/// Internal Factory class for functions.
		/// </summary>
        public class FunctionFactory<T>(IKernel kernel)
        {
            public Func<T> Create()
            {
                return () => kernel.Get<T>();
            }
        }
    }
}
