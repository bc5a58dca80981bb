// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// No WPF types here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caliburn.Micro
{
    /// <summary>Static service locator; BootstrapperBase.Initialize points the delegates at its overrides.</summary>
    public static class IoC
    {
        public static Func<Type, string, object> GetInstance = (service, key) => throw new InvalidOperationException("IoC is not initialized.");
        public static Func<Type, IEnumerable<object>> GetAllInstances = service => throw new InvalidOperationException("IoC is not initialized.");
        public static Action<object> BuildUp = instance => throw new InvalidOperationException("IoC is not initialized.");

        public static T Get<T>(string key = null) => (T)GetInstance(typeof(T), key);
    }

    /// <summary>
    /// Small container: singletons, per-request types and instances, keyed optionally. Types are
    /// built through their public constructor with the most parameters, each parameter resolved
    /// by type (an unresolvable one gets its default value, or null).
    /// </summary>
    public class SimpleContainer
    {
        sealed class Entry
        {
            public Type Service;
            public string Key;
            public Func<SimpleContainer, object> Handler;
        }

        readonly List<Entry> entries = new List<Entry>();

        public void RegisterInstance(Type service, string key, object implementation) =>
            RegisterHandler(service, key, _ => implementation);

        public void RegisterPerRequest(Type service, string key, Type implementation) =>
            RegisterHandler(service, key, c => c.BuildInstance(implementation));

        public void RegisterSingleton(Type service, string key, Type implementation)
        {
            object singleton = null;
            var gate = new object();
            RegisterHandler(service, key, c => { lock (gate) return singleton ?? (singleton = c.BuildInstance(implementation)); });
        }

        public void RegisterHandler(Type service, string key, Func<SimpleContainer, object> handler)
        {
            lock (entries) entries.Add(new Entry { Service = service, Key = key, Handler = handler });
        }

        public SimpleContainer Instance<TService>(TService instance)
        {
            RegisterInstance(typeof(TService), null, instance);
            return this;
        }

        public SimpleContainer Singleton<TImplementation>(string key = null) =>
            Singleton<TImplementation, TImplementation>(key);

        public SimpleContainer Singleton<TService, TImplementation>(string key = null) where TImplementation : TService
        {
            RegisterSingleton(typeof(TService), key, typeof(TImplementation));
            return this;
        }

        public SimpleContainer PerRequest<TImplementation>(string key = null) =>
            PerRequest<TImplementation, TImplementation>(key);

        public SimpleContainer PerRequest<TService, TImplementation>(string key = null) where TImplementation : TService
        {
            RegisterPerRequest(typeof(TService), key, typeof(TImplementation));
            return this;
        }

        /// <summary>The registered instance, or null when nothing is registered for it.</summary>
        public object GetInstance(Type service, string key) => GetEntry(service, key)?.Handler(this);

        public IEnumerable<object> GetAllInstances(Type service)
        {
            Entry[] matching;
            lock (entries) matching = entries.Where(e => e.Service == service).ToArray();
            return matching.Select(e => e.Handler(this)).ToList();
        }

        /// <summary>Fills writable interface-typed properties that have a registration.</summary>
        public void BuildUp(object instance)
        {
            foreach (var property in instance.GetType().GetProperties())
            {
                if (!property.CanRead || !property.CanWrite || !property.PropertyType.IsInterface) continue;
                var value = GetAllInstances(property.PropertyType).FirstOrDefault();
                if (value != null) property.SetValue(instance, value, null);
            }
        }

        protected object BuildInstance(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null)
                return Activator.CreateInstance(type); // structs
            // Each parameter is resolved only by a registration of its exact type, so an
            // unregistered Func<T> or IEnumerable<T> parameter gets null in this stub, where
            // Caliburn.Micro's container builds a factory or the list of all registrations.
            var args = constructor.GetParameters()
                .Select(p => GetInstance(p.ParameterType, null) ?? (p.HasDefaultValue ? p.DefaultValue : null))
                .ToArray();
            return Reflect.Call(() => constructor.Invoke(args));
        }

        /// <summary>
        /// A service and key registered more than once is not an error here: the earliest
        /// registration wins, whereas Caliburn.Micro throws when asked for a service and key with
        /// more than one handler.
        /// </summary>
        Entry GetEntry(Type service, string key)
        {
            lock (entries)
            {
                if (service == null) return entries.FirstOrDefault(e => e.Key == key);
                if (key == null)
                    return entries.FirstOrDefault(e => e.Service == service && e.Key == null)
                        ?? entries.FirstOrDefault(e => e.Service == service);
                return entries.FirstOrDefault(e => e.Service == service && e.Key == key);
            }
        }
    }
}
