// Stand-in for the SDK base (NormeTra.UaBase): application instance certificates, directory certificate stores, CRLs, validation and signatures.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NormeTra.UaBase
{
    /// <summary>
    /// An X.509 certificate as the server uses it.
    /// </summary>
    public interface ICertificate
    {
        string Thumbprint { get; }
        string SubjectName { get; }
        string CommonName { get; }

        /// <summary>
        /// The URI in the subject alternative name, or null.
        /// </summary>
        string ApplicationUri { get; }

        /// <summary>
        /// The DNS names and IP addresses in the subject alternative name.
        /// </summary>
        IList<string> DomainNames { get; }

        /// <summary>
        /// The store the certificate was loaded from, or null.
        /// </summary>
        string StorePath { get; }

        X509Certificate2 InternalCertificate { get; }

        byte[] GetRawData();
    }

    /// <summary>
    /// A store of certificates, enumerated as its certificates.
    /// </summary>
    public interface ICertificateStore : IEnumerable<ICertificate>, IDisposable
    {
        string StorePath { get; }

        /// <summary>
        /// Adds the certificate; with includePrivateKey its private key too, if it has one.
        /// </summary>
        void Add(ICertificate certificate, bool replaceExisting, bool includePrivateKey);

        ICertificate Find(string thumbprint);

        ICertificate Find(string thumbprint, bool needPrivateKey);

        /// <summary>
        /// Finds by thumbprint when one is given, else by subject name (the full name or the common name).
        /// </summary>
        ICertificate Find(string subjectName, string thumbprint, bool needPrivateKey);

        bool Remove(string thumbprint);
    }

    /// <summary>
    /// A certificate read from DER data or from a PFX file with its private key.
    /// </summary>
    public class Certificate : ICertificate
    {
        private readonly X509Certificate2 m_certificate;

        public Certificate(byte[] rawData)
            : this(new X509Certificate2(rawData), null)
        {
        }

        public Certificate(byte[] pfxData, string password)
            : this(new X509Certificate2(pfxData, password, X509KeyStorageFlags.Exportable), null)
        {
        }

        internal Certificate(X509Certificate2 certificate, string storePath)
        {
            m_certificate = certificate;
            StorePath = storePath;

            List<string> domainNames = new List<string>();

            foreach (X509Extension extension in certificate.Extensions)
            {
                if (extension.Oid.Value == "2.5.29.17")
                {
                    ReadSubjectAltName(extension.RawData, domainNames);
                }
            }

            DomainNames = domainNames;
        }

        public string Thumbprint { get { return m_certificate.Thumbprint; } }
        public string SubjectName { get { return m_certificate.Subject; } }
        public string CommonName { get { return m_certificate.GetNameInfo(X509NameType.SimpleName, false); } }
        public string ApplicationUri { get; private set; }
        public IList<string> DomainNames { get; private set; }
        public string StorePath { get; internal set; }
        public X509Certificate2 InternalCertificate { get { return m_certificate; } }

        public byte[] GetRawData()
        {
            return m_certificate.RawData;
        }

        /// <summary>
        /// Reads the names of the subject alternative name (RFC 5280): [6] URI, [2] DNS name, [7] IP address.
        /// </summary>
        private void ReadSubjectAltName(byte[] data, List<string> domainNames)
        {
            int offset = 0;
            int end = Der.ReadHeader(data, ref offset, out byte tag);

            while (offset < end)
            {
                int length = Der.ReadHeader(data, ref offset, out tag) - offset;

                switch (tag)
                {
                    case 0x86:
                        if (ApplicationUri == null) ApplicationUri = Encoding.ASCII.GetString(data, offset, length);
                        break;

                    case 0x82:
                        domainNames.Add(Encoding.ASCII.GetString(data, offset, length));
                        break;

                    case 0x87:
                        byte[] address = new byte[length];
                        Array.Copy(data, offset, address, 0, length);
                        domainNames.Add(new System.Net.IPAddress(address).ToString());
                        break;
                }

                offset += length;
            }
        }
    }

    /// <summary>
    /// A certificate and its private key (PFX data).
    /// </summary>
    public class CertificateKeyPair
    {
        public ICertificate Certificate { get; set; }
        public byte[] PrivateKey { get; set; }
        public string PrivateKeyFormat { get; set; }
    }

    /// <summary>
    /// What a new self-signed certificate holds.
    /// </summary>
    public class CreateCertificateSettings
    {
        public string ApplicationUri { get; set; }
        public string SubjectName { get; set; }
        public IList<string> DomainNames { get; set; }
        public int KeySize { get; set; }
        public int HashSizeInBits { get; set; }
        public int LifetimeInMonths { get; set; }
    }

    /// <summary>
    /// What a certificate signing request asks for.
    /// </summary>
    public class CreateRequestSettings
    {
        public string ApplicationUri { get; set; }
        public IList<string> DomainNames { get; set; }
        public int HashSizeInBits { get; set; }
        public int LifetimeInMonths { get; set; }
    }

    /// <summary>
    /// Creates certificates and signing requests with the runtime's certificate request API (.NET Framework 4.7.2
    /// and later; a runtime without it throws).
    /// </summary>
    public static class CertificateFactory
    {
        /// <summary>
        /// Creates an RSA key pair and a self-signed application instance certificate and puts both in the directory store.
        /// </summary>
        public static ICertificate Create(string storePath, CreateCertificateSettings settings)
        {
            using (RSA key = RSA.Create())
            {
                key.KeySize = settings.KeySize;

                CertificateRequest request = new CertificateRequest(ToDistinguishedName(settings.SubjectName), key, HashName(settings.HashSizeInBits), RSASignaturePadding.Pkcs1);
                AddExtensions(request, settings.ApplicationUri, settings.DomainNames);

                DateTimeOffset now = DateTimeOffset.UtcNow;

                using (X509Certificate2 created = request.CreateSelfSigned(now.AddDays(-1), now.AddMonths(settings.LifetimeInMonths)))
                {
                    Certificate certificate = new Certificate(created.Export(X509ContentType.Pfx, String.Empty), String.Empty);

                    using (DirectoryCertificateStore store = new DirectoryCertificateStore(storePath))
                    {
                        store.Add(certificate, true, true);
                    }

                    certificate.StorePath = storePath;
                    return certificate;
                }
            }
        }

        /// <summary>
        /// The new certificate with the private key of the other certificate (their public keys must match).
        /// </summary>
        public static ICertificate Replace(ICertificate certificate, ICertificate keyOwner)
        {
            using (RSA key = keyOwner.InternalCertificate.GetRSAPrivateKey())
            {
                if (key == null)
                {
                    throw new StatusException(StatusCodes.BadInvalidArgument, "The certificate holds no private key.");
                }

                using (X509Certificate2 combined = certificate.InternalCertificate.CopyWithPrivateKey(key))
                {
                    return new Certificate(combined.Export(X509ContentType.Pfx, String.Empty), String.Empty);
                }
            }
        }

        /// <summary>
        /// A PKCS#10 signing request for the key pair, signed with its private key.
        /// </summary>
        public static byte[] CreateRequest(CertificateKeyPair keyPair, CreateRequestSettings settings)
        {
            if (keyPair.PrivateKeyFormat != "PFX")
            {
                throw new StatusException(StatusCodes.BadInvalidArgument, "The private key must be in PFX format.");
            }

            using (X509Certificate2 owner = new X509Certificate2(keyPair.PrivateKey, String.Empty, X509KeyStorageFlags.Exportable))
            using (RSA key = owner.GetRSAPrivateKey())
            {
                CertificateRequest request = new CertificateRequest(keyPair.Certificate.InternalCertificate.SubjectName, key, HashName(settings.HashSizeInBits), RSASignaturePadding.Pkcs1);
                AddExtensions(request, settings.ApplicationUri, settings.DomainNames);
                return request.CreateSigningRequest();
            }
        }

        private static void AddExtensions(CertificateRequest request, string applicationUri, IList<string> domainNames)
        {
            SubjectAlternativeNameBuilder alternativeName = new SubjectAlternativeNameBuilder();

            if (!String.IsNullOrEmpty(applicationUri))
            {
                alternativeName.AddUri(new Uri(applicationUri));
            }

            if (domainNames != null)
            {
                foreach (string domainName in domainNames)
                {
                    System.Net.IPAddress address;

                    if (System.Net.IPAddress.TryParse(domainName, out address))
                    {
                        alternativeName.AddIpAddress(address);
                    }
                    else
                    {
                        alternativeName.AddDnsName(domainName);
                    }
                }
            }

            request.CertificateExtensions.Add(alternativeName.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        }

        /// <summary>
        /// Subject names come as "CN=a, O=b" or as "CN=a/O=b/DC=c".
        /// </summary>
        private static X500DistinguishedName ToDistinguishedName(string subjectName)
        {
            if (subjectName.IndexOf(',') < 0 && subjectName.IndexOf('/') > 0)
            {
                subjectName = String.Join(", ", subjectName.Split('/'));
            }

            return new X500DistinguishedName(subjectName);
        }

        private static HashAlgorithmName HashName(int hashSizeInBits)
        {
            switch (hashSizeInBits)
            {
                case 160: return HashAlgorithmName.SHA1;
                case 384: return HashAlgorithmName.SHA384;
                case 512: return HashAlgorithmName.SHA512;
                default: return HashAlgorithmName.SHA256;
            }
        }
    }

    /// <summary>
    /// Checks certificates of clients: in time, for the application URI, and trusted (in the trusted store).
    /// Certificates that passed are remembered until their acceptance is removed; untrusted ones are copied to the
    /// rejected store.
    /// </summary>
    public class CertificateValidator
    {
        private readonly ICertificateStore m_trustedStore;
        private readonly ICertificateStore m_rejectedStore;
        private readonly HashSet<string> m_accepted = new HashSet<string>();

        public CertificateValidator(ICertificateStore trustedStore, ICertificateStore rejectedStore)
        {
            m_trustedStore = trustedStore;
            m_rejectedStore = rejectedStore;
        }

        /// <summary>
        /// Throws a StatusException when the certificate is not acceptable. The chain is what the client sent with it;
        /// trust comes from the trusted store only. A domain name, if given, must be one of the certificate's.
        /// </summary>
        public void Validate(ICertificate certificate, ICertificate[] chain, string applicationUri, string domainName)
        {
            if (certificate == null)
            {
                throw new StatusException(StatusCodes.BadCertificateInvalid);
            }

            lock (m_accepted)
            {
                if (m_accepted.Contains(certificate.Thumbprint))
                {
                    return;
                }
            }

            DateTime now = DateTime.Now;

            if (certificate.InternalCertificate.NotBefore > now || certificate.InternalCertificate.NotAfter < now)
            {
                throw new StatusException(StatusCodes.BadCertificateTimeInvalid, "The certificate is not valid at this time.");
            }

            if (!String.IsNullOrEmpty(applicationUri) && certificate.ApplicationUri != applicationUri)
            {
                throw new StatusException(StatusCodes.BadCertificateUriInvalid, "The certificate does not name the application URI " + applicationUri + ".");
            }

            if (!String.IsNullOrEmpty(domainName) && !certificate.DomainNames.Contains(domainName))
            {
                throw new StatusException(StatusCodes.BadCertificateHostNameInvalid, "The certificate does not name the host " + domainName + ".");
            }

            if (m_trustedStore == null || m_trustedStore.Find(certificate.Thumbprint) == null)
            {
                if (m_rejectedStore != null)
                {
                    m_rejectedStore.Add(certificate, true, false);
                }

                throw new StatusException(StatusCodes.BadCertificateUntrusted, "The certificate is not trusted.");
            }

            lock (m_accepted)
            {
                m_accepted.Add(certificate.Thumbprint);
            }
        }

        /// <summary>
        /// The certificate is checked again at its next use.
        /// </summary>
        public void RemoveAcceptance(ICertificate certificate)
        {
            if (certificate == null)
            {
                return;
            }

            lock (m_accepted)
            {
                m_accepted.Remove(certificate.Thumbprint);
            }
        }
    }

    /// <summary>
    /// A certificate store in a directory: certs/*.der (certificates), private/*.pfx (certificates with their private
    /// keys, no password), crl/*.crl (revocation lists). Directories are made when something is written.
    /// </summary>
    public class DirectoryCertificateStore : ICertificateStore
    {
        public DirectoryCertificateStore(string storePath)
        {
            if (storePath == null) throw new ArgumentNullException("storePath");
            StorePath = storePath;
        }

        public string StorePath { get; private set; }

        private string CertsDirectory { get { return Path.Combine(StorePath, "certs"); } }
        private string PrivateDirectory { get { return Path.Combine(StorePath, "private"); } }
        private string CrlDirectory { get { return Path.Combine(StorePath, "crl"); } }

        public void Add(ICertificate certificate, bool replaceExisting, bool includePrivateKey)
        {
            if (certificate == null) throw new ArgumentNullException("certificate");

            if (Find(certificate.Thumbprint) != null)
            {
                if (!replaceExisting)
                {
                    throw new StatusException(StatusCodes.BadInvalidArgument, "The certificate is already in the store.");
                }

                Remove(certificate.Thumbprint);
            }

            string fileName = FileName(certificate);
            Directory.CreateDirectory(CertsDirectory);
            File.WriteAllBytes(Path.Combine(CertsDirectory, fileName + ".der"), certificate.GetRawData());

            if (includePrivateKey && certificate.InternalCertificate.HasPrivateKey)
            {
                Directory.CreateDirectory(PrivateDirectory);
                File.WriteAllBytes(Path.Combine(PrivateDirectory, fileName + ".pfx"), certificate.InternalCertificate.Export(X509ContentType.Pfx, String.Empty));
            }
        }

        public ICertificate Find(string thumbprint)
        {
            return Find(null, thumbprint, false);
        }

        public ICertificate Find(string thumbprint, bool needPrivateKey)
        {
            return Find(null, thumbprint, needPrivateKey);
        }

        public ICertificate Find(string subjectName, string thumbprint, bool needPrivateKey)
        {
            IEnumerable<ICertificate> certificates = needPrivateKey ? Load(PrivateDirectory, "*.pfx", true) : this;

            foreach (ICertificate certificate in certificates)
            {
                if (!String.IsNullOrEmpty(thumbprint))
                {
                    if (String.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        return certificate;
                    }
                }
                else if (!String.IsNullOrEmpty(subjectName) && (SameName(certificate.SubjectName, subjectName) || certificate.CommonName == subjectName || SameName("CN=" + certificate.CommonName, subjectName)))
                {
                    return certificate;
                }
            }

            return null;
        }

        public bool Remove(string thumbprint)
        {
            bool removed = false;

            foreach (string directory in new string[] { CertsDirectory, PrivateDirectory })
            {
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                foreach (string file in Directory.GetFiles(directory))
                {
                    if (file.IndexOf("[" + thumbprint + "]", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        File.Delete(file);
                        removed = true;
                    }
                }
            }

            return removed;
        }

        /// <summary>
        /// The revocation lists of the store; with an issuer, only the ones it issued.
        /// </summary>
        public IEnumerable<X509CRL> EnumerateCRLs(ICertificate issuer)
        {
            List<X509CRL> crls = new List<X509CRL>();

            if (Directory.Exists(CrlDirectory))
            {
                foreach (string file in Directory.GetFiles(CrlDirectory, "*.crl"))
                {
                    X509CRL crl = new X509CRL(File.ReadAllBytes(file));

                    if (issuer == null || SameName(crl.Issuer, issuer.SubjectName))
                    {
                        crls.Add(crl);
                    }
                }
            }

            return crls;
        }

        public void AddCRL(X509CRL crl)
        {
            Directory.CreateDirectory(CrlDirectory);
            File.WriteAllBytes(Path.Combine(CrlDirectory, CrlFileName(crl)), crl.RawData);
        }

        public bool DeleteCRL(X509CRL crl)
        {
            string file = Path.Combine(CrlDirectory, CrlFileName(crl));

            if (!File.Exists(file))
            {
                return false;
            }

            File.Delete(file);
            return true;
        }

        public IEnumerator<ICertificate> GetEnumerator()
        {
            return Load(CertsDirectory, "*.der", false).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        private List<ICertificate> Load(string directory, string pattern, bool withPrivateKey)
        {
            List<ICertificate> certificates = new List<ICertificate>();

            if (!Directory.Exists(directory))
            {
                return certificates;
            }

            foreach (string file in Directory.GetFiles(directory, pattern))
            {
                byte[] data = File.ReadAllBytes(file);
                X509Certificate2 certificate = withPrivateKey ? new X509Certificate2(data, String.Empty, X509KeyStorageFlags.Exportable) : new X509Certificate2(data);
                certificates.Add(new Certificate(certificate, StorePath));
            }

            return certificates;
        }

        private static string FileName(ICertificate certificate)
        {
            StringBuilder name = new StringBuilder(certificate.CommonName ?? String.Empty);

            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name.Replace(invalid, '_');
            }

            return name.Append(" [").Append(certificate.Thumbprint).Append(']').ToString();
        }

        private static string CrlFileName(X509CRL crl)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(crl.RawData)).Replace("-", String.Empty) + ".crl";
            }
        }

        /// <summary>
        /// Compares distinguished names by their parts, in any order ("CN=a, O=b" or "CN=a/O=b").
        /// </summary>
        private static bool SameName(string name1, string name2)
        {
            return String.Equals(Normalize(name1), Normalize(name2), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string name)
        {
            if (name == null)
            {
                return null;
            }

            char separator = (name.IndexOf(',') < 0 && name.IndexOf('/') > 0) ? '/' : ',';
            string[] parts = name.Split(separator);

            for (int ii = 0; ii < parts.Length; ii++)
            {
                parts[ii] = parts[ii].Trim();
            }

            Array.Sort(parts, StringComparer.OrdinalIgnoreCase);
            return String.Join(",", parts);
        }
    }

    /// <summary>
    /// A certificate revocation list (RFC 5280 CertificateList) in DER form.
    /// </summary>
    public class X509CRL
    {
        public X509CRL(byte[] rawData)
        {
            if (rawData == null) throw new ArgumentNullException("rawData");

            RawData = rawData;

            // CertificateList ::= SEQUENCE { tbsCertList SEQUENCE { version INTEGER OPTIONAL, signature AlgorithmIdentifier, issuer Name, ... } ... }
            int offset = 0;
            Der.ReadHeader(rawData, ref offset, out byte tag);
            Der.ReadHeader(rawData, ref offset, out tag);

            int start = offset;
            int end = Der.ReadHeader(rawData, ref offset, out tag);

            if (tag == 0x02)
            {
                start = end;
                offset = end;
                end = Der.ReadHeader(rawData, ref offset, out tag);
            }

            start = end;
            offset = end;
            end = Der.ReadHeader(rawData, ref offset, out tag);

            byte[] issuer = new byte[end - start];
            Array.Copy(rawData, start, issuer, 0, issuer.Length);
            Issuer = new X500DistinguishedName(issuer).Name;
        }

        public string Issuer { get; private set; }

        public byte[] RawData { get; private set; }
    }

    /// <summary>
    /// Helpers for certificates, stores and the signatures of the security policies.
    /// </summary>
    public static class SecurityUtils
    {
        private const string SecurityPolicyNone = "http://opcfoundation.org/UA/SecurityPolicy#None";

        public static ICertificateStore CreateStore(string storePath)
        {
            return new DirectoryCertificateStore(storePath);
        }

        public static ICertificate LoadCertificate(byte[] rawData)
        {
            return LoadCertificateChain(rawData)[0];
        }

        /// <summary>
        /// The certificates of DER data that holds one or more certificates one after the other.
        /// </summary>
        public static ICertificate[] LoadCertificateChain(byte[] rawData)
        {
            if (rawData == null || rawData.Length == 0)
            {
                throw new StatusException(StatusCodes.BadCertificateInvalid, "No certificate data.");
            }

            List<ICertificate> chain = new List<ICertificate>();
            int offset = 0;

            while (offset < rawData.Length)
            {
                int start = offset;
                int end = Der.ReadHeader(rawData, ref offset, out byte tag);
                byte[] certificate = new byte[end - start];
                Array.Copy(rawData, start, certificate, 0, certificate.Length);
                chain.Add(new Certificate(certificate));
                offset = end;
            }

            return chain.ToArray();
        }

        public static byte[] Concat(params byte[][] arrays)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (byte[] array in arrays)
                {
                    if (array != null)
                    {
                        stream.Write(array, 0, array.Length);
                    }
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// The hash size of a hash algorithm name such as "Sha256" (Sha1: 160).
        /// </summary>
        public static int GetHashSize(string hashAlgorithm)
        {
            int size = NumberIn(hashAlgorithm, 256);
            return size == 1 ? 160 : size;
        }

        /// <summary>
        /// The key size of a public key algorithm name such as "Rsa2048".
        /// </summary>
        public static int GetPublicKeySize(string publicKeyAlgorithm)
        {
            return NumberIn(publicKeyAlgorithm, 2048);
        }

        /// <summary>
        /// Signs with the private key of the certificate as the security policy asks; no signature for policy None.
        /// </summary>
        public static SignatureData Sign(X509Certificate2 certificate, string securityPolicyUri, byte[] dataToSign)
        {
            if (String.IsNullOrEmpty(securityPolicyUri) || securityPolicyUri == SecurityPolicyNone)
            {
                return null;
            }

            HashAlgorithmName hash;
            RSASignaturePadding padding;
            string algorithm = SignatureAlgorithm(securityPolicyUri, out hash, out padding);

            using (RSA key = certificate.GetRSAPrivateKey())
            {
                if (key == null)
                {
                    throw new StatusException(StatusCodes.BadSecurityChecksFailed, "The certificate holds no private key.");
                }

                return new SignatureData() { Algorithm = algorithm, Signature = key.SignData(dataToSign, hash, padding) };
            }
        }

        /// <summary>
        /// Checks a signature made with the private key of the certificate; anything goes for policy None.
        /// </summary>
        public static bool Verify(X509Certificate2 certificate, string securityPolicyUri, byte[] dataToVerify, SignatureData signature)
        {
            if (String.IsNullOrEmpty(securityPolicyUri) || securityPolicyUri == SecurityPolicyNone)
            {
                return true;
            }

            if (signature == null || signature.Signature == null || signature.Signature.Length == 0)
            {
                return false;
            }

            HashAlgorithmName hash;
            RSASignaturePadding padding;
            SignatureAlgorithm(securityPolicyUri, out hash, out padding);

            using (RSA key = certificate.GetRSAPublicKey())
            {
                return key.VerifyData(dataToVerify, signature.Signature, hash, padding);
            }
        }

        private static string SignatureAlgorithm(string securityPolicyUri, out HashAlgorithmName hash, out RSASignaturePadding padding)
        {
            switch (securityPolicyUri.Substring(securityPolicyUri.IndexOf('#') + 1))
            {
                case "Basic128Rsa15":
                case "Basic256":
                    hash = HashAlgorithmName.SHA1;
                    padding = RSASignaturePadding.Pkcs1;
                    return "http://www.w3.org/2000/09/xmldsig#rsa-sha1";

                case "Basic256Sha256":
                case "Aes128_Sha256_RsaOaep":
                    hash = HashAlgorithmName.SHA256;
                    padding = RSASignaturePadding.Pkcs1;
                    return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

                case "Aes256_Sha256_RsaPss":
                    hash = HashAlgorithmName.SHA256;
                    padding = RSASignaturePadding.Pss;
                    return "http://opcfoundation.org/UA/security/rsa-pss-sha2-256";

                default:
                    throw new StatusException(StatusCodes.BadSecurityPolicyRejected, "Unknown security policy " + securityPolicyUri + ".");
            }
        }

        private static int NumberIn(string name, int fallback)
        {
            if (String.IsNullOrEmpty(name))
            {
                return fallback;
            }

            StringBuilder digits = new StringBuilder();

            foreach (char character in name)
            {
                if (Char.IsDigit(character))
                {
                    digits.Append(character);
                }
            }

            if (digits.Length == 0)
            {
                throw new ArgumentException("No size in the algorithm name " + name + ".");
            }

            return Int32.Parse(digits.ToString());
        }
    }

    /// <summary>
    /// Reads the headers of DER elements.
    /// </summary>
    internal static class Der
    {
        /// <summary>
        /// Reads tag and length at the offset, leaves the offset at the content and returns the end of the content.
        /// </summary>
        internal static int ReadHeader(byte[] data, ref int offset, out byte tag)
        {
            if (offset + 2 > data.Length)
            {
                throw new CryptographicException("DER data ends early.");
            }

            tag = data[offset++];
            int length = data[offset++];

            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;

                if (count == 0 || count > 4 || offset + count > data.Length)
                {
                    throw new CryptographicException("Unsupported DER length.");
                }

                length = 0;

                for (int ii = 0; ii < count; ii++)
                {
                    length = (length << 8) | data[offset++];
                }
            }

            if (length < 0 || offset + length > data.Length)
            {
                throw new CryptographicException("DER data ends early.");
            }

            return offset + length;
        }
    }
}
