// Stand-in for the SDK base (NormeTra.UaBase): attribute ids as an enumeration (OPC UA specification, Part 6).
namespace NormeTra.UaBase
{
    /// <summary>
    /// Attribute ids as an enumeration, with the same values as <see cref="Attributes"/>.
    /// </summary>
    public enum AttributeId : uint
    {
        BrowseName = Attributes.BrowseName,
        Value = Attributes.Value,
        AccessLevel = Attributes.AccessLevel,
        UserAccessLevel = Attributes.UserAccessLevel
    }
}
