/*
 * Holds the four parts of a WMI path (namespace, class, key property and key value) and converts
 * between three forms: a live instance, the quoted path string, and the instance fetched back from
 * a CIM session. Parse reads what ToString writes, and GetInfrastructureObject queries by that
 * single key.
 */
using System.Text.RegularExpressions;
using Microsoft.Management.Infrastructure;
using SimCim.Core;

namespace Docker.Backend.HyperV
{
    /// <summary>
    /// The WMI object path of an instance, by its key (InstanceID, else Name), e.g.
    /// root/virtualization/v2:Msvm_ResourceAllocationSettingData.InstanceID="Microsoft:A\\B". Hyper-V
    /// names a device's parent, or a port's switch, this way.
    /// </summary>
    public class HyperVObjectKey
    {
        private readonly string _namespace;
        private readonly string _className;
        private readonly string _keyName;
        private readonly string _keyValue;

        public HyperVObjectKey(IInfrastructureObject obj)
        {
            var instance = obj.InnerCimInstance;
            _namespace = instance.CimSystemProperties.Namespace;
            _className = instance.CimSystemProperties.ClassName;
            // InstanceID is used when it is present and not null. Otherwise the key is taken to be
            // Name, and its value is read as a string.
            _keyName = instance.CimInstanceProperties["InstanceID"]?.Value != null ? "InstanceID" : "Name";
            _keyValue = (string)instance.CimInstanceProperties[_keyName].Value;
        }

        private HyperVObjectKey(string namespaceName, string className, string keyName, string keyValue)
        {
            _namespace = namespaceName;
            _className = className;
            _keyName = keyName;
            _keyValue = keyValue;
        }

        public static HyperVObjectKey Parse(string path)
        {
            // The greedy first group takes the namespace up to the last colon that can be followed
            // by Class.Key="…". The value between the quotes is unescaped, so the backslashes that
            // ToString doubles come back single.
            var match = Regex.Match(path, "^(.*):(\\w+)\\.(\\w+)=\"(.*)\"$");
            return new HyperVObjectKey(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, Regex.Unescape(match.Groups[4].Value));
        }

        public IInfrastructureObject GetInfrastructureObject(IInfrastructureObjectScope scope)
        {
            var key = new CimInstance(_className, _namespace);
            key.CimInstanceProperties.Add(CimProperty.Create(_keyName, _keyValue, CimFlags.Key));
            return scope.Mapper.Create(scope, scope.CimSession.GetInstance(_namespace, key));
        }

        public override string ToString()
        {
            // Backslashes are escaped before quotes, so the backslashes added for the quotes are
            // not doubled. For example, the value Microsoft:A\B is written as
            // InstanceID="Microsoft:A\\B".
            return $"{_namespace}:{_className}.{_keyName}=\"{_keyValue.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
        }
    }
}
