using System;

namespace Docker.Core
{
    /// <summary>
    /// A failure whose message is meant for the user.
    /// </summary>
    public class DockerException : Exception
    {
        public DockerException(string message) : base(message)
        {
        }
    }
}
