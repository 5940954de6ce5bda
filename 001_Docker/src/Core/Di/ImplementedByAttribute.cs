using System;

namespace Docker.Core.Di
{
    /// <summary>
    /// Names the class that the container builds for an interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class ImplementedByAttribute : Attribute
    {
        public Type Implementation { get; }

        public ImplementedByAttribute(Type implementation)
        {
            Implementation = implementation;
        }
    }
}
