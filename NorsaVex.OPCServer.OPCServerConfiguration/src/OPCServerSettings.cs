/*
 * Holds every section of the server configuration and decides whether two instances describe the
 * same configuration. The == and != operators deal with null operands themselves and otherwise
 * hand off to the typed Equals. That Equals walks the sections in a fixed order through private
 * compare helpers and stops at the first helper that reports a difference. Every helper first
 * applies the same null rule, where two null sections match and one null section does not, and
 * then compares fields of that section. GetHashCode reads only the sizes of the two endpoint
 * lists, which keeps it consistent with the order-insensitive list comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;
using NormeTra.UaSchema;
using Microsoft.Win32;

namespace NorsaVex.OPCServer.OPCServerConfiguration
{
    /// <summary>
    /// Complete server configuration; Equals compares every section to detect whether anything
    /// changed.
    /// </summary>
    public class OPCServerSettings
    {
        #region Properties

        public List<CVMEndPointSettings> CVMEndPointSettings { get; set; }
        public List<UAEndPointSettings> UAEndPointSettings { get; set; }
        /// <summary>
        /// Matched by ProfileUri rather than by position when two settings objects are compared.
        /// </summary>
        public ListOfSecurityProfiles UASecurityProfiles { get; set; }
        public TraceSettings UATraceSettings { get; set; }
        /// <summary>
        /// This store and the three below are all compared by the one certificate store helper,
        /// which looks only at store type and the two paths.
        /// </summary>
        public UACertificateStoreSettings UAApplicationCertificateStore { get; set; }
        public UACertificateStoreSettings UATrustedCertificatesStore { get; set; }
        public UACertificateStoreSettings UAIssuerCertificatesStore { get; set; }
        public UACertificateStoreSettings UARejectedCertificatesStore { get; set; }
        public InstallationSettings InstallationSettings { get; set; }
        public OPCServerControlSettings OPCServerControlSettings { get; set; }
        #endregion




        #region comparing
        public static bool operator ==(OPCServerSettings s1, OPCServerSettings s2)
        {
            // The casts to object make these checks reference comparisons; without them the null
            // test would call this operator again and recurse without end.
            if ((object)s1 == null || (object)s2 == null)
            {
                // Reached only when at least one side is null, so the result is true just when
                // both are null.
                return System.Object.ReferenceEquals(s1, s2);
            }
            return s1.Equals(s2);
        }

        /// <summary>
        /// Mirrors operator == and returns its negation in every case, including the null cases.
        /// </summary>
        public static bool operator !=(OPCServerSettings s1, OPCServerSettings s2)
        {
            if ((object)s1 == null || (object)s2 == null)
            {
                return !System.Object.ReferenceEquals(s1, s2);
            }
            return !s1.Equals(s2);
        }

        /// <summary>
        /// A null argument or one of another type gives false instead of throwing.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                if (obj == null)
                {
                    return false;
                }
                OPCServerSettings objAsOPCServerSettings = obj as OPCServerSettings;
                if ((object)objAsOPCServerSettings == null)
                {
                    return false;
                }
                // The argument is statically an OPCServerSettings here, so overload resolution
                // picks the typed Equals below and does not call this method again.
                return Equals(objAsOPCServerSettings);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sections are checked in a fixed order, and the first difference returns false without
        /// looking at later sections. For example, if only the trace file differs, the endpoint,
        /// profile and certificate store checks all pass, and compareUATraceSettings then returns
        /// false.
        /// </summary>
        public bool Equals(OPCServerSettings toCompare)
        {
            try
            {
                if ((object)toCompare == null)
                {
                    return false;
                }
                // compareLists ignores order, so the same endpoints in a different order still
                // count as equal.
                if (!compareLists<CVMEndPointSettings>(toCompare.CVMEndPointSettings, this.CVMEndPointSettings)) return false;
                if (!compareLists<UAEndPointSettings>(toCompare.UAEndPointSettings, this.UAEndPointSettings)) return false;
                // Most helpers compare against this instance's own property, so only the other
                // object's section is passed in; the certificate store helper below takes both
                // sides instead.
                if (!compareSecurityProfiles(toCompare.UASecurityProfiles)) return false;
                if (!compareUACertificateStoreSettings(UAApplicationCertificateStore, toCompare.UAApplicationCertificateStore)) return false;
                if (!compareUACertificateStoreSettings(UAIssuerCertificatesStore, toCompare.UAIssuerCertificatesStore)) return false;
                if (!compareUACertificateStoreSettings(UATrustedCertificatesStore, toCompare.UATrustedCertificatesStore)) return false;
                if (!compareUACertificateStoreSettings(UARejectedCertificatesStore, toCompare.UARejectedCertificatesStore)) return false;
                if (!compareUATraceSettings(toCompare.UATraceSettings)) return false;
                if (!compareInstallationSettings(toCompare.InstallationSettings)) return false;
                if (!this.compareOPCServerControlSettings(toCompare.OPCServerControlSettings)) return false;
                return true;
            }
            catch
            {
                // Any exception thrown while comparing, for example from an element's Equals, is
                // reported as a difference.
                return false;
            }
        }

        /// <summary>
        /// For example, 2 CVM endpoints and 3 UA endpoints give 2 * 31 + 3 = 65. A null list counts
        /// as 0, and no other section affects the hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Equal settings have endpoint lists of equal size, whatever their order.
            return (CVMEndPointSettings?.Count ?? 0) * 31 + (UAEndPointSettings?.Count ?? 0);
        }

        /// <summary>
        /// Shared by both endpoint lists. It relies on the element type's Equals through
        /// List.Contains, so an element type that overrides Equals is compared by value.
        /// </summary>
        private bool compareLists<T>(List<T> obj1, List<T> obj2)
        {
            if (obj1 == null || obj2 == null)
            {
                // Two null lists are equal; a null and a non-null list are not.
                return System.Object.ReferenceEquals(obj1, obj2);
            }
            // The count check is needed because containment alone is one-sided. With obj1 = [a, b]
            // and obj2 = [a], every element of obj2 is found in obj1, so only the count check
            // catches the difference.
            if (obj1.Count != obj2.Count)
            {
                return false;
            }
            // Counts equal and every element of obj2 found in obj1 by Equals; duplicates are not
            // counted, so [a, a, b] and [a, b, b] compare equal.
            return obj2.All(obj1.Contains);
        }
        /// <summary>
        /// Each profile of this instance is searched for in the other list. The inner break moves
        /// on to the next profile as soon as a profile with the same URI also has the same Enabled
        /// value.
        /// </summary>
        private bool compareSecurityProfiles(ListOfSecurityProfiles toCompare)
        {
            if (this.UASecurityProfiles == null || toCompare == null)
            {
                return System.Object.ReferenceEquals(this.UASecurityProfiles, toCompare);
            }
            // Lists with different numbers of profiles differ before any URI is looked at.
            if (this.UASecurityProfiles.Count != toCompare.Count)
            {
                return false;
            }
            // Profiles are matched by ProfileUri; a profile with no matching URI on the other side
            // does not cause a mismatch, so only differing Enabled flags for a shared URI are
            // detected.
            foreach (SecurityProfile securityProfile1 in this.UASecurityProfiles)
            {
                foreach (SecurityProfile securityProfile2 in toCompare)
                {
                    if (securityProfile1.ProfileUri == securityProfile2.ProfileUri)
                    {
                        if (securityProfile1.Enabled == securityProfile2.Enabled)
                        {
                            break;
                        }
                        // A shared URI with differing Enabled values ends the whole comparison at
                        // once.
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Two trace settings match only if their module arrays agree as well as their top-level
        /// trace values.
        /// </summary>
        private bool compareUATraceSettings(TraceSettings toCompare)
        {
            if (this.UATraceSettings == null || toCompare == null)
            {
                return System.Object.ReferenceEquals(this.UATraceSettings, toCompare);
            }
            // Once either array is null, the arrays are equal only if both are null.
            if (this.UATraceSettings.ModuleSettings == null || toCompare.ModuleSettings == null)
            {
                return UATraceSettings.ModuleSettings == toCompare.ModuleSettings;
            }
            // Arrays of different length differ before any module name is looked at.
            if (this.UATraceSettings.ModuleSettings.Length != toCompare.ModuleSettings.Length)
            {
                return false;
            }
            // Modules are matched by ModuleName with the same rules as the security profiles: an
            // unmatched name is skipped and a differing flag or level is a difference.
            foreach (ModuleTraceSettings settings1 in this.UATraceSettings.ModuleSettings)
            {
                foreach (ModuleTraceSettings settings2 in toCompare.ModuleSettings)
                {
                    if (settings1.ModuleName == settings2.ModuleName)
                    {
                        if (settings1.TraceEnabled == settings2.TraceEnabled &&
                            settings1.TraceLevel == settings2.TraceLevel)
                        {
                            break;
                        }
                        // A module name present on both sides with a different TraceEnabled or
                        // TraceLevel returns at once.
                        return false;
                    }
                }
            }
            // This point is reached only after every matched module agrees, and the four top-level
            // trace values must then also be equal. If both module arrays are empty, the result
            // rests on these four values alone.
            return (UATraceSettings.MasterTraceEnabled == toCompare.MasterTraceEnabled) &&
                (UATraceSettings.DefaultTraceLevel == toCompare.DefaultTraceLevel) &&
                (UATraceSettings.TraceFile == toCompare.TraceFile) &&
                (UATraceSettings.FastTrace == toCompare.FastTrace);

        }
        /// <summary>
        /// Takes both stores as arguments, so one helper serves the application, issuer, trusted
        /// and rejected stores.
        /// </summary>
        private bool compareUACertificateStoreSettings(UACertificateStoreSettings obj1, UACertificateStoreSettings obj2)
        {
            if (obj1 == null || obj2 == null)
            {
                return (System.Object.ReferenceEquals(obj1, obj2));
            }
            // Only store type and the two paths are compared; any other store setting is ignored
            // when detecting changes.
            return (obj1.StoreType == obj2.StoreType) &&
                (obj1.OpenSSLStorePath == obj2.OpenSSLStorePath) &&
                (obj1.WindowsStorePath == obj2.WindowsStorePath);
        }
        private bool compareInstallationSettings(InstallationSettings toCompare)
        {
            if (this.InstallationSettings == null || toCompare == null)
            {
                return System.Object.ReferenceEquals(this.InstallationSettings, toCompare);
            }
            // Each listed installation value must be equal on both sides. The && chain stops at
            // the first value that differs.
            return
                (InstallationSettings.GenerateCertificateIfNone == toCompare.GenerateCertificateIfNone) &&
                (InstallationSettings.DeleteCertificateOnUninstall == toCompare.DeleteCertificateOnUninstall) &&
                (InstallationSettings.CertificateKeyLength == toCompare.CertificateKeyLength) &&
                (InstallationSettings.CertificateHashAlgorithm == toCompare.CertificateHashAlgorithm) &&
                (InstallationSettings.ConfigureFirewall == toCompare.ConfigureFirewall) &&
                (InstallationSettings.DisableSetFilePermissions == toCompare.DisableSetFilePermissions) &&
                (InstallationSettings.DisableLdsCertificateExchange == toCompare.DisableLdsCertificateExchange) &&
                (InstallationSettings.LdsTrustedCertificateStore == toCompare.LdsTrustedCertificateStore) &&
                (InstallationSettings.LdsApplicationCertificateFile == toCompare.LdsApplicationCertificateFile) &&
                (InstallationSettings.AdministratorsGroup == toCompare.AdministratorsGroup) &&
                (InstallationSettings.UsersGroup == toCompare.UsersGroup);

        }
        /// <summary>
        /// A null section on one side only counts as a change, even though a non-null section
        /// carries just a binding URL to compare.
        /// </summary>
        private bool compareOPCServerControlSettings(OPCServerControlSettings toCompare)
        {
            if (this.OPCServerControlSettings == null || toCompare == null)
            {
                return System.Object.ReferenceEquals(this.OPCServerControlSettings, toCompare);
            }
            // Only the binding URL is compared.
            return (this.OPCServerControlSettings.BindingUrl == toCompare.BindingUrl);
        }

        #endregion comparing
    }

   
}
