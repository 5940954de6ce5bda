using System;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceProcess;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace Docker.Backend
{
    /// <summary>
    /// Base type for the four lifecycle failures below, so one catch handles them all. None of them
    /// carries a message or an inner exception.
    /// </summary>
    public class LifecycleServerException : Exception
    {
        public LifecycleServerException() : base()
        {
        }
    }

    public class NotRunning : LifecycleServerException
    {
        public NotRunning() : base()
        {
        }
    }

    public class BlockedByFirewall : LifecycleServerException
    {
        public BlockedByFirewall() : base()
        {
        }
    }

    public class ConnectionRefused : LifecycleServerException
    {
        public ConnectionRefused() : base()
        {
        }
    }

    public class PermissionDenied : LifecycleServerException
    {
        public PermissionDenied() : base()
        {
        }
    }
}
