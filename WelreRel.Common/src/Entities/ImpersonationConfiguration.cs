namespace WelreRel.Common.Entities
{
    /// <summary>
    /// An impersonation configuration.
    /// </summary>
    /// <remarks>
    /// If this configuration has Enabled set to false generally no impersonation occurs.
    /// </remarks>
    [System.Runtime.Serialization.DataContractAttribute(Name = "ImpersonationConfig", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class ImpersonationConfiguration
    {
        #region Members

        private bool _enabled;
        /// <summary>
        /// Inidcates whether impersonation is enabled or not.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        private string _user;
        /// <summary>
        /// The user.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string User
        {
            get { return _user; }
            set { _user = value; }
        }

        /// <summary>
        /// Serialized as plain text with the rest of the contract.
        /// </summary>
        private string _password;
        /// <summary>
        /// The password fort his user.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        private string _domain;
        /// <summary>
        /// The domain of the user.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        #endregion
    }
}
