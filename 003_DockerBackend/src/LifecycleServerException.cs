/*
 * Exception hierarchy for lifecycle server failures: a base type and four parameterless
 * subclasses, so callers can catch the base or one specific cause. None carries a message or inner
 * exception; the type itself is the information.
 */
using System;

namespace Docker.Backend
{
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
