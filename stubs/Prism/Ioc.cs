// Stand-in for Prism's container abstraction (namespace Prism.Ioc) with a small container that
// builds types through their largest public constructor.
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to, string name = null);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterInstance(Type type, object instance);
    }

    public static class ContainerExtensions
    {
        public static T Resolve<T>(this IContainerProvider container) => (T)container.Resolve(typeof(T));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
            => registry.RegisterSingleton(typeof(T), typeof(T));

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance)
            => registry.RegisterInstance(typeof(T), instance);

        /// <summary>
        /// Registers the view under the dialog name (by default the view's short name) and pairs
        /// it with its view model.
        /// </summary>
        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null)
        {
            ViewModelLocationProvider.Register<TView, TViewModel>();
            return registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }
    }

    public class Container : IContainerProvider, IContainerRegistry
    {
        private readonly Dictionary<(Type, string), Func<object>> _registrations = new Dictionary<(Type, string), Func<object>>();

        public IContainerRegistry Register(Type from, Type to, string name = null)
        {
            _registrations[(from, name)] = () => Create(to);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            var instance = new Lazy<object>(() => Create(to));
            _registrations[(from, null)] = () => instance.Value;
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            _registrations[(type, null)] = () => instance;
            return this;
        }

        public object Resolve(Type type) => Resolve(type, null);

        public object Resolve(Type type, string name)
        {
            if (_registrations.TryGetValue((type, name), out var factory))
            {
                return factory();
            }
            if (name != null || type.IsAbstract)
            {
                throw new InvalidOperationException($"Nothing is registered for {type.FullName} {name}.");
            }
            return Create(type);
        }

        private object Create(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }
    }
}
