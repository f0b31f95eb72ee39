// Stand-in for Ninject, the dependency-injection container (not served by the package registry): only what the
// TPV kernel calls - new StandardKernel(), Bind<T>().To<TImpl>().InSingletonScope(), Get<T>(), [Inject], Dispose().
using System;
using System.Collections.Generic;

namespace Ninject
{
    public interface IKernel : IDisposable
    {
        Binding<T> Bind<T>();
        T Get<T>();
    }

    public class StandardKernel : IKernel
    {
        readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>();

        public Binding<T> Bind<T>()
        {
            return new Binding<T>(factories);
        }

        public T Get<T>()
        {
            // Unbound types throw KeyNotFoundException here; Ninject self-binds concrete classes.
            return (T)factories[typeof(T)]();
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
            // Uses only the parameterless constructor and sets no [Inject] properties, unlike
            // Ninject.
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

    [AttributeUsage(AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }
}
