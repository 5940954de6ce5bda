// Stand-in for Microsoft.Management.Infrastructure (CIM sessions, classes, instances and their
// MI_XML serialization), which needs Windows' own mi.dll. Its sessions reach the in-memory
// Hyper-V of InMemoryHyperV.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Docker.Stubs.HyperV;

namespace Microsoft.Management.Infrastructure
{
    public enum NativeErrorCode
    {
        InvalidNamespace = 3,
        InvalidClass = 5,
        NotFound = 6
    }

    public class CimException : Exception
    {
        public CimException(NativeErrorCode nativeErrorCode, string message) : base(message)
        {
            NativeErrorCode = nativeErrorCode;
        }

        public NativeErrorCode NativeErrorCode { get; }
    }

    public class CimSystemProperties
    {
        public string ClassName { get; internal set; }
        public string Namespace { get; internal set; }
    }

    public class CimClass
    {
        internal CimClass(string namespaceName, string className)
        {
            CimSystemProperties = new CimSystemProperties { ClassName = className, Namespace = namespaceName };
        }

        public CimSystemProperties CimSystemProperties { get; }
    }

    [Flags]
    public enum CimFlags : long
    {
        Key = 0x100
    }

    public class CimProperty
    {
        internal CimProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The flags are dropped in this stub, so a property made here carries no CimFlags, unlike
        /// MMI, whose CimProperty.Create keeps them on the property.
        /// </summary>
        public static CimProperty Create(string name, object value, CimFlags flags) => new CimProperty(name, value);

        public string Name { get; }
        public object Value { get; set; }
    }

    public class CimKeyedCollection : IEnumerable<CimProperty>
    {
        private readonly List<CimProperty> _properties = new List<CimProperty>();

        public CimProperty this[string name] => _properties.FirstOrDefault(p => p.Name == name);

        public void Add(CimProperty property) => Set(property.Name, property.Value);

        internal void Set(string name, object value)
        {
            var property = this[name];
            if (property == null)
            {
                _properties.Add(new CimProperty(name, value));
            }
            else
            {
                property.Value = value;
            }
        }

        public IEnumerator<CimProperty> GetEnumerator() => _properties.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CimInstance
    {
        public CimInstance(CimClass cimClass)
        {
            CimSystemProperties = new CimSystemProperties
            {
                ClassName = cimClass.CimSystemProperties.ClassName,
                Namespace = cimClass.CimSystemProperties.Namespace
            };
        }

        public CimInstance(string className, string namespaceName) : this(new CimClass(namespaceName, className))
        {
        }

        /// <summary>
        /// A copy: its own properties, arrays included.
        /// </summary>
        public CimInstance(CimInstance instance) : this(new CimClass(instance.CimSystemProperties.Namespace, instance.CimSystemProperties.ClassName))
        {
            foreach (var property in instance.CimInstanceProperties)
            {
                CimInstanceProperties.Set(property.Name, property.Value is Array array ? array.Clone() : property.Value);
            }
        }

        public CimSystemProperties CimSystemProperties { get; }
        public CimKeyedCollection CimInstanceProperties { get; } = new CimKeyedCollection();

        internal object this[string name]
        {
            get => CimInstanceProperties[name]?.Value;
            set => CimInstanceProperties.Set(name, value);
        }
    }

    public class CimSession
    {
        private readonly InMemoryHyperV _host;

        internal CimSession(InMemoryHyperV host)
        {
            _host = host;
        }

        public CimClass GetClass(string namespaceName, string className)
        {
            // No class is looked up: any namespace and class name give a CimClass here, unlike
            // MMI, which fetches the class definition from the server and throws a CimException
            // for an unknown class.
            return new CimClass(namespaceName, className);
        }

