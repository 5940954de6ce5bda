// Stand-in for SimCim (typed wrappers of CIM classes, their scopes, associations and events), the
// way HyperV/HyperVInfrastructure.cs and HyperVTaskMonitor use it. Each wrapper reads and writes its
// CimInstance; methods and associations are answered by the in-memory Hyper-V.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Docker.Core.Di;
using Docker.Stubs.HyperV;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace SimCim.Core
{
    [ImplementedBy(typeof(InfrastructureObjectScopeProvider))]
    public interface IInfrastructureObjectScopeProvider
    {
        IInfrastructureObjectScope CreateRootVirtualizationV2();
        IInfrastructureObjectScope CreateRootCimV2();
        IInfrastructureObjectScope CreateRootStandardCimV2();
    }

    /// <summary>
    /// Scopes on this machine's (in-memory) Hyper-V.
    /// </summary>
    public class InfrastructureObjectScopeProvider : IInfrastructureObjectScopeProvider
    {
        public IInfrastructureObjectScope CreateRootVirtualizationV2() => new InfrastructureObjectScope(InMemoryHyperV.Machine, "root/virtualization/v2");
        public IInfrastructureObjectScope CreateRootCimV2() => new InfrastructureObjectScope(InMemoryHyperV.Machine, "root/cimv2");
        public IInfrastructureObjectScope CreateRootStandardCimV2() => new InfrastructureObjectScope(InMemoryHyperV.Machine, "root/standardcimv2");
    }

    public interface IInfrastructureObjectScope : IDisposable
    {
        CimSession CimSession { get; }
        Mapper Mapper { get; }
        IEnumerable<T> EnumerateInstances<T>() where T : IInfrastructureObject;
        IEnumerable<T> QueryInstances<T>(string filter, CimOperationOptions options = null) where T : IInfrastructureObject;
        IObservable<T> QueryInstancesAsync<T>(string filter, CimOperationOptions options = null) where T : IInfrastructureObject;
        IObservable<BookmarkedEvent<T>> SubscribeToEvents<T>(uint? pollingInterval, string filter, CimOperationOptions options);
        CimOperationOptions KeysOnlyOption();
    }

    public class InfrastructureObjectScope : IInfrastructureObjectScope
    {
        internal InfrastructureObjectScope(InMemoryHyperV host, string namespaceName)
        {
            Host = host;
            Namespace = namespaceName;
            CimSession = new CimSession(host);
        }

        internal InMemoryHyperV Host { get; }
        internal string Namespace { get; }
        public CimSession CimSession { get; }
        public Mapper Mapper { get; } = new Mapper();

        public IEnumerable<T> EnumerateInstances<T>() where T : IInfrastructureObject => QueryInstances<T>("");

        public IEnumerable<T> QueryInstances<T>(string filter, CimOperationOptions options = null) where T : IInfrastructureObject
        {
            // The options, and so their cancellation token, are ignored in this stub, while a CIM
            // query stops when the token in its options is cancelled.
            return Host.Query(Namespace, Mapper.ClassNamesOf(typeof(T)), filter).Select(i => (T)Mapper.Create(this, i)).ToList();
        }

        public IObservable<T> QueryInstancesAsync<T>(string filter, CimOperationOptions options = null) where T : IInfrastructureObject
        {
            return QueryInstances<T>(filter, options).ToObservable();
        }

        /// <summary>
        /// The modification events of the provider's instances (its jobs).
        /// </summary>
        public IObservable<BookmarkedEvent<T>> SubscribeToEvents<T>(uint? pollingInterval, string filter, CimOperationOptions options)
        {
            // The polling interval, filter and options are ignored: every modification the host
            // reports is passed on, whereas a CIM event subscription delivers only the events its
            // query selects.
            return Host.Modifications.Select(i => new BookmarkedEvent<T>((T)(object)new SimCim.Root.Virtualization.V2.InstanceModificationEvent(i)));
        }

        public CimOperationOptions KeysOnlyOption() => new CimOperationOptions();

        public void Dispose()
        {
        }
    }

    public class BookmarkedEvent<T>
    {
        public BookmarkedEvent(T ev)
        {
            Event = ev;
        }

        public T Event { get; }
    }

    public interface IInfrastructureObject
    {
        IInfrastructureObjectScope InfrastuctureObjectScope { get; }
        CimInstance InnerCimInstance { get; }
        void Connect(IInfrastructureObjectScope scope, CimInstance instance);
        CimInstance AsCimInstance();
    }

    public abstract class InfrastructureObject : IInfrastructureObject
    {
        protected InfrastructureObject()
        {
        }

        protected InfrastructureObject(IInfrastructureObjectScope scope, CimInstance instance)
        {
            Connect(scope, instance);
        }

        public IInfrastructureObjectScope InfrastuctureObjectScope { get; private set; }
        public CimInstance InnerCimInstance { get; private set; }

        public void Connect(IInfrastructureObjectScope scope, CimInstance instance)
        {
            InfrastuctureObjectScope = scope;
            InnerCimInstance = instance;
        }

        public CimInstance AsCimInstance() => InnerCimInstance;

        public void SetProperty(string name, object value) => InnerCimInstance.CimInstanceProperties.Set(name, value);

        protected T Get<T>([CallerMemberName] string name = null) => (T)InnerCimInstance.CimInstanceProperties[name]?.Value;

        protected void Set(object value, [CallerMemberName] string name = null) => SetProperty(name, value);

        internal InMemoryHyperV Host => ((InfrastructureObjectScope)InfrastuctureObjectScope).Host;

        /// <summary>
        /// The wrappers of the instances that the provider answers.
        /// </summary>
        internal IEnumerable<T> Wrap<T>(IEnumerable<CimInstance> instances) => instances.Select(i => InfrastuctureObjectScope.Mapper.Create(InfrastuctureObjectScope, i)).OfType<T>().ToList();

        internal T Wrap<T>(CimInstance instance) where T : class => instance == null ? null : (T)InfrastuctureObjectScope.Mapper.Create(InfrastuctureObjectScope, instance);
    }

    /// <summary>
    /// The wrapper class of each CIM class.
    /// </summary>
    public class Mapper
    {
        private static readonly Dictionary<string, Type> Types = typeof(Mapper).Assembly.GetTypes()
            .Where(t => t.Namespace != null && t.Namespace.StartsWith("SimCim.Root") && typeof(IInfrastructureObject).IsAssignableFrom(t))
            .ToDictionary(ClassName);

        internal static IEnumerable<string> ClassNames => Types.Keys;

        /// <summary>
        /// Msvm_ComputerSystem for MsvmComputerSystem, CIM_ConcreteJob for CIMConcreteJob...
        /// </summary>
        private static string ClassName(Type type)
        {
            var prefix = new[] { "Msvm", "CIM", "Win32", "MSFT" }.First(p => type.Name.StartsWith(p));
            return prefix + "_" + type.Name.Substring(prefix.Length);
        }

        internal static IEnumerable<string> ClassNamesOf(Type type) => Types.Where(t => type.IsAssignableFrom(t.Value)).Select(t => t.Key);

        public IInfrastructureObject Create(IInfrastructureObjectScope scope, CimInstance instance)
        {
            var result = (IInfrastructureObject)Activator.CreateInstance(Types[instance.CimSystemProperties.ClassName]);
            result.Connect(scope, instance);
            return result;
        }
    }

    public static class AssociationsExtensions
    {
        public static SimCim.Root.Virtualization.V2.Associations Associations(this IInfrastructureObjectScope scope)
        {
            return new SimCim.Root.Virtualization.V2.Associations(scope);
        }
    }

    /// <summary>
    /// One association class: each method follows it from an instance to the instances in a role.
    /// </summary>
    public abstract class Association
    {
        private readonly IInfrastructureObjectScope _scope;
        private readonly string _name;

        protected Association(IInfrastructureObjectScope scope, string name)
        {
            _scope = scope;
            _name = name;
        }

        protected IEnumerable<T> Follow<T>(IInfrastructureObject source, [CallerMemberName] string role = null)
        {
            var scope = (InfrastructureObjectScope)_scope;
            return scope.Host.Associated(_name, role, source.InnerCimInstance).Select(i => scope.Mapper.Create(scope, i)).OfType<T>().ToList();
        }
    }
}
