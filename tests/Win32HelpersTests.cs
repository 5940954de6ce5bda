/*
 * Checks UserIdentity.Logon against the user:password pairs listed in DOCKER_LOGON_ACCOUNTS.
 */
using System;
using System.Security.Authentication;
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
            // A wrong password throws InvalidCredentialException with a fixed message instead of
            // returning null.
            var ex = Assert.Throws<InvalidCredentialException>(() => UserIdentity.Logon("alice", "wrong"));
            Assert.Equal("Invalid username or password", ex.Message);
        }
    }
}
