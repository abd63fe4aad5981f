/*
 * Holds a pair of identifiers, a 64-bit StructureId and a 32-bit ValueId, both starting at zero.
 */
using System;

namespace NorsaVex.OPCServer.UAInterface
{
    public class UACacheAddress
    {
        public UInt64 StructureId { get; set; }
        public UInt32 ValueId { get; set; }

        public UACacheAddress()
        {
            this.StructureId = 0;
            this.ValueId = 0;
        }
    }
}
