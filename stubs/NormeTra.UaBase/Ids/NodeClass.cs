// Stand-in for the SDK base (NormeTra.UaBase): the NodeClass enumeration (OPC UA specification, Part 3).
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The classes of nodes; the values are bits so they can be combined into masks.
    /// </summary>
    [Flags]
    public enum NodeClass
    {
        Unspecified = 0,
        Object = 1,
        Variable = 2,
        Method = 4,
        ObjectType = 8,
        VariableType = 16,
        ReferenceType = 32,
        DataType = 64,
        View = 128
    }
}
