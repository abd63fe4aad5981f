// Stand-in for the SDK base (NormeTra.UaBase): the node attribute ids (OPC UA specification, Part 6) and the rules tied to them.
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The attribute ids and which node classes have which attribute.
    /// </summary>
    public static class Attributes
    {
        public const uint NodeId = 1;
        public const uint NodeClass = 2;
        public const uint BrowseName = 3;
        public const uint DisplayName = 4;
        public const uint Description = 5;
        public const uint WriteMask = 6;
        public const uint UserWriteMask = 7;
        public const uint IsAbstract = 8;
        public const uint Symmetric = 9;
        public const uint InverseName = 10;
        public const uint ContainsNoLoops = 11;
        public const uint EventNotifier = 12;
        public const uint Value = 13;
        public const uint DataType = 14;
        public const uint ValueRank = 15;
        public const uint ArrayDimensions = 16;
        public const uint AccessLevel = 17;
        public const uint UserAccessLevel = 18;
        public const uint MinimumSamplingInterval = 19;
        public const uint Historizing = 20;
        public const uint Executable = 21;
        public const uint UserExecutable = 22;

        /// <summary>
        /// Returns true if the id names an attribute.
        /// </summary>
        public static bool IsValid(uint attributeId)
        {
            return attributeId >= NodeId && attributeId <= UserExecutable;
        }

        /// <summary>
        /// Returns true if nodes of the class have the attribute.
        /// </summary>
        public static bool IsValid(NormeTra.UaBase.NodeClass nodeClass, uint attributeId)
        {
            switch (attributeId)
            {
                case NodeId:
                case NodeClass:
                case BrowseName:
                case DisplayName:
                case Description:
                case WriteMask:
                case UserWriteMask:
                    return nodeClass != UaBase.NodeClass.Unspecified;

                case IsAbstract:
                    return nodeClass == UaBase.NodeClass.ObjectType || nodeClass == UaBase.NodeClass.VariableType || nodeClass == UaBase.NodeClass.ReferenceType || nodeClass == UaBase.NodeClass.DataType;

                case Symmetric:
                case InverseName:
                    return nodeClass == UaBase.NodeClass.ReferenceType;

                case ContainsNoLoops:
                    return nodeClass == UaBase.NodeClass.View;

                case EventNotifier:
                    return nodeClass == UaBase.NodeClass.Object || nodeClass == UaBase.NodeClass.View;

                case Value:
                case DataType:
                case ValueRank:
                case ArrayDimensions:
                    return nodeClass == UaBase.NodeClass.Variable || nodeClass == UaBase.NodeClass.VariableType;

                case AccessLevel:
                case UserAccessLevel:
                case MinimumSamplingInterval:
                case Historizing:
                    return nodeClass == UaBase.NodeClass.Variable;

                case Executable:
                case UserExecutable:
                    return nodeClass == UaBase.NodeClass.Method;
            }

            return false;
        }

        /// <summary>
        /// Returns the bit of the attribute in the WriteMask (0 for an attribute without one).
        /// </summary>
        public static uint GetMask(uint attributeId)
        {
            switch (attributeId)
            {
                case AccessLevel: return 0x1;
                case ArrayDimensions: return 0x2;
                case BrowseName: return 0x4;
                case ContainsNoLoops: return 0x8;
                case DataType: return 0x10;
                case Description: return 0x20;
                case DisplayName: return 0x40;
                case EventNotifier: return 0x80;
                case Executable: return 0x100;
                case Historizing: return 0x200;
                case InverseName: return 0x400;
                case IsAbstract: return 0x800;
                case MinimumSamplingInterval: return 0x1000;
                case NodeClass: return 0x2000;
                case NodeId: return 0x4000;
                case Symmetric: return 0x8000;
                case UserAccessLevel: return 0x10000;
                case UserExecutable: return 0x20000;
                case UserWriteMask: return 0x40000;
                case ValueRank: return 0x80000;
                case WriteMask: return 0x100000;
                case Value: return 0x200000;
            }

            return 0;
        }

        /// <summary>
        /// Returns the data type of the attribute's value (the built-in type it is encoded with).
        /// </summary>
        public static NormeTra.UaBase.NodeId GetDataType(uint attributeId)
        {
            switch (attributeId)
            {
                case NodeId: return new NormeTra.UaBase.NodeId((uint)BuiltInType.NodeId, 0);
                case NodeClass: return new NormeTra.UaBase.NodeId((uint)BuiltInType.Int32, 0);
                case BrowseName: return new NormeTra.UaBase.NodeId((uint)BuiltInType.QualifiedName, 0);
                case DisplayName:
                case Description:
                case InverseName: return new NormeTra.UaBase.NodeId((uint)BuiltInType.LocalizedText, 0);
                case WriteMask:
                case UserWriteMask:
                case ArrayDimensions: return new NormeTra.UaBase.NodeId((uint)BuiltInType.UInt32, 0);
                case IsAbstract:
                case Symmetric:
                case ContainsNoLoops:
                case Historizing:
                case Executable:
                case UserExecutable: return new NormeTra.UaBase.NodeId((uint)BuiltInType.Boolean, 0);
                case EventNotifier:
                case AccessLevel:
                case UserAccessLevel: return new NormeTra.UaBase.NodeId((uint)BuiltInType.Byte, 0);
                case DataType: return new NormeTra.UaBase.NodeId((uint)BuiltInType.NodeId, 0);
                case ValueRank: return new NormeTra.UaBase.NodeId((uint)BuiltInType.Int32, 0);
                case MinimumSamplingInterval: return new NormeTra.UaBase.NodeId((uint)BuiltInType.Double, 0);
                case Value: return DataTypeIds.BaseDataType;
            }

            return null;
        }

        /// <summary>
        /// Returns the value rank of the attribute's value.
        /// </summary>
        public static int GetValueRank(uint attributeId)
        {
            if (attributeId == Value)
            {
                return ValueRanks.Any;
            }

            if (attributeId == ArrayDimensions)
            {
                return ValueRanks.OneDimension;
            }

            return ValueRanks.Scalar;
        }
    }
}
