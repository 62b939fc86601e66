// Stand-in for Ninject (not served by NuGet), written from the program's callers: the kernel that modules load
// their bindings into and that builds objects by constructor injection.
using System.Collections.Concurrent;
using System.Reflection;
using Ninject.Activation;
using Ninject.Modules;
using Ninject.Parameters;
using Ninject.Planning.Bindings;

namespace Ninject
{
    /// <summary>Resolves services from the bindings of the loaded modules. Disposing it disposes the singletons it built.</summary>
    public interface IKernel : IDisposable
    {
        T Get<T>();
        object Get(Type service);

        /// <summary>True when a binding answers the request (implicit self-binding of a class does not count).</summary>
        bool CanResolve(IRequest request);
    }

    /// <summary>A service the kernel cannot build: no binding, more than one, or a dependency cycle.</summary>
    public class ActivationException(string message) : Exception(message);

    public class StandardKernel : IKernel
    {
        private readonly Dictionary<Type, List<Binding>> _bindings = new();
        private readonly ConcurrentDictionary<Type, BindingTarget> _selfBindings = new();
        private readonly List<IDisposable> _singletons = new();
        private readonly object _singletonLock = new();
        private readonly Context _rootContext;

        public StandardKernel(params NinjectModule[] modules)
        {
            _rootContext = new Context(this, null, null, []);
            foreach (var module in modules) module.OnLoad(this);
        }

        internal void AddBinding(Binding binding)
        {
            if (!_bindings.TryGetValue(binding.Service, out var list)) _bindings[binding.Service] = list = new List<Binding>();
            list.Add(binding);
        }

        public T Get<T>() => (T)Get(typeof(T));

        public object Get(Type service) => Resolve(new Request(service, _rootContext));

        public bool CanResolve(IRequest request) => Matching(request).Count > 0;

        /// <summary>True when a binding answers for the service or it is a class the kernel can construct.</summary>
        internal bool CanProvide(Type service)
        {
            return HasBinding(service) ||
                   (IsSelfBindable(service) && service.GetConstructors().Any(c => c.GetParameters().All(p => IsSatisfiable(p, _rootContext))));
        }

        /// <summary>True when a binding answers a direct request for the service.</summary>
        internal bool HasBinding(Type service) => Matching(new Request(service, _rootContext)).Count > 0;

        private List<Binding> Matching(IRequest request)
        {
            var req = request as Request;
            var found = new List<Binding>();
            if (_bindings.TryGetValue(request.Service, out var exact)) found.AddRange(exact);
            if (request.Service.IsConstructedGenericType && _bindings.TryGetValue(request.Service.GetGenericTypeDefinition(), out var open))
                found.AddRange(open);
            return found.Where(b => (b.Target.Condition == null || b.Target.Condition(request)) &&
                                    (req?.Constraint == null || req.Constraint(b))).ToList();
        }

        private object Resolve(Request request)
        {
            var bindings = Matching(request);
            // Every matching binding counts here, so a conditional binding and an unconditional
            // one that both answer a request make it fail; in Ninject the bindings whose condition
            // is met take precedence and the unconditional ones are dropped.
            if (bindings.Count > 1 && request.IsUnique)
                throw new ActivationException($"More than one binding for {request.Service}{Path(request)}");
            if (bindings.Count > 0) return Activate(bindings[0].Target, request);
            if (IsSelfBindable(request.Service))
                return Activate(_selfBindings.GetOrAdd(request.Service, t => new BindingTarget { Create = c => Construct(t, (Context)c) }), request);
            if (request.IsOptional) return null;
            throw new ActivationException($"No binding for {request.Service}{Path(request)}");
        }

        private object Activate(BindingTarget target, Request request)
        {
            if (target.Singleton && target.Created) return target.Instance;
            for (var parent = request.ParentContext as Context; parent?.Request != null; parent = parent.Request.ParentContext as Context)
                if (parent.Target == target) throw new ActivationException($"Cyclic dependency on {request.Service}{Path(request)}");
            if (target.Create == null) throw new ActivationException($"The binding of {request.Service} has no target");

            var context = new Context(this, request, target, target.Parameters.Concat(request.Parameters).ToList());
            if (!target.Singleton) return target.Create(context);
            lock (_singletonLock)
            {
                if (target.Created) return target.Instance;
                target.Instance = target.Create(context);
                target.Created = true;
                if (target.Instance is IDisposable disposable) _singletons.Add(disposable);
                return target.Instance;
            }
        }

        /// <summary>Builds the type through the public constructor with the most parameters the kernel can all supply.</summary>
        internal object Construct(Type type, Context context)
        {
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().All(p => IsSatisfiable(p, context)))
                .ThenByDescending(c => c.GetParameters().Length)
                .FirstOrDefault() ?? throw new ActivationException($"{type} has no public constructor{Path(context.Request)}");
            var arguments = constructor.GetParameters().Select(p => ResolveParameter(p, context)).ToArray();
            return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }

        private bool IsSatisfiable(ParameterInfo parameter, Context context) =>
            context.Parameters.Any(a => a.Name == parameter.Name) || parameter.HasDefaultValue || IsSelfBindable(parameter.ParameterType) ||
            Matching(new Request(parameter.ParameterType, context)).Count > 0;

        private object ResolveParameter(ParameterInfo parameter, Context context)
        {
            var argument = context.Parameters.LastOrDefault(a => a.Name == parameter.Name);
            if (argument != null) return argument.Value;
            var request = new Request(parameter.ParameterType, context);
            if (parameter.HasDefaultValue && Matching(request).Count == 0 && !IsSelfBindable(parameter.ParameterType))
                return parameter.DefaultValue;
            return Resolve(request);
        }

        private static bool IsSelfBindable(Type type) =>
            type.IsClass && !type.IsAbstract && type != typeof(string) && !type.ContainsGenericParameters;

        private static string Path(IRequest request)
        {
            var path = "";
            for (var parent = request?.ParentContext as Context; parent?.Request != null; parent = parent.Request.ParentContext as Context)
                path += $" <- {parent.Request.Service}";
            return path;
        }

        public void Dispose()
        {
            List<IDisposable> built;
            lock (_singletonLock)
            {
                built = [.. _singletons];
                _singletons.Clear();
            }
            built.Reverse();
            foreach (var singleton in built) singleton.Dispose();
        }
    }
}
