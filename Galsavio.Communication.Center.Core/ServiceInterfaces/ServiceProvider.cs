/*
 * A registry of service instances keyed by Type, implementing IServiceProvider. Every read and
 * write locks the one dictionary, so several threads can register and look up services. Add
 * replaces any existing entry, GetService returns null for types that were never added, and
 * Resolve casts that result.
 */
using System;
using System.Collections.Generic;

namespace Galsavio.Communication.Center.Core.ServiceInterfaces
{
    public class ServiceProvider : IServiceProvider
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void Clear()
        {
            lock (_services)
            {
                if(_services != null && _services.Count > 0)
                {
                    _services.Clear();
                }
            }
        }

        public void Add(Type type, object value)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (value == null) throw new ArgumentNullException("value");
            
            lock (_services)
            {
                // Adding the same type twice replaces the earlier instance instead of throwing.
                if (_services.ContainsKey(type))
                {
                    _services[type] = value;
                }
                else
                {
                    _services.Add(type, value);
                }
            }
        }

        public void Remove(Type type)
        {
            if (type == null) throw new ArgumentNullException("type");

            lock (_services)
            {
                _services.Remove(type);
            }
        }

        public T Resolve<T>()
        {
            // For an unregistered reference type this yields null; for an unregistered value type,
            // unboxing null throws NullReferenceException.
            return (T)GetService(typeof(T));    
        }

        public object GetService(Type serviceType)
        {
            lock (_services)
            {
                // A null serviceType makes TryGetValue throw ArgumentNullException.
                return _services.TryGetValue(serviceType, out object service) ? service : null;
            }
        }


    }
}
