/*
 * Pairs a user name with a domain name as two field-backed properties. Both properties are null in
 * a default-constructed value until they are set.
 */
namespace Docker.Win32Helpers
{
    public struct UserNameAndDomain
    {
        private string _UserName;
        public string UserName
        {
            get
            {
                return this._UserName;
            }
            set
            {
                this._UserName = value;
            }
        }
        private string _DomainName;
        public string DomainName
        {
            get
            {
                return this._DomainName;
            }
            set
            {
                this._DomainName = value;
            }
        }
    }
}
