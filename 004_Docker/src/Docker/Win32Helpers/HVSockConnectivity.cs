/*
 * Declares an empty public class in Docker.Win32Helpers that has no members.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Docker.Win32Helpers
{
    public class HVSockConnectivity
    {
    }
}
