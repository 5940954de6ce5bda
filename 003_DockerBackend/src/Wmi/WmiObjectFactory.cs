/*
 * Finds WMI objects of a given class within one management scope and returns the first one that
 * passes an optional filter, wrapped in a WmiObject. GetOrNull returns null when nothing matches,
 * while GetOrFail throws an ArgumentException naming the scope and class.
 */
using System;
using System.Management;

namespace Docker.Backend.Wmi
{
  public class WmiObjectFactory
  {
    private readonly ManagementScope _root;

    public WmiObjectFactory(string root = "")
    {
      _root = new ManagementScope(root);
    }

    public WmiObject GetOrFail(string className, Predicate<ManagementBaseObject> filter = null)
    {
      var result = GetOrNull(className, filter);
      if (result != null)
      {
        return result;
      }

      throw new ArgumentException($"Not found {_root}/{className}");
    }

    public WmiObject GetOrNull(string className, Predicate<ManagementBaseObject> filter = null)
    {
      // SelectQuery(className) selects every instance of the class; the searcher and its result
      // collection are disposed even when the loop returns early.
      using (var searcher = new ManagementObjectSearcher(_root, new SelectQuery(className)))
      using (var results = searcher.Get())
      {
        foreach (ManagementObject mgmtObj in results)
        {
          if (filter == null || filter(mgmtObj))
          {
            // The first match in enumeration order wins, and later matches are never examined.
            return new WmiObject(mgmtObj);
          }
        }
      }

      return null;
    }
  }
}
