/*
 * Adapts Nancy's request-container bootstrapper to Ninject. A StandardKernel loaded with
 * FactoryModule is the application container, and each request gets a ChildKernel over it. Nancy's
 * engine, diagnostics, startup tasks and registration tasks are resolved from the application
 * container, while modules are bound and resolved in whichever kernel Nancy passes in. Four
 * Register methods keep a bool field so their bindings are added only on the first call for this
 * bootstrapper instance. Type and collection registrations reject the per-request lifetime with
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Diagnostics;
using Nancy.ErrorHandling;
using Ninject;
using Ninject.Extensions.ChildKernel;
using Ninject.Infrastructure;
using Ninject.Modules;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace ProfileUnity.Host.Web.Nancy.Ninject
{
    public abstract class NinjectNancyBootstrapper : NancyBootstrapperWithRequestContainerBase<IKernel>
    {
        /// <summary>
        /// Called by the base class for each request. The child kernel falls back to the
        /// application kernel when it lacks a binding, and the Singleton default scope makes
        /// implicitly bound types shared for the life of this child kernel.
        /// </summary>
        protected override IKernel CreateRequestContainer(NancyContext context)
        {
            return new ChildKernel(ApplicationContainer, new NinjectSettings { DefaultScopeCallback = StandardScopeCallbacks.Singleton });
        }

        protected sealed override IEnumerable<INancyModule> GetAllModules(IKernel container)
        {
            return container.GetAll<INancyModule>();
        }

        protected override IKernel GetApplicationContainer()
        {
            return new StandardKernel(new FactoryModule());
        }

        protected override IEnumerable<IApplicationStartup> GetApplicationStartupTasks()
        {
            return ApplicationContainer.GetAll<IApplicationStartup>();
        }

        protected override IDiagnostics GetDiagnostics()
        {
            return ApplicationContainer.Get<IDiagnostics>();
        }

        protected sealed override INancyEngine GetEngineInternal()
        {
            return ApplicationContainer.Get<INancyEngine>();
        }

        /// <summary>
        /// Adds a binding of INancyModule to moduleType on each call, then resolves the concrete
        /// moduleType directly rather than INancyModule. A type that does not implement
        /// INancyModule gives null from the as cast.
        /// </summary>
        protected override INancyModule GetModule(IKernel container, Type moduleType)
        {
            container.Bind<INancyModule>().To(moduleType);
            return container.Get(moduleType) as INancyModule;
        }

        protected override IEnumerable<IRegistrations> GetRegistrationTasks()
        {
            return ApplicationContainer.GetAll<IRegistrations>();
        }

        protected override IEnumerable<IRequestStartup> RegisterAndGetRequestStartupTasks(IKernel container, Type[] requestStartupTypes)
        {
            // Startup types are bound once per request container. Later calls on the same container
            // only resolve whatever it already holds.
            if (!container.GetBindings(typeof(IRequestStartup)).Any())
            {
                foreach (var requestStartupType in requestStartupTypes)
                {
                    container.Bind(typeof(IRequestStartup)).To(requestStartupType).InSingletonScope();
                }

                _registerAndGetRequestStartupTasks = true;
            }

            // Resolving through the container builds the startup instances with their
            // dependencies, and in singleton scope each type yields one instance per container.
            return container.GetAll<IRequestStartup>();
        }

        protected sealed override void RegisterBootstrapperTypes(IKernel applicationContainer)
        {
            // Binds the bootstrapper itself as the INancyModuleCatalog constant; the flag keeps a
            // second call from adding a duplicate binding.
            if (_registerBootstrapperTypes) return;

            applicationContainer.Bind<INancyModuleCatalog>().ToConstant(this);
            _registerBootstrapperTypes = true;
        }

        protected sealed override void RegisterCollectionTypes(IKernel container, IEnumerable<CollectionTypeRegistration> collectionTypeRegistrations)
        {
            // Example: a registration for type T with implementations [A, B] removes any existing
            // T bindings once, before A, then binds A and B, so GetAll on T yields both.
            foreach (var typeRegistration in collectionTypeRegistrations)
            {
                var isFirst = true;
                foreach (var implementationType in typeRegistration.ImplementationTypes)
                {
                    if (isFirst)
                    {
                        // work around the ninject problem that binding Foo -> Bar and then binding Foo -> Bar to Baz (or another Bar)
                        // can cause the first binding to be ignored.  So, remove any of the existing bindings before adding the
                        // new bindings, e.g. remove bindings for Foo -> Bar

                        var existingRegistration = container.TryGet(typeRegistration.RegistrationType);
                        if (existingRegistration != null)
                        {
                            container.Unbind(typeRegistration.RegistrationType);
                        }
                    }

                    // Cleared after the first implementation so that later implementations add to
                    // the bindings just made instead of replacing them.
                    isFirst = false;

                    switch (typeRegistration.Lifetime)
                    {
                        case Lifetime.Transient:
                            container.Bind(typeRegistration.RegistrationType).To(implementationType).InTransientScope();
                            break;
                        case Lifetime.Singleton:
                            container.Bind(typeRegistration.RegistrationType).To(implementationType).InSingletonScope();
                            break;
                        case Lifetime.PerRequest:
                            // Per-request registrations cannot be bound directly here, so they
                            // throw at once, and any undefined Lifetime value throws
                            // ArgumentOutOfRangeException.
                            throw new InvalidOperationException("Unable to directly register a per request lifetime.");
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }

        protected override void RegisterInstances(IKernel container, IEnumerable<InstanceRegistration> instanceRegistrations)
        {
            if (_registerInstances) return;

            foreach (var instanceRegistration in instanceRegistrations)
            {
                // Each instance is bound as a constant, so every resolution of its registration
                // type returns that same object.
                container.Bind(instanceRegistration.RegistrationType).ToConstant(instanceRegistration.Implementation);
            }

            _registerInstances = true;
        }

        protected sealed override void RegisterRequestContainerModules(IKernel container,
            IEnumerable<ModuleRegistration> moduleRegistrationTypes)
        {
            if (_registerRequestContainerModules) return;

            foreach (var r in moduleRegistrationTypes)
            {
                // Each module type is bound under its full type name, so several INancyModule
                // bindings can coexist and be told apart by name.
                container.Bind<INancyModule>()
                .To(r.ModuleType)
                .Named(r.ModuleType.FullName);
            }

            _registerRequestContainerModules = true;
        }

        protected sealed override void RegisterTypes(IKernel container, IEnumerable<TypeRegistration> typeRegistrations)
        {
            if (_registerTypes) return;

            foreach (var typeRegistration in typeRegistrations)
            {
                switch (typeRegistration.Lifetime)
                {
                    case Lifetime.Transient:
                        // Transient bindings create a new instance per resolution, while singleton
                        // bindings share one instance per kernel.
                        container.Bind(typeRegistration.RegistrationType).To(typeRegistration.ImplementationType).InTransientScope();
                        break;
                    case Lifetime.Singleton:
                        container.Bind(typeRegistration.RegistrationType).To(typeRegistration.ImplementationType).InSingletonScope();
                        break;
                    case Lifetime.PerRequest:
                        throw new InvalidOperationException("Unable to directly register a per request lifetime.");
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            _registerTypes = true;
        }

        private bool _registerInstances;
        private bool _registerRequestContainerModules;
        private bool _registerTypes;
        private bool _registerAndGetRequestStartupTasks;
        private bool _registerBootstrapperTypes;
    }
}
