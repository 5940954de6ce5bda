using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Docker.Core.Di
{
    /// <summary>
    /// Resolves an interface through its [ImplementedBy] class and builds a class through its
    /// constructor, resolving each parameter the same way. One instance is kept per type.
    /// </summary>
    public class Container
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            lock (_instances)
            {
                if (_instances.TryGetValue(type, out var instance))
                {
                    return instance;
                }

                if (type.IsInterface || type.IsAbstract)
                {
                    var implementedBy = type.GetCustomAttribute<ImplementedByAttribute>();
                    if (implementedBy == null)
                    {
                        throw new InvalidOperationException($"No implementation is known for {type.FullName}");
                    }
                    instance = Resolve(implementedBy.Implementation);
                }
                else
                {
                    instance = Build(type);
                }

                _instances[type] = instance;
                return instance;
            }
        }

        /// <summary>
        /// A new instance of the class, its constructor's parameters resolved by the container.
        /// </summary>
        public object Build(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }
}