        public IEnumerable<CimClass> EnumerateClasses(string namespaceName)
        {
            // Every namespace lists the same classes here, those the Mapper knows, whereas MMI
            // asks the server for the classes that the given namespace holds.
            return SimCim.Core.Mapper.ClassNames.Select(name => new CimClass(namespaceName, name));
        }

        /// <summary>
        /// The instance as the provider holds it now.
        /// </summary>
        public CimInstance GetInstance(string namespaceName, CimInstance instance)
        {
            // The namespace argument is ignored in this stub and the host finds the instance by
            // the instance alone, while MMI looks it up in the named namespace.
            return new CimInstance(_host.Find(instance) ?? throw new CimException(NativeErrorCode.NotFound, "Not found"));
        }

        public void DeleteInstance(CimInstance instance)
        {
            _host.Delete(instance);
        }
    }
}

namespace Microsoft.Management.Infrastructure.Options
{
    public class CimOperationOptions
    {
        public CancellationToken CancellationToken { get; set; }
    }
}

namespace Microsoft.Management.Infrastructure.Serialization
{
    public enum InstanceSerializationOptions
    {
        None = 0
    }

    /// <summary>
    /// MI_XML: an INSTANCE element with a PROPERTY (or PROPERTY.ARRAY of VALUE) per property, in
    /// UTF-16.
    /// </summary>
    public class CimSerializer : IDisposable
    {
        /// <summary>
        /// Both arguments are ignored, so any format name gives this XML serializer, unlike MMI,
        /// which uses the format to choose its serializer.
        /// </summary>
        public static CimSerializer Create(string format, uint flags) => new CimSerializer();

        public byte[] Serialize(CimInstance instance, InstanceSerializationOptions options)
        {
            var xml = new XElement("INSTANCE", new XAttribute("CLASSNAME", instance.CimSystemProperties.ClassName),
                instance.CimInstanceProperties.Where(p => p.Value != null).Select(p => p.Value is Array array
                    ? new XElement("PROPERTY.ARRAY", new XAttribute("NAME", p.Name), new XAttribute("TYPE", array.GetType().GetElementType().FullName),
                        array.Cast<object>().Select(v => new XElement("VALUE", v)))
                    : new XElement("PROPERTY", new XAttribute("NAME", p.Name), new XAttribute("TYPE", p.Value.GetType().FullName), p.Value)));
            return Encoding.Unicode.GetBytes(xml.ToString());
        }

        /// <summary>
        /// Nothing is released here, unlike MMI, where Dispose frees the serializer's native
        /// handle.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class CimDeserializer : IDisposable
    {
        public static CimDeserializer Create(string format, uint flags) => new CimDeserializer();

        public CimInstance DeserializeInstance(byte[] serializedData, ref uint offset, IEnumerable<CimClass> cimClasses)
        {
            var xml = XElement.Parse(Encoding.Unicode.GetString(serializedData, (int)offset, serializedData.Length - (int)offset));
            offset = (uint)serializedData.Length;
            var className = (string)xml.Attribute("CLASSNAME");
            var cimClass = cimClasses.FirstOrDefault(c => c.CimSystemProperties.ClassName == className)
                           ?? throw new CimException(NativeErrorCode.InvalidClass, $"Unknown class {className}");
            var instance = new CimInstance(cimClass);
            foreach (var property in xml.Elements())
            {
                var type = Type.GetType((string)property.Attribute("TYPE"));
                object Parse(string text) => type == typeof(string) ? text : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
                if (property.Name == "PROPERTY.ARRAY")
                {
                    var values = property.Elements("VALUE").Select(v => Parse(v.Value)).ToArray();
                    var array = Array.CreateInstance(type, values.Length);
                    values.CopyTo(array, 0);
                    instance.CimInstanceProperties.Set((string)property.Attribute("NAME"), array);
                }
                else
                {
                    instance.CimInstanceProperties.Set((string)property.Attribute("NAME"), Parse(property.Value));
                }
            }
            return instance;
        }

        public void Dispose()
        {
        }
    }
}
