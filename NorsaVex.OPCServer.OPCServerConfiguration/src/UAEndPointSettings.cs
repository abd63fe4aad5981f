/*
 * Holds the settings of one UA endpoint as mutable properties, with a copy constructor and
 * value-based equality over all ten properties. Two separately built instances with the same
 * values compare equal with == and Equals and get the same hash code.
 */
using System.Net;

namespace NorsaVex.OPCServer.OPCServerConfiguration
{
    public class UAEndPointSettings 
    {
        #region constructors
        /// <summary>
        /// Copies each property one by one, so the IPAddress object is shared with the source
        /// rather than cloned. A null argument throws here.
        /// </summary>
        public UAEndPointSettings(UAEndPointSettings obj )
        {
            this.AdapterId = obj.AdapterId;
            this.InterfaceName = obj.InterfaceName;
            this.IPAddress = obj.IPAddress;
            this.Port = obj.Port;
            this.EnableNoSecurity = obj.EnableNoSecurity;
            this.EnableSignOnly = obj.EnableSignOnly;
            this.EnableSignAndEncrypt = obj.EnableSignAndEncrypt;
            this.EnableXmlEncoding = obj.EnableXmlEncoding;
            this.IsUsed = obj.IsUsed;
            this.Status = obj.Status;
        }

        /// <summary>
        /// Leaves every property at its default: null strings and address, port zero and all flags
        /// false.
        /// </summary>
        public UAEndPointSettings()
        { }
        #endregion constructors
        #region Properties

        public string AdapterId { get; set; }
        public string InterfaceName { get; set; }
        public IPAddress IPAddress { get; set; }
        public int Port { get; set; }
        public bool EnableNoSecurity { get; set; }
        public bool EnableSignOnly { get; set; }
        public bool EnableSignAndEncrypt { get; set; }
        public bool EnableXmlEncoding { get; set; }
        public bool IsUsed { get; set; }
        public string Status { get; set; }

        #endregion

        #region comparing
        public static bool operator ==(UAEndPointSettings s1, UAEndPointSettings s2)
        {
            // Casting to object keeps the null test from calling this operator again. Two nulls
            // are equal; exactly one null is not.
            if ((object)s1 == null || (object)s2 == null)
            {
                return System.Object.ReferenceEquals(s1, s2);
            }
            return s1.Equals(s2);
        }

        public static bool operator !=(UAEndPointSettings s1, UAEndPointSettings s2)
        {
            if ((object)s1 == null || (object)s2 == null)
            {
                return !System.Object.ReferenceEquals(s1, s2);
            }
            return !s1.Equals(s2);
        }
        public override bool Equals(object obj)
        {
            try
            {
                if (obj == null)
                {
                    return false;
                }
                UAEndPointSettings objAsUAEndPointSettings = obj as UAEndPointSettings;
                if ((object)objAsUAEndPointSettings == null)
                {
                    return false;
                }
                // Calls the typed overload, because the argument's static type is now
                // UAEndPointSettings.
                return Equals(objAsUAEndPointSettings);
            }
            catch
            {
                return false;
            }
        }
        public bool Equals(UAEndPointSettings toCompare)
        {
            try
            {
                if ((object)toCompare == null)
                {
                    return false;
                }
                // Addresses are compared by their text form, so two distinct IPAddress objects for
                // the same address match. If either IPAddress is null, ToString throws and the
                // catch returns false, so such an instance compares unequal even to itself.
                return
                    AdapterId == toCompare.AdapterId &&
                    InterfaceName == toCompare.InterfaceName &&
                    IPAddress.ToString() == toCompare.IPAddress.ToString() &&
                    Port == toCompare.Port &&
                    EnableNoSecurity == toCompare.EnableNoSecurity &&
                    EnableSignOnly == toCompare.EnableSignOnly &&
                    EnableSignAndEncrypt == toCompare.EnableSignAndEncrypt &&
                    EnableXmlEncoding == toCompare.EnableXmlEncoding &&
                    IsUsed == toCompare.IsUsed &&
                    Status == toCompare.Status;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null properties become empty text in the concatenation, so a null IPAddress still hashes
        /// without throwing.
        /// </summary>
        public override int GetHashCode()
        {
            // Built from the same properties as Equals, so equal objects get equal hash codes.
            return (AdapterId + "|" + InterfaceName + "|" + IPAddress + "|" + Port + "|" + EnableNoSecurity + "|" + EnableSignOnly + "|" + EnableSignAndEncrypt + "|" + EnableXmlEncoding + "|" + IsUsed + "|" + Status).GetHashCode();
        }
        #endregion comparing
    }
}
