// Stand-in for Prism (Prism.Core): Prism.Ioc container abstractions. The program resolves through
// IContainerProvider and the start registers through IContainerRegistry; IContainerExtension is both.
using System;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        /// <summary>Builds (or returns the registered instance of) the type, injecting its constructor's parameters.</summary>
        object Resolve(Type type);

        /// <summary>Builds the type registered under the name.</summary>
        object Resolve(Type type, string name);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type from, Type to, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }

        public static T Resolve<T>(this IContainerProvider provider, string name)
        {
            return (T)provider.Resolve(typeof(T), name);
        }
    }

    public static class ContainerRegistryExtensions
    {
        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
        {
            return registry.RegisterSingleton(typeof(TFrom), typeof(TTo));
        }

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
        {
            return registry.RegisterSingleton(typeof(T), typeof(T));
        }

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
        {
            return registry.Register(typeof(TFrom), typeof(TTo));
        }
    }
}
