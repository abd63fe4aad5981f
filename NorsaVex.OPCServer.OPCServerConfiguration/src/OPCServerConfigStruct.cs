/*
 * Holds plain settings for an OPC server: a certificate store choice, a network endpoint and a
 * binding URL. Only the endpoint class has behaviour: a copy constructor and value equality that
 * compares all six properties, with a hash code built from the same fields so equal endpoints hash
 * alike.
 */
using System;
using System.Net;

namespace NorsaVex.OPCServer.OPCServerConfiguration
{
    public class UACertificateStoreSettings
    {
        public string StoreType { get; set; }
        public string WindowsStorePath { get; set; }
        public string OpenSSLStorePath { get; set; }
    }

    public class CVMEndPointSettings
    {
        /// <summary>
        /// Copies each property one by one. The IPAddress reference is shared rather than cloned,
        /// and a null argument throws.
        /// </summary>
        public CVMEndPointSettings(CVMEndPointSettings obj)
        {
            this.AdapterId = obj.AdapterId;
            this.InterfaceName = obj.InterfaceName;
            this.IPAddress = obj.IPAddress;
            this.Port = obj.Port;
            this.IsUsed = obj.IsUsed;
            this.Status = obj.Status;
        }

        public CVMEndPointSettings() { }

        public string AdapterId { get; set; }
        public string InterfaceName { get; set; }
        public IPAddress IPAddress { get; set; }
        public int Port { get; set; }
        public bool IsUsed { get; set; }
        public string Status { get; set; }

        public static bool operator ==(CVMEndPointSettings s1, CVMEndPointSettings s2)
        {
            // When either side is null, the two are equal only if both are null, so Equals is
            // never called on a null.
            if (((object)s1 == null) || ((object)s2 == null))
                return System.Object.ReferenceEquals(s1, s2);

            return s1.Equals(s2);

        }

        public static bool operator !=(CVMEndPointSettings s1, CVMEndPointSettings s2)
        {
            if (((object)s1 == null) || ((object)s2 == null))
                return !System.Object.ReferenceEquals(s1, s2);

            return !s1.Equals(s2);
        }

        public override bool Equals(System.Object obj)
        {
            try
            {
                if (obj == null)
                    return false;

                // Any object that is not an endpoint gives false and never reaches the typed
                // comparison.
                CVMEndPointSettings o = obj as CVMEndPointSettings;
                if ((object)o == null)
                    return false;

                return Equals(o);
            }
            catch
            {
                return false;
            }
        }

        public bool Equals(CVMEndPointSettings toCompare)
        {
            try
            {
                if ((object)toCompare == null)
                    return false;

                // Addresses are compared by their string form, so two separate IPAddress instances
                // holding the same address count as equal. A null IPAddress on either side throws
                // inside the try and ends as false.
                return (
                    (this.AdapterId == toCompare.AdapterId) &&
                    (this.InterfaceName == toCompare.InterfaceName) &&
                    (this.IPAddress.ToString() == toCompare.IPAddress.ToString()) &&
                    (this.Port == toCompare.Port) &&
                    (this.IsUsed == toCompare.IsUsed) &&
                    (this.Status == toCompare.Status)
                );
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts at 17, then multiplies by 31 and adds each field's hash, with 0 for
                // nulls. The first step gives 527 plus the AdapterId hash. Unchecked lets overflow
                // wrap instead of throwing.
                int hash = 17;
                hash = hash * 31 + (this.AdapterId == null ? 0 : this.AdapterId.GetHashCode());
                hash = hash * 31 + (this.InterfaceName == null ? 0 : this.InterfaceName.GetHashCode());
                hash = hash * 31 + (this.IPAddress == null ? 0 : this.IPAddress.ToString().GetHashCode());
                hash = hash * 31 + this.Port.GetHashCode();
                hash = hash * 31 + this.IsUsed.GetHashCode();
                hash = hash * 31 + (this.Status == null ? 0 : this.Status.GetHashCode());
                return hash;
            }
        }
    }

    public class OPCServerControlSettings
    {
        public string BindingUrl { get; set; }
    }
}
