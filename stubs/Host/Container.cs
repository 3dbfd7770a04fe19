// Stand-in for the host program's plug-in loading: the [Plugin] attribute, its small service
// container and the loader that builds every [Plugin] class of an assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
        void RegisterInstance<T>();
    }

    /// <summary>The host's container: what is registered, and classes built from it.</summary>
    public class ServiceContainer : IServiceRegistry, IServiceLocator, IObjectBuilder
    {
        private readonly Dictionary<Type, List<Func<object>>> registrations = new();
        private readonly Dictionary<Type, object> built = new();

        public ServiceContainer()
        {
            RegisterInstance<IServiceRegistry>(this);
            RegisterInstance<IServiceLocator>(this);
            RegisterInstance<IObjectBuilder>(this);
            RegisterInstance(Timelines);
            RegisterInstance<ITimelineTypeRegistry>(Timelines);
            RegisterInstance<ISourceTypeRegistry>(Timelines);
            RegisterInstance<ITimelineFactory>(Timelines);
            RegisterInstance<ITimelineEntityFactory>(Timelines);
            RegisterInstance<ITranslator>(new Translator());
            RegisterInstance(new PluginContext("stand-in", AppContext.BaseDirectory));
        }

        public TimelineHost Timelines { get; } = new();

        public void RegisterInstance<T>(T instance) => Add(typeof(T), () => instance);

        public void RegisterInstance<T>() => Add(typeof(T), () => Build(typeof(T)));

        private void Add(Type type, Func<object> get)
        {
            if (!registrations.TryGetValue(type, out var list))
                registrations[type] = list = new List<Func<object>>();
            list.Add(get);
        }

        public T GetInstance<T>() => (T)GetInstance(typeof(T));

        public IEnumerable<T> GetAllInstances<T>() =>
            registrations.GetValueOrDefault(typeof(T))?.Select(get => (T)get()) ?? Enumerable.Empty<T>();

        public T Build<T>() => (T)Build(typeof(T));

        private object GetInstance(Type type) =>
            registrations.TryGetValue(type, out var list) ? list[^1]() : Build(type);

        /// <summary>One instance per class: its constructor's arguments come from what is registered.</summary>
        private object Build(Type type)
        {
            if (built.TryGetValue(type, out var instance))
                return instance;
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException($"Nothing is registered for {type.FullName}.");
            // The widest constructor whose arguments are all services, not values.
            var constructor = type.GetConstructors()
                .Where(c => c.GetParameters().All(p => p.ParameterType.IsClass && p.ParameterType != typeof(string) && !p.ParameterType.IsArray || p.ParameterType.IsInterface))
                .OrderByDescending(c => c.GetParameters().Length).First();
            instance = constructor.Invoke(constructor.GetParameters().Select(p => GetInstance(p.ParameterType)).ToArray());
            return built[type] = instance;
        }

        /// <summary>Builds every [Plugin] class of the assembly; one whose constructor throws is reported and skipped.</summary>
        public List<Type> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<Type>();
            Type[] types;
            // The view types derive from WPF, which is not on every machine.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                try
                {
                    Build(type);
                    loaded.Add(type);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError($"Plug-in {type.FullName} failed to load", e is TargetInvocationException { InnerException: { } inner } ? inner : e);
                }
            }
            return loaded;
        }
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>();
    }
}
