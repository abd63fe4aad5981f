// Stand-in for the SDK base (NormeTra.UaSchema): the security profiles a server offers, as stored in its configuration.
using System.Collections.Generic;

namespace NormeTra.UaSchema
{
    /// <summary>
    /// A security policy (by URI) and whether the server offers it.
    /// </summary>
    public class SecurityProfile
    {
        public string ProfileUri { get; set; }
        public bool Enabled { get; set; }
    }

    public class ListOfSecurityProfiles : List<SecurityProfile>
    {
    }
}
