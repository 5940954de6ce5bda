// Stand-in for Microsoft.Management.Infrastructure (CIM sessions, instances, classes and their
// serialization), which needs Windows' own mi.dll: it holds the in-memory Hyper-V of Hyper-V.cs.
using System;

namespace Microsoft.Management.Infrastructure
{
    public enum NativeErrorCode
    {
        Ok = 0,
        Failed = 1,
        AccessDenied = 2,
        InvalidNamespace = 3,
        InvalidParameter = 4,
        InvalidClass = 5,
        NotFound = 6,
        NotSupported = 7
    }

    public class CimException : Exception
    {
        public CimException(NativeErrorCode nativeErrorCode, string message) : base(message)
        {
            NativeErrorCode = nativeErrorCode;
        }

        public NativeErrorCode NativeErrorCode { get; }
    }
}
