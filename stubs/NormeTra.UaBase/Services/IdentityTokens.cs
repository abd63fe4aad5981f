// Stand-in for the OPC UA SDK base (NormeTra.UaBase): the user identity tokens of ActivateSession (Part 4, UserIdentityToken and its subtypes).
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Base of the user identity tokens. A token that carries no secret and no signature needs no decryption and
    /// passes any signature check.
    /// </summary>
    public abstract class UserIdentityToken : EncodeableObject
    {
        public string PolicyId { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Decrypts the secret of the token with the server's private key.
        /// </summary>
        public virtual void Decrypt(X509Certificate2 certificate, byte[] serverNonce, string securityPolicyUri)
        {
        }

        /// <summary>
        /// Checks the signature the client made with the token's key over dataToSign.
        /// </summary>
        public virtual bool Verify(byte[] dataToSign, SignatureData signature, string securityPolicyUri)
        {
            return true;
        }
    }

    public class AnonymousIdentityToken : UserIdentityToken
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(319); } }
    }

    /// <summary>
    /// A user name and password (Part 4, UserNameIdentityToken). Without an EncryptionAlgorithm the password is the
    /// UTF-8 text itself; otherwise it is encrypted with the server's public key as the specification describes: the
    /// length of the rest, the password and the server nonce.
    /// </summary>
    public class UserNameIdentityToken : UserIdentityToken
    {
        private const string RsaOaep = "http://www.w3.org/2001/04/xmlenc#rsa-oaep";
        private const string Rsa15 = "http://www.w3.org/2001/04/xmlenc#rsa-1_5";

        public override ExpandedNodeId TypeId { get { return DataTypeId(322); } }

        public string UserName { get; set; }
        public byte[] Password { get; set; }
        public string EncryptionAlgorithm { get; set; }
        public string DecryptedPassword { get; set; }

        public override void Decrypt(X509Certificate2 certificate, byte[] serverNonce, string securityPolicyUri)
        {
            if (Password == null)
            {
                DecryptedPassword = null;
                return;
            }

            if (String.IsNullOrEmpty(EncryptionAlgorithm))
            {
                DecryptedPassword = new UTF8Encoding(false).GetString(Password);
                return;
            }

            RSAEncryptionPadding padding;

            if (EncryptionAlgorithm == RsaOaep)
            {
                padding = RSAEncryptionPadding.OaepSHA1;
            }
            else if (EncryptionAlgorithm == Rsa15)
            {
                padding = RSAEncryptionPadding.Pkcs1;
            }
            else
            {
                throw new StatusException(StatusCodes.BadIdentityTokenInvalid);
            }

            RSA key = (certificate != null) ? certificate.GetRSAPrivateKey() : null;

            if (key == null)
            {
                throw new StatusException(StatusCodes.BadIdentityTokenInvalid);
            }

            byte[] plainText = key.Decrypt(Password, padding);
            int nonceLength = (serverNonce != null) ? serverNonce.Length : 0;

            if (plainText.Length < 4 || BitConverter.ToInt32(plainText, 0) != plainText.Length - 4 || plainText.Length - 4 < nonceLength)
            {
                throw new StatusException(StatusCodes.BadIdentityTokenInvalid);
            }

            int passwordLength = plainText.Length - 4 - nonceLength;

            for (int ii = 0; ii < nonceLength; ii++)
            {
                if (plainText[4 + passwordLength + ii] != serverNonce[ii])
                {
                    throw new StatusException(StatusCodes.BadIdentityTokenInvalid);
                }
            }

            DecryptedPassword = new UTF8Encoding(false).GetString(plainText, 4, passwordLength);
        }
    }

    /// <summary>
    /// A user certificate (Part 4, X509IdentityToken). Certificate is the certificate loaded from CertificateData.
    /// </summary>
    public class X509IdentityToken : UserIdentityToken
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(325); } }

        public byte[] CertificateData { get; set; }
        public ICertificate Certificate { get; set; }

        public override bool Verify(byte[] dataToSign, SignatureData signature, string securityPolicyUri)
        {
            if (Certificate == null || signature == null)
            {
                return false;
            }

            return SecurityUtils.Verify(Certificate.InternalCertificate, securityPolicyUri, dataToSign, signature);
        }
    }

    /// <summary>
    /// A Kerberos ticket (Part 4, KerberosIdentityToken).
    /// </summary>
    public class KerberosIdentityToken : UserIdentityToken
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(12504); } }
    }
}
