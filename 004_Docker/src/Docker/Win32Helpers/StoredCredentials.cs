/*
 * Holds a login name and password bytes as two field-backed properties. Because this is a struct,
 * a copy still shares the same byte array.
 */
namespace Docker.Win32Helpers
{
    public struct StoredCredentials
    {
        string _Login;
        public string Login
        {
            get
            {
                return _Login;
            }
            set
            {
                _Login = value;
            }
        }

        byte[] _EncryptedPassword;
        public byte[] EncryptedPassword
        {
            get
            {
                return _EncryptedPassword;
            }
            set
            {
                _EncryptedPassword = value;
            }
        }
    }
}
