/*
 * Wraps a native handle obtained through a logon. Logon tries Module1.LogonWithFlag with three
 * flag values in a fixed order and returns the first identity that comes back. Dispose releases
 * the handle through Module1.CloseHandle.
 */
namespace Docker.Win32Helpers
{
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.Security;
    using System.Security.Authentication;

    public class UserIdentity : IDisposable
    {
        private unsafe void* _hdl;

        internal unsafe UserIdentity(void* hdl)
        {
            _hdl = hdl;
        }

        private unsafe void Close()
        {
            if (_hdl != null)
            {
                Module1.CloseHandle(_hdl);
            }
        }

        public static UserIdentity Logon(string login, string password)
        {
            UserIdentity identity;
            // The first non-null result wins: if flag 4 fails and flag 3 succeeds, flag 2 is never
            // tried. If all three return null, the method throws.
            if ((identity = Module1.LogonWithFlag(login, password, 4u)) == null)
            {
                if ((identity = Module1.LogonWithFlag(login, password, 3u)) == null)
                {
                    if ((identity = Module1.LogonWithFlag(login, password, 2u)) == null)
                    {
                        throw new InvalidCredentialException("Invalid username or password");
                    }
                }
            }
            return identity;
        }


        /// <summary>
        /// Closes the handle only when disposing is true and the handle is non-null; a call with
        /// false does nothing.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_hdl != null)
                {
                    Module1.CloseHandle(_hdl);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
