// Stand-in for the SDK base (NormeTra.UaBase): security policy names and the hash algorithms of certificates.
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The security policies of the OPC UA specification, identified by URI
    /// ("http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256").
    /// </summary>
    public static class SecurityProfiles
    {
        /// <summary>
        /// The policy's name: the part of the URI after '#', or the URI itself when it has none.
        /// </summary>
        public static string GetDisplayName(string securityPolicyUri)
        {
            if (String.IsNullOrEmpty(securityPolicyUri))
            {
                return securityPolicyUri;
            }

            int hash = securityPolicyUri.LastIndexOf('#');
            return (hash >= 0 && hash < securityPolicyUri.Length - 1) ? securityPolicyUri.Substring(hash + 1) : securityPolicyUri;
        }
    }

    /// <summary>
    /// The hash algorithms a certificate can be signed with.
    /// </summary>
    public enum HashAlgorithm
    {
        Sha256
    }
}
