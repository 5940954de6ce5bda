// Stand-in for Windows Credential Manager (CredRead, CredWrite, CredDelete): each target's login
// and password bytes are kept in a file under the user's profile.
using System;
using System.IO;
using System.Text;

namespace Docker.Win32Helpers
{
    public class CredentialStore
    {
        private readonly string _file;

        public CredentialStore(string target)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker-credential-store");
            _file = Path.Combine(folder, Convert.ToBase64String(Encoding.UTF8.GetBytes(target)).Replace('/', '_'));
        }

        public bool TryLoad(out StoredCredentials credentials)
        {
            credentials = new StoredCredentials();
            if (!File.Exists(_file))
            {
                return false;
            }
            var lines = File.ReadAllLines(_file);
            credentials.Login = lines[0];
            credentials.EncryptedPassword = Convert.FromBase64String(lines[1]);
            return true;
        }

        public void Store(StoredCredentials credentials)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllLines(_file, new[] { credentials.Login, Convert.ToBase64String(credentials.EncryptedPassword) });
        }

        public void Delete()
        {
            File.Delete(_file);
        }
    }
}
