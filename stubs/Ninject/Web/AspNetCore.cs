// Stand-in for Ninject.Web.AspNetCore (not served by NuGet), written from the program's callers: ASP.NET Core
// resolves its own services from its service collection, and what only the kernel has (the program's managers,
// settings and whatever the kernel can construct) from the kernel, for controllers, middleware and the services of
// the collection that need them.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ninject.Modules;

namespace Ninject.Web.AspNetCore
{
    /// <summary>The kernel a web host is given through NinjectServiceProviderFactory.</summary>
    public class AspNetCoreKernel(params NinjectModule[] modules) : StandardKernel(modules);

    public class NinjectServiceProviderFactory(AspNetCoreKernel kernel) : IServiceProviderFactory<IServiceCollection>
    {
        public IServiceCollection CreateBuilder(IServiceCollection services) => services;

        public IServiceProvider CreateServiceProvider(IServiceCollection services)
        {
            // Controllers are built with the request's services and the kernel's.
            services.Replace(ServiceDescriptor.Singleton<IControllerActivator>(new KernelControllerActivator(kernel)));

            // A service of the collection whose constructor needs what only the kernel has is built the same way.
            var registered = services.Where(d => !d.IsKeyedService).Select(d => d.ServiceType).ToHashSet();
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                var type = descriptor.IsKeyedService ? null : descriptor.ImplementationType;
                if (type == null || type.ContainsGenericParameters || !type.GetConstructors().SelectMany(c => c.GetParameters())
                        .Any(p => !registered.Contains(p.ParameterType) && kernel.HasBinding(p.ParameterType)))
                    continue;
                services[i] = ServiceDescriptor.Describe(descriptor.ServiceType,
                    provider => ActivatorUtilities.CreateInstance(new KernelFallbackServiceProvider(provider, kernel), type), descriptor.Lifetime);
            }

            // The root provider (the host's services, from which middleware is built) falls back to the kernel too.
            return new KernelFallbackServiceProvider(services.BuildServiceProvider(), kernel);
        }
    }

    /// <summary>The services of the inner provider, and for a type it does not hold, the kernel's.</summary>
    internal sealed class KernelFallbackServiceProvider(IServiceProvider inner, AspNetCoreKernel kernel)
        : IServiceProvider, IServiceProviderIsService, IKeyedServiceProvider, IDisposable, IAsyncDisposable
    {
        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IServiceProviderIsService)) return this;
            return inner.GetService(serviceType) ?? (kernel.CanProvide(serviceType) ? kernel.Get(serviceType) : null);
        }

        public bool IsService(Type serviceType) =>
            (inner.GetService(typeof(IServiceProviderIsService)) as IServiceProviderIsService)?.IsService(serviceType) == true ||
            kernel.CanProvide(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) => ((IKeyedServiceProvider)inner).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            ((IKeyedServiceProvider)inner).GetRequiredKeyedService(serviceType, serviceKey);

        public void Dispose() => (inner as IDisposable)?.Dispose();

        public ValueTask DisposeAsync() => inner is IAsyncDisposable disposable ? disposable.DisposeAsync() : ValueTask.CompletedTask;
    }

    internal sealed class KernelControllerActivator(AspNetCoreKernel kernel) : IControllerActivator
    {
        public object Create(ControllerContext context) =>
            ActivatorUtilities.CreateInstance(new KernelFallbackServiceProvider(context.HttpContext.RequestServices, kernel),
                context.ActionDescriptor.ControllerTypeInfo.AsType());

        public void Release(ControllerContext context, object controller) => (controller as IDisposable)?.Dispose();
    }
}
