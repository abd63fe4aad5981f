// Stand-in for the SDK base (NormeTra.UaSchema): the configuration of a secured OPC UA application.
using System;
using System.Collections.Generic;

namespace NormeTra.UaSchema
{
    /// <summary>
    /// The kind of application (numbered as in the specification).
    /// </summary>
    public enum ApplicationType
    {
        Server = 0
    }

    /// <summary>
    /// An application's identity, its base addresses, security profiles and certificate stores,
    /// and further settings sections kept by type (trace, installation, endpoints, server …).
    /// </summary>
    public class SecuredApplication
    {
        private readonly Dictionary<Type, object> m_extensions = new Dictionary<Type, object>();

        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public string ProductName { get; set; }
        public ListOfBaseAddresses BaseAddresses { get; set; }
        public ListOfSecurityProfiles SecurityProfiles { get; set; }
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateStoreIdentifier TrustedCertificateStore { get; set; }
        public CertificateStoreIdentifier IssuerCertificateStore { get; set; }
        public CertificateStoreIdentifier RejectedCertificatesStore { get; set; }

        /// <summary>
        /// Stores the settings section of type T, replacing an earlier one; null removes it.
        /// </summary>
        public void Set<T>(T settings) where T : class
        {
            lock (m_extensions)
            {
                if (settings == null)
                {
                    m_extensions.Remove(typeof(T));
                }
                else
                {
                    m_extensions[typeof(T)] = settings;
                }
            }
        }

        /// <summary>
        /// The settings section of type T, or null when none is stored.
        /// </summary>
        public T Get<T>() where T : class
        {
            lock (m_extensions)
            {
                object settings;
                return m_extensions.TryGetValue(typeof(T), out settings) ? (T)settings : null;
            }
        }
    }

    /// <summary>
    /// The URLs the application listens on.
    /// </summary>
    public class ListOfBaseAddresses : List<string>
    {
    }

    /// <summary>
    /// Where a certificate store is: its type ("Directory", "Windows") and path.
    /// </summary>
    public class CertificateStoreIdentifier
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
    }

    /// <summary>
    /// A certificate: the store it is in and its subject name.
    /// </summary>
    public class CertificateIdentifier
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
        public string SubjectName { get; set; }
    }
}
