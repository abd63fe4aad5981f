// Stand-in for the SDK base (NormeTra.UaBase): the NodeAttributesMask bits (OPC UA specification, Part 4).
namespace NormeTra.UaBase
{
    /// <summary>
    /// The bits of NodeAttributes.SpecifiedAttributes.
    /// </summary>
    public enum NodeAttributesMask : uint
    {
        AccessLevel = 0x1,
        ArrayDimensions = 0x2,
        ContainsNoLoops = 0x8,
        DataType = 0x10,
        Description = 0x20,
        DisplayName = 0x40,
        EventNotifier = 0x80,
        Executable = 0x100,
        Historizing = 0x200,
        InverseName = 0x400,
        IsAbstract = 0x800,
        MinimumSamplingInterval = 0x1000,
        Symmetric = 0x8000,
        UserAccessLevel = 0x10000,
        UserExecutable = 0x20000,
        UserWriteMask = 0x40000,
        ValueRank = 0x80000,
        WriteMask = 0x100000,
        Value = 0x200000
    }
}
