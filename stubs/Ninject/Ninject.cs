// Stand-in for Ninject, the dependency-injection container (not served by the package registry): only what the
// TPV kernel calls - new StandardKernel(), Bind<T>().To<TImpl>().InSingletonScope(), Get<T>(), [Inject], Dispose().
using System;
using System.Collections.Generic;

namespace Ninject
{
    public interface IKernel : IDisposable
    {
        Binding<T> Bind<T>();
        object Get(Type _service);
    }

    public class StandardKernel : IKernel
    {
        readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>();

        public Binding<T> Bind<T>()
        {
            return new Binding<T>(factories);
        }

        public object Get(Type _service)
        {
            return factories[_service]();
        }

        public void Dispose()
        {
            factories.Clear();
        }
    }

    public class Binding<T>
    {
        readonly Dictionary<Type, Func<object>> factories;

        public Binding(Dictionary<Type, Func<object>> _factories)
        {
            factories = _factories;
        }

        public Binding<T> To<TImpl>() where TImpl : T, new()
        {
            factories[typeof(T)] = () => new TImpl();
            return this;
        }

        public void InSingletonScope()
        {
            Func<object> create = factories[typeof(T)];
            object instance = null;
            factories[typeof(T)] = () => instance ?? (instance = create());
        }
    }

    public static class ResolutionExtensions
    {
        public static T Get<T>(this IKernel _kernel)
        {
            return (T)_kernel.Get(typeof(T));
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }
}
