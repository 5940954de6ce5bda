/*
 * Holds a read-only user and password pair, and names the two container engine modes, Linux and
 * Windows.
 */
namespace Docker.Core
{
    public class Credential
    {
        public Credential(string user, string password)
        {
            User = user;
            Password = password;
        }

        public string User { get; }
        public string Password { get; }
    }

    public enum ContainerEngineMode
    {
        Linux,
        Windows
    }
}
