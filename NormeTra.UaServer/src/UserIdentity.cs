using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Represents a user.
    /// </summary>
    public class UserIdentity
    {
        #region Public Methods
        /// <summary>
        /// Creates an anonymous user.
        /// </summary>
        public UserIdentity()
        {
            // The scope list is created in every constructor, so ScopeIds never returns null.
            TokenType = UserTokenType.Anonymous;
            m_groupIds = new List<uint>();
        }

        /// <summary>
        /// Creates a new user identity from a token
        /// </summary>
        /// <param name="token">The token identifying the user.</param>
        public UserIdentity(UserIdentityToken token)
            : this(token, false)
        {
            // Nothing to do.
        }

        /// <summary>
        /// Creates a new user identity from a Windows identity.
        /// </summary>
        public UserIdentity(System.Security.Principal.WindowsIdentity identity, bool isAdministrator)
        {
            // Windows identities are recorded as IssuedToken, so Equals compares them by the
            // user's security identifier.
            TokenType = UserTokenType.IssuedToken;
            WindowsIdentity = identity;
            IsAdministrator = isAdministrator;
            m_groupIds = new List<uint>();
            // Administrators get scope id 1; everyone else starts with an empty list.
            if (isAdministrator == true)
            {
                m_groupIds.Add(1);
            }
        }

        /// <summary>
        /// Creates a new user identity from a token
        /// </summary>
        /// <param name="token">The token identifying the user.</param>
        /// <param name="isAdministrator">If true, the user is considered to have administrative privileges in the current session.</param>
        public UserIdentity(UserIdentityToken token, bool isAdministrator)
        {
            // Starting as Anonymous means a null token, or one that is neither a user name nor a
            // certificate token, leaves the identity anonymous.
            TokenType = UserTokenType.Anonymous;
            IsAdministrator = isAdministrator;

            m_groupIds = new List<uint>();

            if (isAdministrator)
            {
                m_groupIds.Add(1);
            }

            #region UserNameIdentityToken
            UserNameIdentityToken userName = token as UserNameIdentityToken;

            if (userName != null)
            {
                TokenType = UserTokenType.UserName;
                UserName = userName.UserName;
                Password = userName.DecryptedPassword;
            }
            #endregion

            #region X509IdentityToken
            X509IdentityToken certificateToken = token as X509IdentityToken;

            if (certificateToken != null)
            {
                TokenType = UserTokenType.Certificate;
                Certificate = certificateToken.Certificate;
            }
            #endregion

            // The constructor throws after the fields above are set, so the object is never
            // returned; callers must validate the ticket and use the WindowsIdentity constructor.
            if (token is KerberosIdentityToken)
            {
                throw new ArgumentException("UserIdentity objects cannot be initialized with KerberosIdentityTokens. Pass the WindowsIdentity from the validated ticket instead.", "token");
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The type of user token being passed to the server.
        /// </summary>
        public UserTokenType TokenType { get; set; }

        /// <summary>
        /// Returns the display name for the user.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // A Windows identity always wins, whatever TokenType says; UserName and
                // Certificate are used only when the token type matches, else the enum name such
                // as "Anonymous" is shown.
                if (WindowsIdentity != null) return WindowsIdentity.Name;
                if (UserName != null && TokenType == UserTokenType.UserName) return UserName;
                if (Certificate != null && TokenType == UserTokenType.Certificate) return Certificate.CommonName;
                return TokenType.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>
        /// The case sensitive name of the user.
        /// </value>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password for the user.
        /// </summary>
        /// <value>
        /// The unencrypted password for the user.
        /// </value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if the user is considered an administrator in the current session.
        /// </summary>
        /// <value>
        /// <c>true</c> if the user has administrator priveleges; otherwise, <c>false</c>.
        /// </value>
        public bool IsAdministrator { get; set; }

        /// <summary>
        /// Gets or sets the certificate for the user.
        /// </summary>
        /// <value>
        /// The certificate.
        /// </value>
        public ICertificate Certificate { get; set; }

        /// <summary>
        /// Gets the scope ids.
        /// </summary>
        public List<uint> ScopeIds
        {
            // The live list is returned, not a copy, so adding to it changes this identity's
            // scopes.
            get { return m_groupIds; }
        }

        /// <summary>
        /// The Windows security identity.
        /// </summary>
        public System.Security.Principal.WindowsIdentity WindowsIdentity { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"></see> is equal to the current <see cref="T:System.Object"></see>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"></see> to compare with the current <see cref="T:System.Object"></see>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"></see> is equal to the current <see cref="T:System.Object"></see>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(obj, this))
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            UserIdentity identity = obj as UserIdentity;

            if (identity == null)
            {
                return false;
            }

            if (identity.TokenType != TokenType)
            {
                return false;
            }

            // All anonymous identities compare equal to each other.
            if (TokenType == UserTokenType.Anonymous)
            {
                return true;
            }

            if (TokenType == UserTokenType.UserName)
            {
                // The string comparison is ordinal and case sensitive, matching the UserName
                // contract.
                return identity.UserName == UserName;
            }

            if (TokenType == UserTokenType.Certificate)
            {
                // Two missing certificates compare equal; one missing and one present do not.
                if (identity.Certificate == null || Certificate == null)
                {
                    return Object.ReferenceEquals(identity.Certificate, Certificate);
                }

                return identity.Certificate.Thumbprint == Certificate.Thumbprint;
            }

            if (TokenType == UserTokenType.IssuedToken)
            {
                if (identity.WindowsIdentity == null || WindowsIdentity == null)
                {
                    return Object.ReferenceEquals(identity.WindowsIdentity, WindowsIdentity);
                }

                // Identities are compared by security identifier, not by object reference.
                return identity.WindowsIdentity.User.ToString() == WindowsIdentity.User.ToString();
            }

            // Any other token type counts as equal once the types match.
            return true;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // Starts from the token type so identities of different types tend to hash apart; the
            // addition below wraps silently on overflow in the default unchecked context.
            int hashCode = TokenType.GetHashCode();

            if (TokenType == UserTokenType.UserName && UserName != null)
            {
                hashCode += UserName.GetHashCode();
            }

            if (TokenType == UserTokenType.Certificate && Certificate != null)
            {
                hashCode += Certificate.Thumbprint.GetHashCode();
            }

            if (TokenType == UserTokenType.IssuedToken && WindowsIdentity != null)
            {
                if (WindowsIdentity.User != null)
                {
                    hashCode += WindowsIdentity.User.ToString().GetHashCode();
                }
            }

            return hashCode;
        }
        #endregion

        #region Private Fields
        private List<uint> m_groupIds;
        #endregion
    }
}
