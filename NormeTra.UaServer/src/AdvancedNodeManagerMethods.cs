using System;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AdvancedNodeManagerMethods
    /// <summary>
    /// A bit mask that specifies which methods are implemented by the IAdvancedNodeManager.
    /// </summary>
    [Flags]
    public enum AdvancedNodeManagerMethods
    {
        /// <summary>
        /// The GetNodeMetadata method is implemented.
        /// </summary>
        GetNodeMetadata = 0x1,
        /// <summary>
        /// The GetNodeAttributes method is implemented.
        /// </summary>
        GetNodeAttributes = 0x2,
        /// <summary>
        /// The ReadAttribute method is implemented.
        /// </summary>
        ReadAttribute = 0x4,
        /// <summary>
        /// The ReadValue method that takes a name is implemented.
        /// </summary>
        ReadValueWithName = 0x8,
        /// <summary>
        /// The ReadValue method that takes a browse path is implemented.
        /// </summary>
        ReadValueWithPath = 0x10,
        /// <summary>
        /// The WriteAttribute method is implemented.
        /// </summary>
        WriteAttribute = 0x20,
        /// <summary>
        /// The WriteValue method that takes a name is implemented.
        /// </summary>
        WriteValueWithName = 0x40,
        /// <summary>
        /// The WriteValue method that takes a browse path is implemented.
        /// </summary>
        WriteValueWithPath = 0x80
    }
    #endregion
}
