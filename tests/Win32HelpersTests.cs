using System;
using System.Security.Authentication;
using System.Text;
using Docker.Win32Helpers;
using Xunit;

namespace Docker.Tests
{
    public class Win32HelpersTests
    {
        [Fact]
        public void LogonAcceptsAKnownPairAndRefusesAnUnknownOne()
        {
            Environment.SetEnvironmentVariable("DOCKER_LOGON_ACCOUNTS", "alice:s3cret");

            using (var identity = UserIdentity.Logon("alice", "s3cret"))
            {
                Assert.NotNull(identity);
            }
            var ex = Assert.Throws<InvalidCredentialException>(() => UserIdentity.Logon("alice", "wrong"));
            Assert.Equal("Invalid username or password", ex.Message);
        }

        [Fact]
        public void CredentialStoreKeepsWhatIsStoredUntilDeleted()
        {
            var target = "tests " + Guid.NewGuid();
            new CredentialStore(target).Store(new StoredCredentials { Login = "bob", EncryptedPassword = Encoding.UTF8.GetBytes("token") });

            Assert.True(new CredentialStore(target).TryLoad(out var loaded));
            Assert.Equal("bob", loaded.Login);
            Assert.Equal("token", Encoding.UTF8.GetString(loaded.EncryptedPassword));

            new CredentialStore(target).Delete();
            Assert.False(new CredentialStore(target).TryLoad(out _));
        }
    }
}
